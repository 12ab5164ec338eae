namespace Game.BotFramework
{
    /// <summary>
    /// Saved as its int in Frank_Save, so add new members only at the end.
    /// </summary>
    public enum FrankBehaviour
    {
        Attack,
        Chase = Attack,
        ReturnToFactory = 2
    }
}
