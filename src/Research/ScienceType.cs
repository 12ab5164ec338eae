namespace Game.Research
{
    /// <summary>
    /// Sent as its int; the research station counts 0 as blue, 1 as orange and 2 as purple.
    /// </summary>
    public enum ScienceType
    {
        BLUE,
        ORANGE,
        PURPLE
    }
}
