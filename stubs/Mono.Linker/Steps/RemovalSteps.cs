// Stand-in for the linker base library (Mono.Linker): only the members AlreTro calls.
using System;
using System.Linq;
using Mono.Cecil;

namespace Mono.Linker.Steps
{
    /// <summary>
    /// In linked assemblies, FeatureCOM drops the COM interop attributes and FeatureETW turns every
    /// method of an EventSource into one that does nothing, so nothing it used to write events is
    /// kept.
    /// </summary>
    public class RemoveFeaturesStep : BaseStep
    {
        static readonly string[] ComAttributes =
        {
            "ComVisibleAttribute", "GuidAttribute", "ClassInterfaceAttribute", "ComDefaultInterfaceAttribute",
            "ComSourceInterfacesAttribute", "InterfaceTypeAttribute", "DispIdAttribute", "ProgIdAttribute",
        };

        public bool FeatureCOM { get; set; }
        public bool FeatureETW { get; set; }

        protected override void Process()
        {
            foreach (var assembly in StepUtilities.LinkedAssemblies(Context))
            {
                if (FeatureCOM)
                    RemoveComAttributes(assembly);
                if (!FeatureETW)
                    continue;
                foreach (var type in assembly.MainModule.GetTypes().Where(t => StepUtilities.DerivesFrom(t, "System.Diagnostics.Tracing.EventSource")))
                    foreach (var method in type.Methods.Where(m => m.HasBody && !m.IsConstructor))
                        StepUtilities.SetReturningBody(method, null);
            }
        }

        static void RemoveComAttributes(AssemblyDefinition assembly)
        {
            Strip(assembly);
            foreach (var type in assembly.MainModule.GetTypes())
            {
                Strip(type);
                foreach (var member in StepUtilities.Members(type))
                    Strip(member);
            }
        }

        static void Strip(ICustomAttributeProvider provider)
        {
            if (!provider.HasCustomAttributes)
                return;
            foreach (var attribute in provider.CustomAttributes.Where(a => a.AttributeType.Namespace == "System.Runtime.InteropServices" && ComAttributes.Contains(a.AttributeType.Name)).ToList())
                provider.CustomAttributes.Remove(attribute);
        }
    }

    /// <summary>
    /// Removes declarative security and the security attributes from linked assemblies;
    /// RemoveSecurity does the same for any one assembly.
    /// </summary>
    public class RemoveSecurityStep : BaseStep
    {
        static readonly string[] SecurityAttributes =
        {
            "System.Security.SecurityCriticalAttribute", "System.Security.SecuritySafeCriticalAttribute",
            "System.Security.SecurityTransparentAttribute", "System.Security.SecurityRulesAttribute",
            "System.Security.SuppressUnmanagedCodeSecurityAttribute", "System.Security.AllowPartiallyTrustedCallersAttribute",
            "System.Security.UnverifiableCodeAttribute", "System.Security.Permissions.SecurityPermissionAttribute",
        };

        protected override void Process()
        {
            foreach (var assembly in StepUtilities.LinkedAssemblies(Context))
                RemoveSecurity(assembly);
        }

        /// <summary>
        /// Returns whether the assembly had any security declaration or attribute to remove.
        /// </summary>
        public static bool RemoveSecurity(AssemblyDefinition assembly)
        {
            var removed = Clear(assembly);
            foreach (var module in assembly.Modules)
            {
                removed |= Clear(module);
                foreach (var type in module.GetTypes())
                {
                    removed |= Clear(type);
                    type.HasSecurity = false;
                    foreach (var member in StepUtilities.Members(type))
                        removed |= Clear(member);
                    foreach (var method in type.Methods)
                        method.HasSecurity = false;
                }
            }
            return removed;
        }

        static bool Clear(ICustomAttributeProvider provider)
        {
            var removed = false;
            if (provider is ISecurityDeclarationProvider declarations && declarations.HasSecurityDeclarations)
            {
                declarations.SecurityDeclarations.Clear();
                removed = true;
            }
            if (!provider.HasCustomAttributes)
                return removed;
            foreach (var attribute in provider.CustomAttributes.Where(a => SecurityAttributes.Contains(a.AttributeType.FullName)).ToList())
                removed |= provider.CustomAttributes.Remove(attribute);
            return removed;
        }
    }

    /// <summary>
    /// After the sweep: drops accessors that are no longer in their type from properties and
    /// events, and the properties and events left with none.
    /// </summary>
    public class CleanStep : BaseStep
    {
        protected override void Process()
        {
            foreach (var assembly in StepUtilities.LinkedAssemblies(Context))
            {
                foreach (var type in assembly.MainModule.GetTypes())
                {
                    MethodDefinition Kept(MethodDefinition method) => method != null && type.Methods.Contains(method) ? method : null;

                    foreach (var property in type.Properties.ToList())
                    {
                        property.GetMethod = Kept(property.GetMethod);
                        property.SetMethod = Kept(property.SetMethod);
                        if (property.GetMethod == null && property.SetMethod == null)
                            type.Properties.Remove(property);
                    }
                    foreach (var @event in type.Events.ToList())
                    {
                        @event.AddMethod = Kept(@event.AddMethod);
                        @event.RemoveMethod = Kept(@event.RemoveMethod);
                        @event.InvokeMethod = Kept(@event.InvokeMethod);
                        if (@event.AddMethod == null && @event.RemoveMethod == null && @event.InvokeMethod == null)
                            type.Events.Remove(@event);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Gives every module that is written out a new MVID.
    /// </summary>
    public class RegenerateGuidStep : BaseStep
    {
        protected override void Process()
        {
            foreach (var assembly in Context.GetAssemblies())
            {
                var action = Annotations.GetAction(assembly);
                if (action != AssemblyAction.Link && action != AssemblyAction.Save)
                    continue;
                foreach (var module in assembly.Modules)
                    module.Mvid = Guid.NewGuid();
            }
        }
    }
}
