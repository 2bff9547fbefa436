/*
 * Records one type touched by a removal. It owns the lists of removed fields, methods and
 * interface implementations and the sets of modified fields and methods that the assembly totals
 * sum.
 */
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;

namespace AlreTro.Diagnostic.SweepStats
{
    public class ModifiedType : ModifiedMember
    {
        public readonly ModifiedAssembly ModifiedAssembly;
        public ModifiedType(TypeDefinition type, ModifiedAssembly modifiedAssembly) : this(type.FullName, modifiedAssembly)
        {
        }


        public readonly List<ModifiedField> RemovedFields = new List<ModifiedField>();
        public readonly List<ModifiedMethod> RemovedMethods = new List<ModifiedMethod>();

        public readonly List<string> RemovedInterfaceImplementations = new List<string>();
        public readonly HashSet<ModifiedField> ModifiedFields = new HashSet<ModifiedField>();
        public readonly HashSet<ModifiedMethod> ModifiedMethods = new HashSet<ModifiedMethod>();
        /// <summary>
        /// A type has no declaring type here, so null is passed to the base, and its short name is
        /// the full name itself.
        /// </summary>
        public ModifiedType(string fullName, ModifiedAssembly modifiedAssembly) : base(fullName, fullName, null)
        {
            ModifiedAssembly = modifiedAssembly;
        }

        public override bool Removed => ModifiedAssembly.TypeRemovals.Contains(this);
        /// <summary>
        /// Flagging adds the type to ModifiedTypes, whereas Removed checks TypeRemovals, which only
        /// AddRemovedType fills.
        /// </summary>
        public override void FlagModified()
        {
            ModifiedAssembly.ModifiedTypes.Add(this);
        }
    }
}
