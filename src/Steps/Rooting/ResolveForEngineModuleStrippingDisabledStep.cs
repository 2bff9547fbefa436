/*
 * Used when engine code stripping is off. Every strippable engine module is marked together with
 * the modules it depends on, and each module's assembly is scanned for types and members flagged
 * as required by native code. Module marking is a depth-first walk that registers each dependency
 * pair it crosses. Assembly scanning keeps a set, so an assembly shared by several modules is
 * scanned once. Process must run first because it stores the context the other methods read.
 */
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;
using Mono.Linker;
using Mono.Linker.Steps;
using Unity.Cecil.Awesome;
using AlreTro.EngineStripping;

namespace AlreTro.Steps.Rooting
{
    public class ResolveForEngineModuleStrippingDisabledStep : BaseRootingStep
    {
        UnityLinkContext _context;

        public override void Process(LinkContext context)
        {
            _context = (UnityLinkContext)context;

            // Mark all modules. Some will be changed to not preserved depending on EngineStrippingFlags.
            foreach (var module in _context.EngineStripping.GetModules())
            {
                // Non-strippable modules are not marked here, but their assemblies are still
                // scanned below.
                if (module.Strippable)
                {
                    // A fresh visited set per root means a module shared by two roots is walked
                    // again from each one; the set only stops cycles and repeats within one walk.
                    MarkModule(module, new HashSet<EngineModule>());
                    _context.Annotations.EngineStripping.RegisterCustomDependency(module, "Strip engine code not enabled", "class/DefaultAsset");
                }

                ProcessAssembly(module.Assembly);
            }
        }

        /// <summary>
        /// The module is added before recursing, so a cycle A→B→A ends when A is met again.
        /// </summary>
        void MarkModule(EngineModule module, HashSet<EngineModule> processed)
        {
            if (processed.Contains(module))
                return;

            processed.Add(module);

            _context.Annotations.EngineStripping.Mark(module);
            MarkModuleReferences(module, processed);
        }

        void MarkModuleReferences(EngineModule module, HashSet<EngineModule> processed)
        {
            var dependencies = module.ResolveEngineModuleReferences(_context);
            foreach (var dependency in dependencies)
            {
                MarkModule(dependency, processed);
                // The (dependency, module) pair is registered only after the dependency's own
                // subtree has been walked.
                _context.Annotations.EngineStripping.RegisterDependency(dependency, module);
            }
        }

        /// <summary>
        /// Lives for the whole step, so each assembly is scanned at most once even when several
        /// modules share it.
        /// </summary>
        readonly HashSet<AssemblyDefinition> _processed = new HashSet<AssemblyDefinition>();

        void ProcessAssembly(AssemblyDefinition assembly)
        {
            if (_processed.Contains(assembly))
                return;
            _processed.Add(assembly);

            foreach (var type in assembly.AllDefinedTypes())
            {
                MarkAllWithRequiredByNative(type);
            }
        }

        void MarkAllWithRequiredByNative(TypeDefinition type)
        {
            if (Utilities.HasRequiredByNative(type))
            {
                _context.Annotations.Mark(type, UnityDependencyInfo.Todo);

                // Value types and types with explicit or sequential layout keep their instance fields, since those define the layout.
                // Enums keep all their fields.
                if (type.IsValueType || !type.IsAutoLayout)
                {
                    // Enum named values are static fields, so enums keep every field, while other
                    // types keep only instance fields.
                    var fieldsToMark = type.IsEnum ? type.Fields : type.Fields.Where(f => !f.IsStatic);
                    MarkFields(_context, fieldsToMark);
                }
            }

            // Unless the context turns this off, fields and properties carrying the
            // native-required marker are kept one by one, even on types that are not marked
            // themselves.
            if (!_context.DisableRequiredByNativeForFieldsAndProperties)
            {
                MarkFields(_context, type.Fields.WithRequiredByNative());
                MarkProperties(_context, type.Properties.WithRequiredByNative());
            }

            // Mark all methods that are user-facing
            foreach (var method in type.Methods.WithRequiredByNative())
            {
                MarkMethod(_context, method);

                // With this option on, every method returned by Overloads for a required method is
                // marked as well.
                if (_context.KeepOverloadsOfRequiredByNative)
                {
                    var overloads = method.Overloads().ToArray();
                    if (overloads.Length > 0)
                    {
                        foreach (var overload in overloads)
                        {
                            MarkMethod(_context, overload);
                        }
                    }
                }
            }
        }
    }
}
