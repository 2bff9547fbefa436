// Why an engine-specific rule kept an item; carried in UnityDependencyInfo.
namespace AlreTro
{
    public enum UnityDependencyKind
    {
        PreserveAttribute,
        RequiredMemberAttribute,
        RequireDerivedAttribute,
        RequireImplementorsAttribute,
        RequireAttributeUsagesAttribute
    }
}
