namespace AlreTro.Api
{
    /// <summary>
    /// Each flag has one value under both of the names the code reads it by.
    /// </summary>
    public enum EngineStrippingFlags
    {
        AnalyticsEnabled,
        PerformanceReportingEnabled,
        EnablePerformanceReporting = PerformanceReportingEnabled,
        UnityConnectEnabled,
        CrashReportingEnabled,
        EnableCrashReporting = CrashReportingEnabled,
        VirtualRealityEnabled
    }
}
