namespace Game.EntityFramework
{
    /// <summary>
    /// Which list of a placeable object an entity GUID belongs to; sent over the network as its int.
    /// </summary>
    public enum EntityGUIDType
    {
        Variable,
        Function,
        Event,
        Port_Input,
        Port_Output
    }
}
