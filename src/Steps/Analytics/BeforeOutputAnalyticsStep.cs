// Records the assembly, engine module and sweep figures once the link is settled, before output.
namespace AlreTro.Steps.Analytics
{
    public class BeforeOutputAnalyticsStep : BaseUnityStep
    {
        protected override void Process()
        {
            using (LinkerProfiler.AnalyticsSection(Context, nameof(BeforeOutputAnalyticsStep)))
            {
                Context.Analytics.RecordAssemblyDataPriorToOutput(Context);
                Context.Analytics.RecordEngineCodeStrippingInformation(Context);
                Context.Analytics.RecordSweepInformation(Context);
            }
        }
    }
}
