/*
 * Used when engine code stripping is on. Only modules that a project setting turns on, plus
 * modules that can never be stripped, are marked, each together with the modules it references.
 * For each setting flag that is present, the named module is resolved, skipped if it is missing or
 * force-excluded, marked, and given a message explaining why it is kept. Afterwards, explanation
 * messages are registered by name for the analytics-related modules whenever a related flag is
 * set. Process must run first because it stores the context the helpers use.
 */
using Mono.Cecil;
using Mono.Linker;
using Mono.Linker.Steps;
using System.Collections.Generic;
using System.Linq;
using AlreTro.Api;
using AlreTro.EngineStripping;

namespace AlreTro.Steps.Rooting
{
    public class ResolveForEngineModuleStrippingEnabledStep : BaseRootingStep
    {
        /// <summary>
        /// Icon key sent with every reason tied to a project setting; always-required modules use
        /// the default-asset key instead.
        /// </summary>
        const string PlayerSettingsIcon = "class/PlayerSettings";

        UnityLinkContext _context;

        public override void Process(LinkContext context)
        {
            _context = (UnityLinkContext)context;

            // Each call is independent: a flag that is not set, a module that cannot be resolved
            // or one that is force-excluded leaves nothing marked for that line.
            ProcessFlag("UnityEngine.UnityAnalyticsModule", EngineStrippingFlags.AnalyticsEnabled, "Required by Analytics Performance Reporting (See Analytics Services Window)");
            ProcessFlag("UnityEngine.PerformanceReportingModule", EngineStrippingFlags.PerformanceReportingEnabled, "Required by Analytics Performance Reporting (See Analytics Services Window)");
            ProcessFlag("UnityEngine.UnityConnectModule", EngineStrippingFlags.UnityConnectEnabled, "Required by UnityAnalytics (See Services Window)");
            ProcessFlag("UnityEngine.CrashReportingModule", EngineStrippingFlags.CrashReportingEnabled, "Required by Crash Reporting Service (See Services Window)");
            ProcessFlag("UnityEngine.VRModule", EngineStrippingFlags.VirtualRealityEnabled, "Required because VR is enabled in PlayerSettings");

            // These modules are always required regardless if we're removing engine code or not
            ProcessNonStrippable();

            RegisterCustomDependencyMessages();
        }

        void RegisterCustomDependencyMessages()
        {
            // These calls only register messages by module name and mark nothing. For example,
            // with only CrashReportingEnabled set, the analytics and connect modules get a message
            // and the performance reporting module does not, yet only the crash reporting module
            // and what it references were marked above.
            var flags = _context.EngineStrippingFlags;

            if (flags.Contains(EngineStrippingFlags.CrashReportingEnabled)
                || flags.Contains(EngineStrippingFlags.UnityConnectEnabled)
                || flags.Contains(EngineStrippingFlags.PerformanceReportingEnabled)
                || flags.Contains(EngineStrippingFlags.AnalyticsEnabled))
            {
                _context.Annotations.EngineStripping.RegisterCustomDependency("UnityEngine.UnityAnalyticsModule",
                    "Required by UnityAnalytics (See Services Window)", PlayerSettingsIcon);
                _context.Annotations.EngineStripping.RegisterCustomDependency("UnityEngine.UnityConnectModule",
                    "Required by UnityAnalytics (See Services Window)", PlayerSettingsIcon);
            }

            if (flags.Contains(EngineStrippingFlags.PerformanceReportingEnabled) || flags.Contains(EngineStrippingFlags.AnalyticsEnabled))
            {
                _context.Annotations.EngineStripping.RegisterCustomDependency("UnityEngine.PerformanceReportingModule",
                    "Required by Analytics Performance Reporting (See Analytics Services Window)", PlayerSettingsIcon);
            }
        }

        void ProcessNonStrippable()
        {
            // Non-strippable modules are marked whatever the flags are, and without the
            // force-exclusion check that ProcessFlag applies.
            foreach (var module in _context.EngineStripping.GetModules().Where(m => !m.Strippable))
            {
                MarkModule(module, new HashSet<EngineModule>());
                _context.Annotations.EngineStripping.RegisterCustomDependency(module, module.NativeName + " is always required",
                    "class/DefaultAsset");
            }
        }

        void ProcessFlag(string name, EngineStrippingFlags flag, string message)
        {
            if (!_context.EngineStrippingFlags.Contains(flag))
                return;

            var module = _context.EngineStripping.Resolve(name);
            if (module == null)
                return;

            // A force-excluded module stays out even when its setting is on, and no message is
            // registered for it.
            if (_context.Annotations.EngineStripping.IsForceExcludedModule(module))
                return;

            // Each call starts a fresh visited set, so a module reached from two flags is walked
            // twice and its dependency pairs are registered twice.
            MarkModule(module, new HashSet<EngineModule>());
            _context.Annotations.EngineStripping.RegisterCustomDependency(module, message, PlayerSettingsIcon);
        }

        void MarkModule(EngineModule module, HashSet<EngineModule> processed)
        {
            if (processed.Contains(module))
                return;

            // The module is added before marking and recursing, so a reference cycle stops on the
            // second visit.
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
                _context.Annotations.EngineStripping.RegisterDependency(dependency, module);
            }
        }
    }
}
