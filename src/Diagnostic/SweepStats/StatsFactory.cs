/*
 * Hands out one stats record per type, method or field for a single ModifiedAssembly, caching each
 * record by name so repeated lookups return the same instance and changes build up on it. Types
 * and fields are keyed by Cecil's FullName and methods by GetFullName, matching the FullName each
 * record uses for equality. The caches are never cleared, so records live as long as the owning
 * ModifiedAssembly.
 */
using System.Collections.Generic;
using Mono.Cecil;
using Unity.Cecil.Awesome;

namespace AlreTro.Diagnostic.SweepStats
{
    class StatsFactory
    {
        private readonly ModifiedAssembly _modifiedAssembly;

        /// <summary>
        /// Because the key is the full name, two type definitions that share a full name also share
        /// one record.
        /// </summary>
        private readonly Dictionary<string, ModifiedType> _typeDefinitionToStatsTable =
            new Dictionary<string, ModifiedType>();

        private readonly Dictionary<string, ModifiedMethod> _methods = new Dictionary<string, ModifiedMethod>();
        private readonly Dictionary<string, ModifiedField> _fields = new Dictionary<string, ModifiedField>();

        public StatsFactory(ModifiedAssembly modifiedAssemblyStats)
        {
            _modifiedAssembly = modifiedAssemblyStats;
        }

        public ModifiedType Get(TypeDefinition type)
        {
            if (_typeDefinitionToStatsTable.TryGetValue(type.FullName, out var modifiedTypeStats))
            {
                return modifiedTypeStats;
            }

            modifiedTypeStats = new ModifiedType(type, _modifiedAssembly);
            _typeDefinitionToStatsTable.Add(type.FullName, modifiedTypeStats);
            return modifiedTypeStats;
        }

        public ModifiedMethod Get(MethodDefinition method)
        {
            // The declaring type is resolved before the cache check, so its record exists even
            // when the method record is already cached.
            var declaringType = Get(method.DeclaringType);

            if (_methods.TryGetValue(method.GetFullName(), out var modifiedMethodStats))
            {
                return modifiedMethodStats;
            }

            modifiedMethodStats = new ModifiedMethod(method, declaringType);
            _methods.Add(method.GetFullName(), modifiedMethodStats);
            return modifiedMethodStats;
        }

        public ModifiedField Get(FieldDefinition field)
        {
            // As for methods, the declaring type's record is created or fetched first, and the new
            // field record points at it.
            var declaringType = Get(field.DeclaringType);

            if (_fields.TryGetValue(field.FullName, out var modifiedFieldStats))
            {
                return modifiedFieldStats;
            }

            modifiedFieldStats = new ModifiedField(field, declaringType);
            _fields.Add(field.FullName, modifiedFieldStats);
            return modifiedFieldStats;
        }
    }
}
