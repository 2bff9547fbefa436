/*
 * Tracks which optional features are on, in four sets: global, core, Unity and user. Each method
 * or assembly falls into exactly one group: core unless it is Windows runtime, then Unity,
 * otherwise user. A feature in the global set, or Feature.Everything in a set, turns features on
 * for the groups that set covers. Both the constructor and PopulateFromOptions add to the sets
 * rather than replacing them.
 */
using System;
using System.Collections.Generic;
using Mono.Cecil;
using AlreTro.Api;

namespace AlreTro
{
    public class Features
    {
        /// <summary>
        /// Entries here apply to every group through IsEnabledForGroup.
        /// </summary>
        readonly HashSet<Feature> _enabledFeatures = new HashSet<Feature>();
        readonly HashSet<Feature> _enabledFeaturesForCore = new HashSet<Feature>();
        readonly HashSet<Feature> _enabledFeaturesForUnity = new HashSet<Feature>();
        readonly HashSet<Feature> _enabledFeaturesForUser = new HashSet<Feature>();

        public Features()
        {
        }

        public Features(
            IEnumerable<Feature> enabledFeatures,
            IEnumerable<Feature> enabledFeaturesForCore,
            IEnumerable<Feature> enabledFeaturesForUnity,
            IEnumerable<Feature> enabledFeaturesForUser)
        {
            // A null sequence leaves its set empty.
            PopulateGroup(_enabledFeatures, enabledFeatures);
            PopulateGroup(_enabledFeaturesForCore, enabledFeaturesForCore);
            PopulateGroup(_enabledFeaturesForUnity, enabledFeaturesForUnity);
            PopulateGroup(_enabledFeaturesForUser, enabledFeaturesForUser);
        }

        public bool AnyEnabled
        {
            get
            {
                if (AnyEnabledInGroup(_enabledFeatures)) return true;
                if (AnyEnabledInGroup(_enabledFeaturesForCore)) return true;
                if (AnyEnabledInGroup(_enabledFeaturesForUnity)) return true;
                if (AnyEnabledInGroup(_enabledFeaturesForUser)) return true;
                
                return false;
            }
        }

        public void PopulateFromOptions(LinkRequest linkerOptions)
        {
            // Adds to what is already present, so calling this twice gives the union of both.
            PopulateGroup(_enabledFeatures, linkerOptions.EnableFeature);
            PopulateGroup(_enabledFeaturesForCore, linkerOptions.EnableFeatureForCore);
            PopulateGroup(_enabledFeaturesForUnity, linkerOptions.EnableFeatureForUnity);
            PopulateGroup(_enabledFeaturesForUser, linkerOptions.EnableFeatureForUser);
        }
        
        public bool IsEnabledForCore(Feature feature) => IsEnabledForGroup(_enabledFeaturesForCore, feature);
        public bool IsEnabledForUser(Feature feature) => IsEnabledForGroup(_enabledFeaturesForUser, feature);
        public bool IsEnabledForUnity(Feature feature) => IsEnabledForGroup(_enabledFeaturesForUnity, feature);

        public bool IsEnabledForAll(Feature feature)
        {
            // Everything in the global set turns on every feature in every group.
            if (_enabledFeatures.Contains(Feature.Everything))
                return true;
            return _enabledFeatures.Contains(feature);
        }

        public bool IsEnabledForAny(Feature feature)
        {
            // True when the feature is on for any group at all.
            return IsEnabledForAll(feature) ||
                    IsEnabledForCore(feature) ||
                    IsEnabledForUnity(feature) ||
                    IsEnabledForUser(feature);
        }

        public bool IsEnabledFor(Feature feature, MethodDefinition method)
        {
            // Windows runtime assemblies, which IsCore counts as core, drop out here. Example:
            // "Windows.Foundation" fails the core test and the Unity test, so it uses the user
            // set.
            if (AssemblyUtils.IsDefinedInCore(method) && !method.IsDefinedInWindowsRuntime())
                return IsEnabledForCore(feature);
            if (AssemblyUtils.IsDefinedInUnity(method))
                return IsEnabledForUnity(feature);

            return IsEnabledForUser(feature);
        }

        public bool AnyEnabledFor(MethodDefinition method)
        {
            // Any global entry qualifies every method, whatever its group.
            if (_enabledFeatures.Count > 0)
                return true;

            if (AssemblyUtils.IsDefinedInCore(method) && !method.IsDefinedInWindowsRuntime())
                return _enabledFeaturesForCore.Count > 0;

            if (AssemblyUtils.IsDefinedInUnity(method))
                return _enabledFeaturesForUnity.Count > 0;

            return _enabledFeaturesForUser.Count > 0;
        }

        public bool AnyEnabledFor(AssemblyDefinition assembly)
        {
            if (_enabledFeatures.Count > 0)
                return true;

            // Uses the same group order as IsEnabledFor, applied to a whole assembly.
            if (AssemblyUtils.IsCore(assembly) && !assembly.IsWindowsRuntimeAssembly())
                return _enabledFeaturesForCore.Count > 0;

            if (AssemblyUtils.IsUnity(assembly))
                return _enabledFeaturesForUnity.Count > 0;

            return _enabledFeaturesForUser.Count > 0;
        }

        bool IsEnabledForGroup(HashSet<Feature> group, Feature feature)
        {
            // Checks in order: Everything in the group, then the global set, then the group's own
            // entry. Example: with a global set of {X} and an empty core set, IsEnabledForCore(X)
            // is true.
            if (group.Contains(Feature.Everything))
                return true;
            if (IsEnabledForAll(feature))
                return true;
            return group.Contains(feature);
        }

        static void PopulateGroup(HashSet<Feature> group, IEnumerable<Feature> values)
        {
            if (values != null)
            {
                foreach(var v in values)
                    group.Add(v);
            }
        }

        static bool AnyEnabledInGroup(HashSet<Feature> group)
        {
            return group != null && group.Count > 0;
        }
    }
}
