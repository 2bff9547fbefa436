using AlreTro.Api.Internal;

namespace AlreTro.Api.Output.Analytics
{
    /// <summary>
    /// The content of analytics.json.
    /// </summary>
    public class LinkerAnalyticsOutput
    {
        public LinkerDataTable DataTable { get; set; }
    }
}
