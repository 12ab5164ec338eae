namespace Game.Building
{
    /// <summary>
    /// How BuildingSystem places an object. Serialized as its int, so add new members only at the end.
    /// </summary>
    public enum BuildMode
    {
        Default,
        CenterOfScreen,
        SurfaceAlignment = CenterOfScreen,
        NoHitIfSnapped,
        Foundation,
        Door,
        Roof,
        Fence,
        DefensiveWall,
        Crop,
        ItemBlocker,
        ConveyorBelt,
        FancyConveyorBelt,
        SpeederMotor,
        BuildPoints,
        Limit45
    }
}
