using Mono.Cecil;
using Mono.Cecil.Cil;
using Mono.Linker;
using Mono.Linker.Steps;
using Unity.Cecil.Awesome;

namespace AlreTro.Steps.Marking
{
    public class CommonRuntimeMarking : BaseMarkStepExtension
    {
        public CommonRuntimeMarking(IMarkStepCallbacks callbacks) : base(callbacks)
        {
        }

        /// <summary>
        /// These two attributes are always kept wherever they appear, matched by simple name only,
        /// so an attribute with the same name in any namespace also counts.
        /// </summary>
        public override bool ShouldMarkCustomAttribute(CustomAttribute ca, ICustomAttributeProvider provider, out bool value)
        {
            // To my knowledge, this is what was previously implemented for using MonoPInvokeCallbackAttribute. I don't see any reflection here
            // to check a specified type OR for a method with the same name. However that is what as previously released.
            if (ca.AttributeType.Name == "MonoPInvokeCallbackAttribute")
            {
                value = true;
                return true;
            }

            if (ca.AttributeType.Name == "UnmanagedFunctionPointerAttribute")
            {
                // We also embrace UnmanagedFunctionPointerAttribute, because we keep it around in the Editor, where Mono doesn't.
                // Once we do something about that that in UnityEngine/scripting/ScriptingMarshalDataCalculatorProvider.cs
                // then we can probably remove this. There are places in the core library (ICustomMarshaler users) that rely on this
                // which will need revisiting. Ideally we would no longer keep this in the editor.
                value = true;
                return true;
            }

            return base.ShouldMarkCustomAttribute(ca, provider, out value);
        }
    }
}
