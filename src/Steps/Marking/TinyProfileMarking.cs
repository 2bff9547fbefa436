/*
 * Adjusts marking for a reduced profile. When the debugger is enabled, it keeps a fixed set of
 * core library types with all their members. It always keeps CompilerGeneratedAttribute and
 * certain grafted-on System.Array methods. It also keeps System.String once its creation method is
 * reached or the first string literal is loaded.
 */
using System;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Unity.Cecil.Awesome;

namespace AlreTro.Steps.Marking
{
    public class TinyProfileMarking : BaseMarkStepExtension
    {
        /// <summary>
        /// Set after the first method body containing ldstr has caused String to be marked; it
        /// makes later bodies return immediately.
        /// </summary>
        private bool _foundLdstr;

        public TinyProfileMarking(IMarkStepCallbacks callbacks) : base(callbacks)
        {
        }

        public override void Initialize()
        {
            // Without the debugger enabled, no extra core types are kept.
            if (!Context.EnableDebugger)
            {
                return;
            }

            // Finds the core library by resolving System.Object from the first assembly's type
            // system and taking its module, so it does not depend on the assembly's name.
            var mscorlibModule = Context.GetAssemblies().First().MainModule.TypeSystem.Object.Resolve().Module;
            foreach (var t in mscorlibModule.AllDefinedTypes())
            {
                if (t.Namespace == "System" && (t.Name == "SByte" ||
                                                t.Name == "Byte" ||
                                                t.Name == "Int16" ||
                                                t.Name == "UInt16" ||
                                                t.Name == "Int32" ||
                                                t.Name == "UInt32" ||
                                                t.Name == "Int64" ||
                                                t.Name == "UInt64" ||
                                                t.Name == "Array" ||
                                                t.Name == "Enum" ||
                                                t.Name == "Type" ||
                                                t.Name == "Nullable" ||
                                                t.Name == "RuntimeType" ||
                                                t.Name == "UInt64") ||
                    t.Namespace == "System.Threading" && (t.Name == "InternalThread" ||
                                                                          t.Name == "Thread" ||
                                                                          t.Name == "ThreadStateException") ||
                    t.Namespace == "System.Diagnostics" && t.Name == "DebuggerHiddenAttribute" ||
                    t.Namespace == "System.Reflection" && t.Name == "RuntimeAssembly" ||
                    t.Namespace == "System.Collections.Generic" && t.Name == "IList`1" ||
                    t.Namespace == "System.Collections.Generic" && t.Name == "ICollection`1" ||
                    t.Namespace == "System.Collections.Generic" && t.Name == "IEnumerable`1" ||
                    t.Namespace == "System.Collections.Generic" && t.Name == "IReadOnlyList`1" ||
                    t.Namespace == "System.Collections.Generic" && t.Name == "IReadOnlyCollection`1"
                   )
                {
                    // Each matching type is kept with all of its members, not just the type
                    // itself.
                    MarkTypeAndAllMembers(t, UnityDependencyInfo.Todo, t);
                }
            }
        }

        /// <summary>
        /// Instances of CompilerGeneratedAttribute are always kept, whatever the base logic would
        /// decide; all other attributes defer to the base.
        /// </summary>
        public override bool ShouldMarkCustomAttribute(CustomAttribute ca, ICustomAttributeProvider provider, out bool value)
        {
            var type = ca.AttributeType;

            if (type.Namespace == "System.Runtime.CompilerServices" && type.Name == "CompilerGeneratedAttribute")
            {
                value = true;
                return true;
            }
            return base.ShouldMarkCustomAttribute(ca, provider, out value);
        }

        public override void DoAdditionalTypeProcessing(TypeDefinition type)
        {
            // Only System.Array gets this extra handling; the base processing runs for every type
            // afterwards.
            if (type.FullNameEquals("System", "Array"))
            {
                KeepGraftedOnArrayMethods(type);
            }

            base.DoAdditionalTypeProcessing(type);
        }

        /// <summary>
        /// Keeps Array methods whose names start with InternalArray__, plus GetGenericValueImpl and
        /// SetGenericValueImpl. Array is then recorded as instantiated even if no code constructs
        /// it.
        /// </summary>
        private void KeepGraftedOnArrayMethods(TypeDefinition type)
        {
            foreach (var method in type.Methods)
            {
                if (method.Name.StartsWith("InternalArray__") || method.Name == "GetGenericValueImpl" || method.Name == "SetGenericValueImpl")
                {
                    MarkMethod(method, UnityDependencyInfo.Todo, method);
                }
            }

            Annotations.MarkInstantiated(type);
        }

        public override void DoAdditionalMethodProcessing(MethodDefinition method)
        {
            var typeDefinition = method.DeclaringType;
            // All five conditions must hold, so a CreateString method on any other type or
            // assembly is ignored.
            if (typeDefinition.IsClass
                && method.Name == "CreateString"
                && typeDefinition.Module.Assembly.Name.Name == "mscorlib"
                && typeDefinition.Name == "String"
                && typeDefinition.Namespace == "System")
            {
                MarkRequirementsForInstantiatedTypes(typeDefinition);
            }
        }
        
        public override void DoAdditionalMethodBodyProcessing(MethodBody body)
        {

            // only once
            if (_foundLdstr)
                return;

            // Bodies without ldstr leave the flag unset, so scanning continues until the first
            // body that loads a string literal.
            if (body.Instructions.Any(ins => ins.OpCode.Code == Code.Ldstr))
            {
                var stringType = body.Method.Module.TypeSystem.String.Resolve();
                MarkType(stringType, UnityDependencyInfo.Todo, stringType);
                MarkRequirementsForInstantiatedTypes(stringType.Resolve());
                _foundLdstr = true;
            }
        }
    }
}
