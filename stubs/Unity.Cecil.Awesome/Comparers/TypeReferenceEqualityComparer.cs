// Stand-in for the Unity.Cecil.Awesome library: only the members AlreTro calls.
using System;
using System.Collections.Generic;
using Mono.Cecil;

namespace Unity.Cecil.Awesome.Comparers
{
    /// <summary>
    /// Structural type equality: type specifications compare their parts, generic parameters
    /// their kind and position, and named types their name, namespace, declaring type and the
    /// definition they resolve to, so a reference equals its definition.
    /// </summary>
    public class TypeReferenceEqualityComparer : IEqualityComparer<TypeReference>
    {
        public static readonly TypeReferenceEqualityComparer Instance = new TypeReferenceEqualityComparer();

        public bool Equals(TypeReference x, TypeReference y) => AreEqual(x, y);

        public int GetHashCode(TypeReference obj) => GetHashCodeFor(obj);

        public static bool AreEqual(TypeReference a, TypeReference b)
        {
            if (ReferenceEquals(a, b))
                return true;
            if (a == null || b == null)
                return false;

            if (a is TypeSpecification || b is TypeSpecification || a is GenericParameter || b is GenericParameter)
            {
                if (a.GetType() != b.GetType())
                    return false;

                switch (a)
                {
                    case GenericParameter gpa:
                        var gpb = (GenericParameter)b;
                        return gpa.Position == gpb.Position && gpa.Type == gpb.Type;
                    case GenericInstanceType gia:
                        var gib = (GenericInstanceType)b;
                        return AreEqual(gia.ElementType, gib.ElementType) && AreEqual(gia.GenericArguments, gib.GenericArguments);
                    case ArrayType aa:
                        return aa.Rank == ((ArrayType)b).Rank && AreEqual(aa.ElementType, ((ArrayType)b).ElementType);
                    case IModifierType ma:
                        return AreEqual(ma.ModifierType, ((IModifierType)b).ModifierType) && AreEqual(ma.ElementType, ((IModifierType)b).ElementType);
                    case FunctionPointerType fa:
                        var fb = (FunctionPointerType)b;
                        if (fa.HasThis != fb.HasThis || fa.CallingConvention != fb.CallingConvention || !AreEqual(fa.ReturnType, fb.ReturnType) || fa.Parameters.Count != fb.Parameters.Count)
                            return false;
                        for (int i = 0; i < fa.Parameters.Count; i++)
                            if (!AreEqual(fa.Parameters[i].ParameterType, fb.Parameters[i].ParameterType))
                                return false;
                        return true;
                    default:
                        return AreEqual(((TypeSpecification)a).ElementType, ((TypeSpecification)b).ElementType);
                }
            }

            if (a.Name != b.Name || (!a.IsNested && a.Namespace != b.Namespace))
                return false;
            if (a.IsNested != b.IsNested || (a.IsNested && !AreEqual(a.DeclaringType, b.DeclaringType)))
                return false;

            var da = TryResolve(a);
            var db = TryResolve(b);
            if (da != null && db != null)
                return da == db || (da.FullName == db.FullName && ScopeName(da) == ScopeName(db));
            return ScopeName(a) == ScopeName(b);
        }

        static bool AreEqual(IList<TypeReference> a, IList<TypeReference> b)
        {
            if (a.Count != b.Count)
                return false;
            for (int i = 0; i < a.Count; i++)
                if (!AreEqual(a[i], b[i]))
                    return false;
            return true;
        }

        public static int GetHashCodeFor(TypeReference type)
        {
            if (type == null)
                return 0;

            switch (type)
            {
                case GenericParameter gp:
                    return HashCodeHelper.Combine((int)gp.Type + 1, gp.Position);
                case GenericInstanceType git:
                    var hash = GetHashCodeFor(git.ElementType);
                    foreach (var argument in git.GenericArguments)
                        hash = HashCodeHelper.Combine(hash, GetHashCodeFor(argument));
                    return hash;
                case ArrayType array:
                    return HashCodeHelper.Combine(HashCodeHelper.Combine(GetHashCodeFor(array.ElementType), array.Rank), 17);
                case IModifierType mod:
                    return HashCodeHelper.Combine(GetHashCodeFor(mod.ElementType), GetHashCodeFor(mod.ModifierType));
                case FunctionPointerType fpt:
                    return HashCodeHelper.Combine(GetHashCodeFor(fpt.ReturnType), fpt.Parameters.Count);
                case TypeSpecification spec:
                    return HashCodeHelper.Combine(GetHashCodeFor(spec.ElementType), spec.GetType().Name.GetHashCode());
                default:
                    var nameHash = type.Name.GetHashCode();
                    return type.IsNested
                        ? HashCodeHelper.Combine(GetHashCodeFor(type.DeclaringType), nameHash)
                        : HashCodeHelper.Combine(type.Namespace.GetHashCode(), nameHash);
            }
        }

        static TypeDefinition TryResolve(TypeReference type)
        {
            try
            {
                return type.Resolve();
            }
            catch (AssemblyResolutionException)
            {
                return null;
            }
        }

        static string ScopeName(TypeReference type)
        {
            switch (type.Scope)
            {
                case ModuleDefinition module:
                    return module.Assembly?.Name.Name ?? module.Name;
                case AssemblyNameReference assembly:
                    return assembly.Name;
                default:
                    return type.Scope?.Name;
            }
        }
    }
}
