// Stand-in for the linker base library (Mono.Linker): only the members AlreTro calls.
using Mono.Cecil;

namespace Mono.Linker
{
    /// <summary>
    /// Unlike the library's class, it holds no matching interface implementation.
    /// </summary>
    public class OverrideInformation
    {
        public OverrideInformation(MethodDefinition @base, MethodDefinition @override)
        {
            Base = @base;
            Override = @override;
        }

        public MethodDefinition Base { get; }
        public MethodDefinition Override { get; }
    }

    public readonly struct AttributeProviderPair
    {
        public AttributeProviderPair(CustomAttribute attribute, ICustomAttributeProvider provider)
        {
            Attribute = attribute;
            Provider = provider;
        }

        public CustomAttribute Attribute { get; }
        public ICustomAttributeProvider Provider { get; }
    }
}
