namespace Game.Effects
{
    /// <summary>
    /// Which impact effect EffectsManager plays; sent over the network as its int.
    /// </summary>
    public enum ResourceTypes
    {
        Iron,
        Copper,
        Lithium,
        Wood,
        Sand,
        Coal
    }
}
