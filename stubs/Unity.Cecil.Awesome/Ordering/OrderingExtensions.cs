// Stand-in for the Unity.Cecil.Awesome library: only the members AlreTro calls.
using System;
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;

namespace Unity.Cecil.Awesome.Ordering
{
    public static class OrderingExtensions
    {
        /// <summary>
        /// The entries in ordinal order of the key's name: assemblies by full name, members by
        /// full name, anything else by its string form.
        /// </summary>
        public static IEnumerable<KeyValuePair<TKey, TValue>> ItemsSortedByKey<TKey, TValue>(this IEnumerable<KeyValuePair<TKey, TValue>> items)
        {
            return items.OrderBy(item => SortKey(item.Key), StringComparer.Ordinal);
        }

        static string SortKey(object key)
        {
            switch (key)
            {
                case AssemblyDefinition assembly:
                    return assembly.Name.FullName;
                case MemberReference member:
                    return member.FullName;
                default:
                    return key?.ToString();
            }
        }
    }
}
