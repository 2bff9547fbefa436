/*
 * Base record for a type, method or field in the sweep statistics. Equality, hashing and ordering
 * all depend on FullName together with the runtime type, so records behave consistently in the
 * sets and lists that hold them.
 */
using System;
using System.Collections.Generic;

namespace AlreTro.Diagnostic.SweepStats
{
    public abstract class ModifiedMember : IComparable
    {
        public readonly string ShortName;
        public readonly string FullName;
        public readonly ModifiedType DeclaringType;
        public abstract bool Removed { get; }
        public abstract void FlagModified();

        public readonly List<string> RemovedCustomAttributeUsages = new List<string>();

        public ModifiedMember(string fullName, string shortName, ModifiedType declaringType)
        {
            ShortName = shortName;
            FullName = fullName;
            DeclaringType = declaringType;
        }

        public virtual string CecilFullName => FullName;

        /// <summary>
        /// Returns the text after the first "::"; for example, "System.Int32 Ns.Foo::count" gives
        /// "count".
        /// </summary>
        protected static string GetShortName(string fullName)
        {
            return fullName.Substring(fullName.IndexOf("::") + 2);
        }

        public override string ToString()
        {
            return ShortName;
        }

        public override bool Equals(object obj)
        {
            if (obj == null)
                return false;

            var member = obj as ModifiedMember;
            if (member == null)
                return false;

            // Runtime types must match, so a type record and a method record with the same full
            // name are never equal.
            if (GetType() != obj.GetType())
                return false;

            return FullName == member.FullName;
        }

        public override int GetHashCode()
        {
            return FullName.GetHashCode();
        }

        /// <summary>
        /// A null argument, a non-member or a member of another runtime type returns 1; otherwise
        /// the full names are compared with string.CompareTo.
        /// </summary>
        public int CompareTo(object obj)
        {
            var member = obj as ModifiedMember;
            if (member == null)
                return 1;
            if (GetType() != obj.GetType())
                return 1;
            return FullName.CompareTo(member.FullName);
        }
        /// <summary>
        /// Matches Equals, so == and != agree with set membership; two nulls are equal, and one
        /// null is not.
        /// </summary>
        public static bool operator ==(ModifiedMember left, ModifiedMember right)
        {
            if (left is null || right is null)
                return ReferenceEquals(left, right);
            if (left.GetType() != right.GetType())
                return false;
            return left.FullName == right.FullName;
        }

        public static bool operator !=(ModifiedMember left, ModifiedMember right) => !(left == right);
    }
}
