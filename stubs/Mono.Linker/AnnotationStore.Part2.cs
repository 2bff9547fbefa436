// Stand-in for the linker base library (Mono.Linker): only the members AlreTro calls.
using System.Collections.Generic;
using Mono.Cecil;

namespace Mono.Linker
{
    public partial class AnnotationStore
    {
        readonly HashSet<CustomAttribute> marked_attributes = new HashSet<CustomAttribute>();
        readonly HashSet<MethodDefinition> stub_bodies = new HashSet<MethodDefinition>();

        /// <summary>
        /// Custom attributes carry no metadata token in Cecil, so their marks are kept apart; returns
        /// whether the attribute was newly marked.
        /// </summary>
        public bool MarkAttribute(CustomAttribute attribute) => marked_attributes.Add(attribute);

        public bool IsAttributeMarked(CustomAttribute attribute) => marked_attributes.Contains(attribute);

        /// <summary>
        /// Kept methods whose body was not scanned while marking; CodeRewriterStep replaces it by a
        /// stub that returns the default value.
        /// </summary>
        public void SetStubBody(MethodDefinition method) => stub_bodies.Add(method);

        public bool IsStubBody(MethodDefinition method) => stub_bodies.Contains(method);
    }
}
