/*
 * Adds Unity-specific marking rules. Link-time and Preserve attributes are kept only when the
 * context asks to keep link-time attributes. UnityEngine module attributes are always kept. Type
 * processing keeps what Unity objects, serialized types, the serialization callback interface and
 * some Android Java proxies need at run time.
 */
using System.Linq;
using Mono.Cecil;
using AlreTro.StrippingControls;

namespace AlreTro.Steps.Marking
{
    public class UnityMarking : BaseMarkStepExtension
    {
        public UnityMarking(IMarkStepCallbacks callbacks) : base(callbacks)
        {
        }

        public override bool ShouldMarkCustomAttribute(CustomAttribute ca, ICustomAttributeProvider provider, out bool value)
        {
            // Link-time attributes are decided here in both directions, so base logic never sees
            // them.
            if (Utilities.IsLinkTimeAttribute(ca))
            {
                value = Context.KeepLinkTimeAttributes;
                return true;
            }
            return base.ShouldMarkCustomAttribute(ca, provider, out value);
        }

        public override bool ShouldMarkTopLevelCustomAttribute(CustomAttribute attribute, ICustomAttributeProvider provider,
            MethodDefinition resolvedConstructor, out bool value)
        {
            if (AttributeHelpers.IsPreserveAttribute(attribute.AttributeType))
            {
                value = Context.KeepLinkTimeAttributes;
                return true;
            }

            // UnityEngine module attribute types are always kept at top level.
            if (AssemblyUtils.IsUnityEngineModuleAttributeType(attribute.AttributeType))
            {
                value = true;
                return true;
            }

            return base.ShouldMarkTopLevelCustomAttribute(attribute, provider, resolvedConstructor, out value);
        }

        public override void DoAdditionalTypeProcessing(TypeDefinition type)
        {
            if (MonoBehaviorUtilities.IsUnityObject(Context, type))
            {
                MarkRequirementsForInstantiatedTypes(type);
            }

            // This matches the ISerializationCallbackReceiver interface itself, not types
            // implementing it; implementations are kept through ShouldMarkInterfaceImplementation.
            if (IsISerializationCallbackReceiver(type))
            {
                ProcessISerializationCallbackReceiver(type);
            }

            // Runs for every type; the method returns early unless annotations record the type as
            // serialized.
            ProcessTypeForSerializedFields(type);

            if (MonoBehaviorUtilities.IsAndroidJavaProxyAndShouldBePreserved(Context, type))
            {
                MarkTypeAndAllMembers(type, UnityDependencyInfo.Todo, type);
            }
        }

        /// <summary>
        /// Implementations of ISerializationCallbackReceiver are always kept. For any other
        /// interface this returns false, so the decision is left to other logic.
        /// </summary>
        public override bool ShouldMarkInterfaceImplementation(TypeDefinition type, InterfaceImplementation iface, TypeDefinition resolvedInterfaceType, out bool value)
        {
            if (IsISerializationCallbackReceiver(resolvedInterfaceType))
            {
                value = true;
                return true;
            }

            value = false;
            return false;
        }

        private static bool IsISerializationCallbackReceiver(TypeDefinition type)
        {
            return type.Namespace == "UnityEngine" && type.Name == "ISerializationCallbackReceiver";
        }

        private void ProcessISerializationCallbackReceiver(TypeDefinition type)
        {
            foreach (var method in type.Methods)
            {
                MarkMethod(method, UnityDependencyInfo.Todo, type);
            }
        }

        /// <summary>
        /// A serialized type keeps its default constructor and instantiation requirements, as well
        /// as every field that qualifies as serialized.
        /// </summary>
        private void ProcessTypeForSerializedFields(TypeDefinition type)
        {
            if (!Annotations.IsSerialized(type))
            {
                return;
            }

            MarkDefaultConstructor(type, UnityDependencyInfo.Todo, type);

            MarkRequirementsForInstantiatedTypes(type);

            foreach (var field in type.Fields.Where(IsFieldSerialized))
            {
                MarkField(field, UnityDependencyInfo.Todo);
            }
        }

        /// <summary>
        /// Static fields never qualify. A field with SerializeField or SerializeReference qualifies
        /// even if private, and otherwise only public fields do. For example, a private int with
        /// SerializeField is kept, while a public static int is not.
        /// </summary>
        private static bool IsFieldSerialized(FieldDefinition field)
        {
            if (field.IsStatic)
                return false;

            if (field.CustomAttributes.Any(IsSerializationAttribute))
                return true;

            return field.IsPublic;
        }

        private static bool IsSerializationAttribute(CustomAttribute attribute)
        {
            return Utilities.IsSerializeField(attribute.AttributeType) || Utilities.IsSerializeReference(attribute.AttributeType);
        }
    }
}
