namespace AlreTro.Modification
{
    /// <summary>
    /// Outcome of one modification pass over a method. The editor says Changed/Unchanged and the
    /// pipeline Modified/NoneAvailable; each pair is one value.
    /// </summary>
    public enum PassResult
    {
        NoneAvailable,
        Unchanged = NoneAvailable,
        Modified,
        Changed = Modified,
        WaitingOnDependencies
    }
}
