namespace AlreTro.Api
{
    /// <summary>
    /// The IL rewrites that can be switched on. A step's AssociatedFeature and the name the driver
    /// switches it on under are one value, so the step the driver adds also runs.
    /// </summary>
    public enum Feature
    {
        Everything,
        Core,
        PlatformFixing = Core,
        UnreachableBranchRemoval = Core,
        ArchitectureFixing,
        InlinedMethodBodyRemoval,
        RemoveUnreachableBranches = InlinedMethodBodyRemoval,
        InlinedMethodBodyPropagation,
        InlineDeterminableCalls = InlinedMethodBodyPropagation,
        InlinedGetterPropagation,
        InlineGetters = InlinedGetterPropagation,
        InlinedSetterPropagation,
        InlineSetters = InlinedSetterPropagation,
        ConstantCompareReduction,
        UnreferencedVariableRemoval,
        EmptyBranchCleanup,
        UnusedLoadAndPopRemoval,
        EmptyScopeRemoval,
        EmptyScopeRemove = EmptyScopeRemoval
    }
}
