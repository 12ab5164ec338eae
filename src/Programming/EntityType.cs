namespace Game.Programming
{
    /// <summary>
    /// Kind of a virtual object's entity; Computer.ReplicateVirtualEntityGUID reads 0, 1 and 2.
    /// </summary>
    public enum EntityType
    {
        Function = 0,
        Event = 1,
        Variable = 2
    }
}
