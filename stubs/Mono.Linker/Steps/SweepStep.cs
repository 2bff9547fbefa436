// Stand-in for the linker base library (Mono.Linker): only the members AlreTro calls.
using System;
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;
using Mono.Collections.Generic;

namespace Mono.Linker.Steps
{
    /// <summary>
    /// Removes from linked assemblies every type and member the mark step left unmarked, and
    /// removes assemblies with nothing marked.
    /// </summary>
    public class SweepStep : BaseStep
    {
        readonly bool _sweepReferences;
        readonly List<AssemblyDefinition> _removed = new List<AssemblyDefinition>();

        /// <param name="sweepReferences">Also drop references to the assemblies this sweep removes.</param>
        public SweepStep(bool sweepReferences)
        {
            _sweepReferences = sweepReferences;
        }

        protected override void Process()
        {
            _removed.Clear();
            foreach (var assembly in Context.GetAssemblies())
            {
                // Only the Link and AddBypassNGenUsed actions are handled here, so an assembly
                // whose action is CopyUsed stays in place even when nothing in it is marked,
                // unlike the linker, which deletes an unmarked CopyUsed assembly just as it
                // deletes an unmarked Link one.
                switch (Annotations.GetAction(assembly))
                {
                    case AssemblyAction.Link:
                        if (IsMarkedAssembly(assembly))
                            SweepAssembly(assembly);
                        else
                            RemoveAssembly(assembly);
                        break;
                    case AssemblyAction.AddBypassNGenUsed:
                        if (IsMarkedAssembly(assembly))
                        {
                            SweepAssembly(assembly);
                            Annotations.SetAction(assembly, AssemblyAction.AddBypassNGen);
                        }
                        else
                            RemoveAssembly(assembly);
                        break;
                }
            }

            foreach (var assembly in Context.GetAssemblies().Where(a => Annotations.GetAction(a) is AssemblyAction.Link or AssemblyAction.AddBypassNGen))
                SweepForwarders(assembly.MainModule);

            if (!_sweepReferences)
                return;
            var removedNames = new HashSet<string>(_removed.Where(a => Annotations.GetAction(a) == AssemblyAction.Delete).Select(a => a.Name.Name));
            foreach (var assembly in Context.GetAssemblies())
            {
                var action = Annotations.GetAction(assembly);
                if (action != AssemblyAction.Link && action != AssemblyAction.Save && action != AssemblyAction.AddBypassNGen)
                    continue;
                RetargetTypeReferences(assembly.MainModule, removedNames);
                var references = assembly.MainModule.AssemblyReferences;
                for (int i = references.Count - 1; i >= 0; i--)
                {
                    if (!removedNames.Contains(references[i].Name))
                        continue;
                    ReferenceRemoved(assembly, references[i]);
                    references.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// Type references that went through a removed assembly, such as a facade of forwarders,
        /// are pointed at the assembly that defines the type.
        /// </summary>
        static void RetargetTypeReferences(ModuleDefinition module, HashSet<string> removedNames)
        {
            foreach (var reference in module.GetTypeReferences())
            {
                if (reference.DeclaringType != null || !(reference.Scope is AssemblyNameReference scope) || !removedNames.Contains(scope.Name))
                    continue;
                var type = StepUtilities.TryResolve(reference);

                if (type == null || removedNames.Contains(type.Module.Assembly.Name.Name))
                    continue;
                var name = type.Module.Assembly.Name;
                var target = module.AssemblyReferences.FirstOrDefault(r => r.Name == name.Name);
                if (target == null)
                {
                    target = new AssemblyNameReference(name.Name, name.Version) { PublicKeyToken = name.PublicKeyToken, Culture = name.Culture };
                    module.AssemblyReferences.Add(target);
                }

                reference.Scope = target;
            }
        }

        /// <summary>
        /// Forwarders to a loaded assembly are dropped when that assembly or the forwarded type was
        /// removed.
        /// </summary>
        void SweepForwarders(ModuleDefinition module)
        {
            for (int i = module.ExportedTypes.Count - 1; i >= 0; i--)
            {
                var forwarder = module.ExportedTypes[i];
                var target = _removed.Concat(Context.GetAssemblies()).FirstOrDefault(a => a.Name.Name == forwarder.Scope.Name);
                if (target != null && (Annotations.GetAction(target) == AssemblyAction.Delete
                    || target.MainModule.GetType(forwarder.FullName) == null && !target.MainModule.ExportedTypes.Any(t => t.FullName == forwarder.FullName)))
                    module.ExportedTypes.RemoveAt(i);
            }
        }

        bool IsMarkedAssembly(AssemblyDefinition assembly) =>
            Annotations.IsMarked(assembly) || Annotations.IsMarked(assembly.MainModule);

        protected virtual void RemoveAssembly(AssemblyDefinition assembly)
        {
            Annotations.SetAction(assembly, AssemblyAction.Delete);
            _removed.Add(assembly);
        }

        protected virtual bool ShouldRemove<T>(T element) where T : IMetadataTokenProvider => !Annotations.IsMarked(element);

        protected virtual void ReferenceRemoved(AssemblyDefinition assembly, AssemblyNameReference reference)
        {
        }

        protected virtual void ElementRemoved(IMetadataTokenProvider element)
        {
        }

        protected virtual void InterfaceRemoved(TypeDefinition type, InterfaceImplementation iface)
        {
        }

        protected virtual void CustomAttributeUsageRemoved(ICustomAttributeProvider provider, CustomAttribute attribute)
        {
        }

        protected virtual void SweepAssembly(AssemblyDefinition assembly)
        {
            SweepCustomAttributes(assembly);
            foreach (var module in assembly.Modules)
            {
                SweepCustomAttributes(module);
                SweepTypes(module.Types, true);
                if (module.EntryPoint != null && ShouldRemove(module.EntryPoint))
                    module.EntryPoint = null;
            }
        }

        void SweepTypes(Collection<TypeDefinition> types, bool topLevel)
        {
            for (int i = types.Count - 1; i >= 0; i--)
            {
                var type = types[i];
                if (!(topLevel && type.Name == "<Module>") && ShouldRemove(type))
                {
                    ElementRemoved(type);
                    types.RemoveAt(i);
                    continue;
                }

                SweepType(type);
            }
        }

        void SweepType(TypeDefinition type)
        {
            if (type.HasNestedTypes)
                SweepTypes(type.NestedTypes, false);

            SweepCustomAttributes(type);
            SweepGenericParameters(type);

            for (int i = type.Interfaces.Count - 1; i >= 0; i--)
            {
                var iface = type.Interfaces[i];
                if (Annotations.IsMarked(iface))
                {
                    SweepCustomAttributes(iface);
                    continue;
                }

                InterfaceRemoved(type, iface);
                type.Interfaces.RemoveAt(i);
            }

            SweepMembers(type.Fields);
            if (type.HasMethods)
                SweepMethods(type.Methods);
            SweepMembers(type.Properties);
            SweepMembers(type.Events);

            var methods = new HashSet<MethodDefinition>(type.Methods);
            foreach (var field in type.Fields)
                SweepCustomAttributes(field);
            foreach (var property in type.Properties)
            {
                SweepCustomAttributes(property);
                if (property.GetMethod != null && !methods.Contains(property.GetMethod))
                    property.GetMethod = null;
                if (property.SetMethod != null && !methods.Contains(property.SetMethod))
                    property.SetMethod = null;
            }

            foreach (var @event in type.Events)
            {
                SweepCustomAttributes(@event);
                if (@event.AddMethod != null && !methods.Contains(@event.AddMethod))
                    @event.AddMethod = null;
                if (@event.RemoveMethod != null && !methods.Contains(@event.RemoveMethod))
                    @event.RemoveMethod = null;
                if (@event.InvokeMethod != null && !methods.Contains(@event.InvokeMethod))
                    @event.InvokeMethod = null;
            }

            foreach (var method in type.Methods)
            {
                SweepCustomAttributes(method);
                SweepCustomAttributes(method.MethodReturnType);
                foreach (var parameter in method.Parameters)
                    SweepCustomAttributes(parameter);
                SweepGenericParameters(method);
                for (int i = method.Overrides.Count - 1; i >= 0; i--)
                {
                    var overridden = method.Overrides[i] as MethodDefinition ?? Resolve(method.Overrides[i]);
                    if (overridden != null && (overridden.DeclaringType == null || IsSwept(overridden.Module.Assembly) && ShouldRemove(overridden)))
                        method.Overrides.RemoveAt(i);
                }
            }
        }

        bool IsSwept(AssemblyDefinition assembly)
        {
            var action = Annotations.GetAction(assembly);
            return action == AssemblyAction.Link || action == AssemblyAction.Delete;
        }

        static MethodDefinition Resolve(MethodReference method)
        {
            try
            {
                return method.Resolve();
            }
            catch (Exception e) when (e is AssemblyResolutionException || e is NotSupportedException)
            {
                return null;
            }
        }

        protected virtual void SweepMethods(Collection<MethodDefinition> methods)
        {
            SweepMembers(methods);
        }

        void SweepMembers<T>(Collection<T> members) where T : IMetadataTokenProvider
        {
            for (int i = members.Count - 1; i >= 0; i--)
            {
                if (!ShouldRemove(members[i]))
                    continue;
                ElementRemoved(members[i]);
                members.RemoveAt(i);
            }
        }

        void SweepGenericParameters(IGenericParameterProvider provider)
        {
            if (!provider.HasGenericParameters)
                return;
            foreach (var parameter in provider.GenericParameters)
            {
                SweepCustomAttributes(parameter);
                foreach (var constraint in parameter.Constraints)
                    SweepCustomAttributes(constraint);
            }
        }

        void SweepCustomAttributes(ICustomAttributeProvider provider)
        {
            if (!provider.HasCustomAttributes)
                return;
            var attributes = provider.CustomAttributes;
            for (int i = attributes.Count - 1; i >= 0; i--)
            {
                if (Annotations.IsAttributeMarked(attributes[i]))
                    continue;
                CustomAttributeUsageRemoved(provider, attributes[i]);
                attributes.RemoveAt(i);
            }
        }
    }
}
