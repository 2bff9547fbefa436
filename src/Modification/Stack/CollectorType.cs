/*
 * Stack collector kinds; None, being 0, is the value an unset field holds.
 */
namespace AlreTro.Modification.Stack
{
    internal enum CollectorType
    {
        None,
        Dup,
        Skip,
        Collect
    }
}
