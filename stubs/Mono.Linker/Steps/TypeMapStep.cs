// Stand-in for the linker base library (Mono.Linker): only the members AlreTro calls.
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;

namespace Mono.Linker.Steps
{
    /// <summary>
    /// Records, for every method of every type, which base-class and interface methods it
    /// overrides or implements, filling the annotation store's override and base-method maps.
    /// </summary>
    public class TypeMapStep : BaseStep
    {
        /// <summary>
        /// The generic arguments a base class or interface reference supplies, expressed in the
        /// context of the type one level further down the chain.
        /// </summary>
        sealed class GenericContext
        {
            public readonly IList<TypeReference> Arguments;
            public readonly GenericContext Parent;

            public GenericContext(TypeReference reference, GenericContext parent)
            {
                Arguments = reference is GenericInstanceType git ? git.GenericArguments : new TypeReference[0];
                Parent = parent;
            }
        }

        protected override void Process()
        {
            foreach (var assembly in Context.GetAssemblies())
                foreach (var module in assembly.Modules)
                    foreach (var type in module.Types)
                        MapTypeAndNested(type);
        }

        void MapTypeAndNested(TypeDefinition type)
        {
            MapType(type);
            foreach (var nested in type.NestedTypes)
                MapTypeAndNested(nested);
        }

        protected virtual void MapType(TypeDefinition type)
        {
            foreach (var method in type.Methods)
            {
                foreach (var overridden in method.Overrides)
                {
                    var @base = StepUtilities.TryResolve(overridden);
                    if (@base != null)
                        AnnotateMethods(@base, method);
                }

                if (!type.IsInterface && method.IsVirtual && !method.IsNewSlot)
                {
                    var @base = FindInBaseClasses(type, method, null, false);
                    if (@base != null)
                        AnnotateMethods(@base, method);
                }
            }

            if (!type.IsInterface)
                MapInterfaces(type, type, null, new HashSet<TypeDefinition>());
        }

        void MapInterfaces(TypeDefinition type, TypeDefinition current, GenericContext context, HashSet<TypeDefinition> seen)
        {
            foreach (var iface in current.Interfaces)
            {
                var ifaceContext = new GenericContext(iface.InterfaceType, context);
                var ifaceDef = StepUtilities.TryResolve(iface.InterfaceType);
                if (ifaceDef == null || !seen.Add(ifaceDef))
                    continue;

                foreach (var ifaceMethod in ifaceDef.Methods)
                {
                    // Static interface methods are passed over here. The linker's own step also
                    // maps static abstract interface members to the members that implement them.
                    if (ifaceMethod.IsStatic || !ifaceMethod.IsVirtual)
                        continue;
                    if (type.Methods.Any(m => m.Overrides.Any(o => StepUtilities.TryResolve(o) == ifaceMethod)))
                        continue;
                    var key = Key(ifaceMethod, ifaceContext);
                    var implementation = type.Methods.FirstOrDefault(m => m.IsVirtual && m.IsPublic && !m.IsStatic && m.Name == ifaceMethod.Name && Key(m, null) == key)
                        ?? FindInBaseClasses(type, ifaceMethod, ifaceContext, true);
                    // If neither the type nor its base classes implement ifaceMethod, this stub
                    // records nothing. The linker's step instead goes on to look for a default
                    // implementation in another interface that the type implements.
                    if (implementation != null)
                        AnnotateMethods(ifaceMethod, implementation);
                }

                MapInterfaces(type, ifaceDef, ifaceContext, seen);
            }
        }

        /// <summary>
        /// Walks up the base classes of type for the nearest virtual method matching the signature
        /// of method, whose generic context is given; publicOnly asks for interface implementations.
        /// </summary>
        MethodDefinition FindInBaseClasses(TypeDefinition type, MethodDefinition method, GenericContext methodContext, bool publicOnly)
        {
            var key = Key(method, methodContext);
            GenericContext context = null;
            for (var baseRef = type.BaseType; baseRef != null;)
            {
                context = new GenericContext(baseRef, context);
                var baseDef = StepUtilities.TryResolve(baseRef);
                if (baseDef == null)
                    return null;
                foreach (var candidate in baseDef.Methods)
                {
                    if (candidate.IsVirtual && !candidate.IsStatic && candidate.Name == method.Name
                        && (!publicOnly || candidate.IsPublic) && Key(candidate, context) == key)
                        return candidate;
                }

                baseRef = baseDef.BaseType;
            }

            return null;
        }

        void AnnotateMethods(MethodDefinition @base, MethodDefinition @override)
        {
            var overrides = Annotations.GetOverrides(@base);
            if (overrides != null && overrides.Any(o => o.Override == @override))
                return;
            Annotations.AddOverride(@base, @override);
            Annotations.AddBaseMethod(@override, @base);
        }

        static string Key(MethodDefinition method, GenericContext context) =>
            method.GenericParameters.Count + "(" + string.Join(",", method.Parameters.Select(p => Key(p.ParameterType, context))) + ")" + Key(method.ReturnType, context);

        static string Key(TypeReference type, GenericContext context)
        {
            switch (type)
            {
                case GenericParameter gp when gp.Type == GenericParameterType.Method:
                    return "!!" + gp.Position;
                case GenericParameter gp:
                    return context != null && gp.Position < context.Arguments.Count
                        ? Key(context.Arguments[gp.Position], context.Parent)
                        : "!" + gp.Position;
                case GenericInstanceType git:
                    return Key(git.ElementType, context) + "<" + string.Join(",", git.GenericArguments.Select(a => Key(a, context))) + ">";
                case ArrayType array:
                    return Key(array.ElementType, context) + "[" + array.Rank + "]";
                case ByReferenceType byRef:
                    return Key(byRef.ElementType, context) + "&";
                case PointerType pointer:
                    return Key(pointer.ElementType, context) + "*";
                case RequiredModifierType modreq:
                    return Key(modreq.ElementType, context) + " modreq(" + modreq.ModifierType.FullName + ")";
                case OptionalModifierType modopt:
                    return Key(modopt.ElementType, context) + " modopt(" + modopt.ModifierType.FullName + ")";
                case TypeSpecification spec:
                    return Key(spec.ElementType, context) + "#" + spec.MetadataType;
                default:
                    return type.FullName;
            }
        }
    }
}
