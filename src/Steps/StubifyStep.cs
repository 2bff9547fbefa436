/*
 * Replaces the bodies of methods listed in Annotations.StubbedTokens with code that throws
 * System.Exception with a fixed message. Process first resets a per-module cache of
 * exception-constructor references, then walks the stubbed methods. A method is skipped when its
 * action is None, when it is marked and its action is IfNotUsed, or when its declaring type or the
 * nearest preserved enclosing type is preserved with All or Methods. The constructor is taken from
 * the assembly that defines the module's Object type and is imported at most once per module.
 */
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Mono.Linker;
using Mono.Linker.Steps;

namespace AlreTro.Steps
{
    class StubifyStep : BaseUnityStep
    {
        /// <summary>
        /// Keyed by module because a Cecil method reference must be imported into the module whose
        /// IL uses it.
        /// </summary>
        private Dictionary<ModuleDefinition, MethodReference> _importedExceptionCtors;

        protected override void Process()
        {
            Initialize();
            ProcessStubbedMethods();
        }

        private void Initialize()
        {
            _importedExceptionCtors = new Dictionary<ModuleDefinition, MethodReference>();
        }

        private void ProcessStubbedMethods()
        {
            foreach (var kv in Annotations.StubbedTokens.Where(token => token.Key is MethodDefinition))
            {
                // Stubs when the method is unmarked or its action is not IfNotUsed; for example,
                // marked with IfNotUsed is skipped, while unmarked with IfNotUsed is stubbed.
                if (!Annotations.IsMarked(kv.Key) || kv.Value != StubAction.IfNotUsed)
                {
                    if (kv.Value == StubAction.None)
                    {
                        continue;
                    }
                    var stubMethod = (MethodDefinition)kv.Key;
                    //if the type is preserved, we should not stubify. Normally LinkXml has precedence over xml descriptors, but for types that are already preserved by Unity, a descriptor
                    //has precedence over LinkXml
                    switch (GetFirstPreservation(stubMethod.DeclaringType))
                    {
                        case Mono.Linker.TypePreserve.All:
                        case Mono.Linker.TypePreserve.Methods:
                            continue; //we do not stubify
                    }
                    StubifyMethod(stubMethod);
                }
            }
        }

        private void StubifyMethod(MethodDefinition method)
        {
            // Abstract and extern methods have no body and are left as they are.
            if (!method.HasBody)
                return;

            method.Body.Instructions.Clear();
            method.Body.ExceptionHandlers.Clear();
            method.Body.Variables.Clear();
            // Sequence points and scope variables refer to the removed instructions and locals, so
            // they are cleared to keep debug information consistent with the new body.
            if (method.DebugInformation != null)
            {
                method.DebugInformation.SequencePoints.Clear();

                if (method.DebugInformation.Scope != null)
                {
                    method.DebugInformation.Scope.Variables.Clear();
                    method.DebugInformation.Scope.Constants.Clear();

                    method.DebugInformation.Scope = null;
                }
            }
            ILProcessor processor = method.Body.GetILProcessor();
            // Stack trace: ldstr pushes the message, newobj consumes it and pushes the exception,
            // and throw ends the method, so no return or locals are needed.
            method.Body.Instructions.Add(processor.Create(OpCodes.Ldstr, "Error: called method that was explicitly stubbed by a link xml file"));
            method.Body.Instructions.Add(processor.Create(OpCodes.Newobj, GetImportedExceptionCtor(method.DeclaringType)));
            method.Body.Instructions.Add(processor.Create(OpCodes.Throw));
        }

        MethodReference GetImportedExceptionCtor(TypeDefinition type)
        {
            MethodReference cachedCtor;
            if (_importedExceptionCtors.TryGetValue(type.Module, out cachedCtor))
                return cachedCtor;

            // Resolving Object leads to the core library, which is where System.Exception is
            // looked up.
            var assembly = type.Module.TypeSystem.Object.Resolve().Module.Assembly;
            var exceptionType = assembly.MainModule.GetType("System.Exception");

            if (exceptionType == null)
                throw new System.InvalidOperationException("Unable to resolve System.Exception in " + assembly.Name.Name);

            //Sadly we cannot use one of the cached types in context, context only has one argument constructor, we need the string argument one
            var ctorDef = exceptionType.Methods.First(m => m.Name == ".ctor" && m.Parameters.Count == 1);

            // When the method being stubbed lives in the same module as the constructor, the
            // definition is used directly without importing it.
            if (ctorDef.DeclaringType.Module == type.Module)
            {
                _importedExceptionCtors.Add(type.Module, ctorDef);
                return ctorDef;
            }

            var ctor = type.Module.ImportReference(ctorDef);
            _importedExceptionCtors.Add(type.Module, ctor);
            return ctor;
        }

        TypePreserve GetFirstPreservation(TypeDefinition type)
        {
            // Walks outward through enclosing types and returns the nearest preservation found;
            // for example, an unpreserved nested B inside A preserved with All yields All.
            if (Annotations.IsPreserved(type))
                return Annotations.GetPreserve(type);

            if (type.DeclaringType == null)
                return TypePreserve.Nothing;

            return GetFirstPreservation(type.DeclaringType);
        }
    }
}
