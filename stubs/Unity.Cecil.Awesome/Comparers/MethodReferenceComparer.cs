// Stand-in for the Unity.Cecil.Awesome library: only the members AlreTro calls.
using System.Collections.Generic;
using Mono.Cecil;

namespace Unity.Cecil.Awesome.Comparers
{
    /// <summary>
    /// Two method references are equal when they name the same method of equal declaring types,
    /// with equal signatures and equal generic arguments.
    /// </summary>
    public class MethodReferenceComparer : IEqualityComparer<MethodReference>
    {
        public bool Equals(MethodReference x, MethodReference y)
        {
            if (ReferenceEquals(x, y))
                return true;
            if (x == null || y == null || x.Name != y.Name)
                return false;
            if (x is GenericInstanceMethod gx)
            {
                if (!(y is GenericInstanceMethod gy) || gx.GenericArguments.Count != gy.GenericArguments.Count)
                    return false;
                for (int i = 0; i < gx.GenericArguments.Count; i++)
                    if (!TypeReferenceEqualityComparer.AreEqual(gx.GenericArguments[i], gy.GenericArguments[i]))
                        return false;
                return Equals(gx.ElementMethod, gy.ElementMethod);
            }
            if (y is GenericInstanceMethod)
                return false;
            return TypeReferenceEqualityComparer.AreEqual(x.DeclaringType, y.DeclaringType) && AreSignaturesEqual(x, y);
        }

        public int GetHashCode(MethodReference obj)
        {
            if (obj == null)
                return 0;
            return HashCodeHelper.Combine(TypeReferenceEqualityComparer.GetHashCodeFor(obj.DeclaringType), obj.Name.GetHashCode());
        }

        /// <summary>
        /// Compares the signatures alone, not the names: instance or static, generic arity,
        /// return type and parameter types.
        /// </summary>
        public static bool AreSignaturesEqual(MethodReference x, MethodReference y) =>
            x.HasThis == y.HasThis && x.MethodSignaturesMatchIgnoreStaticness(y);
    }
}
