/*
 * Code stripping levels; MediumCodeStripping is 0, hence LinkRequest.RuleSet's default.
 */
namespace AlreTro.Api
{
    public enum RuleSet
    {
        MediumCodeStripping,
        AssistedCodeStripping,
        HighCodeStripping
    }
}
