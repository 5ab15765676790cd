namespace SOLROTIA.Common.Threading
{
    /// <summary>
    /// The areas of the engine that throttle with EngineState.PerfWait; each value is the area's
    /// wait in milliseconds.
    /// </summary>
    public enum EngineAreaIndex
    {
        StoreResults = 125
    }
}
