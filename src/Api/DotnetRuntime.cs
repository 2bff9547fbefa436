/*
 * Runtimes a link can target; Unset, the zero value, means none given.
 */
namespace AlreTro.Api
{
    public enum DotnetRuntime
    {
        Unset,
        Mono2x,
        CoreCLR,
        Il2Cpp
    }
}
