namespace TrackIt.Core.BOM
{
    /// <summary>
    /// Which clock a date was read from. The component runs in-process, so all three name this
    /// machine's clock and a date is stored as given.
    /// </summary>
    public enum DateTimeType
    {
        Local,
        ServerLocal,
        WallClock
    }
}
