/*
 * Records one method touched by a removal. FullName comes from CecilExtensions.GetFullName and
 * serves as its identity and factory key, while CecilFullName keeps Cecil's own FullName.
 */
using Mono.Cecil;
using Unity.Cecil.Awesome;

namespace AlreTro.Diagnostic.SweepStats
{
    public class ModifiedMethod : ModifiedMember
    {
        private readonly string _cecilFullName;
        public ModifiedMethod(MethodDefinition method, ModifiedType declaringType) : this(method, declaringType, CecilExtensions.GetFullName(method))
        {
        
        }
        
        /// <summary>
        /// Chaining through this private constructor computes GetFullName once, so the full name
        /// and the short name come from the same string.
        /// </summary>
        private ModifiedMethod(MethodDefinition method, ModifiedType declaringType, string trueFullName) : this(trueFullName, GetShortName(trueFullName), declaringType, method.FullName) {}
        public ModifiedMethod(string fullName, string shortName, ModifiedType declaringType, string cecilFullName) : base(fullName, shortName, declaringType)
        {
            _cecilFullName = cecilFullName;
        }

        public override string CecilFullName => _cecilFullName;
        public override bool Removed => DeclaringType.RemovedMethods.Contains(this);
        public override void FlagModified()
        {
            DeclaringType.ModifiedMethods.Add(this);
            DeclaringType.FlagModified();
        }
    }
}
