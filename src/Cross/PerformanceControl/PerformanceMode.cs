namespace MIRIVO.Cross.PerformanceControl
{
    /// <summary>
    /// The user's performance mode; the upper-case spellings are aliases of the same values.
    /// </summary>
    public enum PerformanceMode
    {
        Default,
        Performance,
        Cool,
        Quiet,
        DEFAULT = Default,
        PERFORMANCE = Performance,
        COOL = Cool,
        QUIET = Quiet,
    }
}
