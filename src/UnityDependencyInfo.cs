/*
 * Carries a Unity dependency kind and an optional source object inside Mono.Linker's
 * DependencyInfo. That DependencyInfo is created with DependencyKind cast from -1 and with this
 * struct as its source.
 */
using System;
using Mono.Linker;

namespace AlreTro {
    public readonly struct UnityDependencyInfo : IEquatable<UnityDependencyInfo> {
        /// <summary>
        /// Placeholder entry with the Unspecified kind and no source.
        /// </summary>
        public static readonly DependencyInfo Todo = new DependencyInfo(DependencyKind.Unspecified, null);

        public static DependencyInfo Create(UnityDependencyKind kind) =>
            new DependencyInfo((DependencyKind) (-1), new UnityDependencyInfo(kind, null));

        public static DependencyInfo Create(UnityDependencyKind kind, object source) =>
            new DependencyInfo((DependencyKind) (-1), new UnityDependencyInfo(kind, source));

        public UnityDependencyKind Kind { get; }
        public object Source { get; }

        private UnityDependencyInfo(UnityDependencyKind kind, object source) {
            Kind = kind;
            Source = source;
        }

        /// <summary>
        /// Source is compared with object ==, which is reference equality, so two boxed copies of
        /// an equal value are not equal.
        /// </summary>
        public bool Equals(UnityDependencyInfo other) =>
            Kind == other.Kind && Source == other.Source;

        public override bool Equals(object obj) =>
            obj is UnityDependencyInfo info && Equals(info);

        public override int GetHashCode() =>
            (Kind, Source).GetHashCode();

        public static bool operator ==(
            UnityDependencyInfo lhs, UnityDependencyInfo rhs) =>
                lhs.Equals(rhs);

        public static bool operator !=(
            UnityDependencyInfo lhs, UnityDependencyInfo rhs) =>
                !lhs.Equals(rhs);
    }
}
