using System.Linq;
using Mono.Cecil;
using Mono.Linker.Steps;
using AlreTro.Steps.Resolution;

namespace AlreTro.Steps
{
    /// <summary>
    /// After loading each assembly's references, adds Windows Runtime support when any loaded
    /// assembly is or references a winmd.
    /// </summary>
    public class UnityLoadReferencesStep : LoadReferencesStep
    {
        public new UnityLinkContext Context => (UnityLinkContext)base.Context;

        protected override void ProcessAssembly(AssemblyDefinition assembly)
        {
            base.ProcessAssembly(assembly);
            // Checked after every assembly, so the steps below may be queued more than once if
            // Windows Runtime is in use.
            if (!WindowsRuntimeAssembliesInUse())
                return;

            // Forwarder-only assemblies are kept when Windows Runtime is in use.
            Context.KeepTypeForwarderOnlyAssemblies = true;

            if (!Context.RuleSet.UseDefaultDescriptorDirectory())
            {
                // Legacy Behavior : Default Xml descriptor files are now expected to be provided from a path in UnityEditor
                // We ensure that when running AlreTro.exe without this path, we still rely on previous default behavior.
                AddStepForDefaultDescriptor("System.Runtime.WindowsRuntime.xml");
                AddStepForDefaultDescriptor("Windows.xml");
                AddStepForDefaultDescriptor("mscorlib.xml");
                AddStepForDefaultDescriptor("45/mscorlib.xml");

                // always enable WinRT support, even if there are no embedded xml files leveraging this namespace
                // We need to ensure when no descriptors are provided that WinRT support is added (deprecated legacy behavior)
                if (Context.IsFeatureExcluded("com"))
                {
                    // Removes "com" from the excluded features so Windows Runtime support stays
                    // on.
                    Context.ExcludedFeatures = Context.ExcludedFeatures.Where(f => f != "com").ToArray();
                }
            }
        }

        private void AddStepForDefaultDescriptor(string name)
        {
            // Throws if the descriptor file is missing from the default directory.
            Context.Pipeline.AddResolutionStep(new UnityResolveFromXmlStep((string)DescriptorDirectoryUtils.DefaultDirectory.Combine(name).FileMustExist()));
        }

        private bool WindowsRuntimeAssembliesInUse()
        {
            //Find if any of the assemblies referenced contain winmd assembly references
            foreach (var assembly in Context.GetAssemblies())
            {
                if (assembly.Name.IsWindowsRuntime)
                    return true;

                foreach (var reference in assembly.MainModule.AssemblyReferences)
                {
                    if (reference.IsWindowsRuntime)
                        return true;
                }
            }

            return false;
        }
    }
}
