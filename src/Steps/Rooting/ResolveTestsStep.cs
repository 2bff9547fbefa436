/*
 * Keeps test code in assemblies set to be linked. Unity test assemblies are switched to be copied
 * whole. In other test assemblies, every method carrying an NUnit or Unity test-tools attribute is
 * kept, together with its attribute types and its class's parameterless constructor. Assemblies
 * with any other action are left unchanged.
 */
using Mono.Cecil;
using Mono.Linker;
using Mono.Linker.Steps;
using System.Linq;
using Unity.Cecil.Awesome;

namespace AlreTro.Steps.Rooting
{
    public class ResolveTestsStep : BaseRootingStep
    {
        public override void Process(LinkContext context)
        {
            foreach (var assembly in context.GetAssemblies())
            {
                if (context.Annotations.GetAction(assembly) == AssemblyAction.Link)
                {
                    // Force-Include the NUnit Tests
                    if (TestUtilities.IsUnityTestAssembly(assembly))
                    {
                        // Copy keeps the whole assembly as it is, so no per-method work is done
                        // for it.
                        context.Annotations.SetAction(assembly, AssemblyAction.Copy);
                    }
                    else if (TestUtilities.IsTestAssembly(assembly))
                    {
                        foreach (var type in assembly.MainModule.AllDefinedTypes())
                        {
                            ProcessType(context, type);
                        }
                    }
                }
            }
        }

        void ProcessType(LinkContext context, TypeDefinition type)
        {
            foreach (var method in type.Methods)
            {
                ProcessMethod(context, method);
            }
        }

        void ProcessMethod(LinkContext context, MethodDefinition method)
        {
            if (!method.HasCustomAttributes)
                return;

            bool performSerializationFixups = false;
            foreach (CustomAttribute ca in method.CustomAttributes)
            {
                // Matched by namespace only, so any attribute from these two namespaces counts,
                // e.g. NUnit's [Test] or [SetUp].
                if (ca.AttributeType.Namespace == "NUnit.Framework" || ca.AttributeType.Namespace == "UnityEngine.TestTools")
                {
                    performSerializationFixups = true;

                    // make sure the attribute type is always kept
                    var typeDef = ca.AttributeType.Resolve();
                    // An attribute type that cannot be resolved is skipped, but the method is
                    // still kept.
                    if (typeDef != null)
                        context.Annotations.Mark(typeDef, UnityDependencyInfo.Todo);
                }
            }

            if (performSerializationFixups)
            {
                // The class's parameterless instance constructor is kept along with the method; in
                // a class without one, only the method is kept.
                MarkDefaultConstructor(context, method.DeclaringType);
                MarkMethod(context, method);
                ((UnityAnnotationStore)context.Annotations).AddSerializedType(method.DeclaringType);
            }
        }

        void MarkDefaultConstructor(LinkContext context, TypeDefinition type)
        {
            // Takes the first non-static constructor without parameters; static constructors are
            // excluded.
            var ctor = type.Methods.FirstOrDefault(method =>
                method.IsConstructor && !method.IsStatic && !method.HasParameters);

            if (ctor != null)
            {
                MarkMethod(context, ctor);
            }
        }
    }
}
