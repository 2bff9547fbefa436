// Stand-in for the Unity.Cecil.Awesome library: only the members AlreTro calls.
using Mono.Cecil;

namespace Unity.Cecil.Awesome
{
    /// <summary>
    /// Replaces the generic parameters of a type (!n) and of a method (!!n) with the arguments of
    /// a generic instance type and a generic instance method.
    /// </summary>
    public class TypeResolver
    {
        readonly IGenericInstance _type;
        readonly IGenericInstance _method;

        TypeResolver(IGenericInstance type, IGenericInstance method)
        {
            _type = type;
            _method = method;
        }

        public static TypeResolver For(TypeReference type) => new TypeResolver(type as GenericInstanceType, null);

        public static TypeResolver For(TypeReference type, MethodReference method) => new TypeResolver(type as GenericInstanceType, method as GenericInstanceMethod);

        public TypeReference Resolve(TypeReference type)
        {
            if (type == null || (_type == null && _method == null))
                return type;

            switch (type)
            {
                case GenericParameter gp:
                    var context = gp.Type == GenericParameterType.Type ? _type : _method;
                    return context != null && gp.Position < context.GenericArguments.Count ? context.GenericArguments[gp.Position] : gp;
                case GenericInstanceType git:
                    var instance = new GenericInstanceType(git.ElementType);
                    var changed = false;
                    foreach (var argument in git.GenericArguments)
                    {
                        var resolved = Resolve(argument);
                        changed |= resolved != argument;
                        instance.GenericArguments.Add(resolved);
                    }
                    return changed ? instance : git;
                case FunctionPointerType fpt:
                    var pointer = new FunctionPointerType { ReturnType = Resolve(fpt.ReturnType), HasThis = fpt.HasThis, ExplicitThis = fpt.ExplicitThis, CallingConvention = fpt.CallingConvention };
                    foreach (var parameter in fpt.Parameters)
                        pointer.Parameters.Add(new ParameterDefinition(Resolve(parameter.ParameterType)));
                    return pointer;
                case TypeSpecification spec:
                    var element = Resolve(spec.ElementType);
                    var modifier = (spec as IModifierType)?.ModifierType;
                    if (element == spec.ElementType && Resolve(modifier) == modifier)
                        return spec;
                    switch (spec)
                    {
                        case ArrayType array:
                            var newArray = new ArrayType(element, array.Rank);
                            for (int i = 0; i < array.Rank; i++)
                                newArray.Dimensions[i] = array.Dimensions[i];
                            return newArray;
                        case ByReferenceType:
                            return new ByReferenceType(element);
                        case PointerType:
                            return new PointerType(element);
                        case PinnedType:
                            return new PinnedType(element);
                        case SentinelType:
                            return new SentinelType(element);
                        case RequiredModifierType:
                            return new RequiredModifierType(Resolve(modifier), element);
                        case OptionalModifierType:
                            return new OptionalModifierType(Resolve(modifier), element);
                    }
                    return spec;
                default:
                    return type;
            }
        }
    }
}
