// Counts the annotation attributes before marking; the sweep counts of BeforeOutputAnalyticsStep rely on it.
namespace AlreTro.Steps.Analytics
{
    public class BeforeMarkAnalyticsStep : BaseUnityStep
    {
        protected override void Process()
        {
            using (LinkerProfiler.AnalyticsSection(Context, nameof(BeforeMarkAnalyticsStep)))
                Context.Analytics.RecordAnnotationAttributes(Context);
        }
    }
}
