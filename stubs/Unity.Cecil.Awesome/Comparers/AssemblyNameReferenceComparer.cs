// Stand-in for the Unity.Cecil.Awesome library: only the members AlreTro calls.
using System;
using System.Collections.Generic;
using Mono.Cecil;

namespace Unity.Cecil.Awesome.Comparers
{
    /// <summary>
    /// Assembly names are equal when their simple names are, the key assemblies are looked up by.
    /// </summary>
    public class AssemblyNameReferenceComparer : IEqualityComparer<AssemblyNameReference>
    {
        public bool Equals(AssemblyNameReference x, AssemblyNameReference y)
        {
            return ReferenceEquals(x, y) || (x != null && y != null && string.Equals(x.Name, y.Name, StringComparison.Ordinal));
        }

        public int GetHashCode(AssemblyNameReference obj) => obj?.Name?.GetHashCode() ?? 0;
    }

    public static class HashCodeHelper
    {
        public static int Combine(int a, int b) => unchecked(a * 486187739 + b);
    }
}
