/*
 * Reports true for exactly MediumCodeStripping and AssistedCodeStripping, and false for any other
 * rule set.
 */
using AlreTro.Api;

namespace AlreTro
{
    public static class RuleSetExtensions
    {
        public static bool UseDefaultDescriptorDirectory(this RuleSet rules)
        {
            return (rules == RuleSet.MediumCodeStripping || rules == RuleSet.AssistedCodeStripping);
        }
    }
}
