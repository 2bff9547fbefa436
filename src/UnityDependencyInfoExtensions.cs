/*
 * Shorthand extension methods that turn a UnityDependencyKind, with an optional source, into
 * DependencyInfo through UnityDependencyInfo.Create.
 */
using Mono.Linker;

namespace AlreTro {
    public static class UnityDependencyInfoExtensions {
        public static DependencyInfo ToInfo(this UnityDependencyKind kind) =>
            UnityDependencyInfo.Create(kind);

        public static DependencyInfo ToInfo(
            this UnityDependencyKind kind, object source) =>
                UnityDependencyInfo.Create(kind, source);
    }
}
