// Stand-in for the linker base library (Mono.Linker): only the members AlreTro calls.
using System;
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;

namespace Mono.Linker.Steps
{
    /// <summary>
    /// Loads I18N and the I18N.&lt;group&gt; assemblies the value selects from the search
    /// directories, registers them and keeps their encodings, which are created by reflection.
    /// </summary>
    public class LoadI18nAssemblies : BaseStep
    {
        readonly I18nAssemblies _assemblies;

        public LoadI18nAssemblies(I18nAssemblies assemblies)
        {
            _assemblies = assemblies;
        }

        protected override void Process()
        {
            if (_assemblies == I18nAssemblies.None)
                return;
            var names = new List<string> { "I18N" };
            foreach (I18nAssemblies group in Enum.GetValues(typeof(I18nAssemblies)))
                if (group != I18nAssemblies.None && group != I18nAssemblies.All && (_assemblies & group) != 0)
                    names.Add("I18N." + group);

            foreach (var name in names)
            {
                AssemblyDefinition assembly;
                try
                {
                    assembly = Context.Resolve(name);
                }
                catch (AssemblyResolutionException)
                {
                    assembly = null;
                }
                if (assembly == null)
                {
                    Context.LogMessage($"I18N assembly `{name}` was not found");
                    continue;
                }
                Context.RegisterAssembly(assembly);
                var reason = new DependencyInfo(DependencyKind.RootAssembly, assembly);
                foreach (var type in assembly.MainModule.GetTypes().Where(t => !t.IsAbstract && StepUtilities.DerivesFrom(t, "System.Text.Encoding")))
                {
                    StepUtilities.MarkRoot(Context, type, reason);
                    foreach (var constructor in type.Methods.Where(m => m.IsConstructor && !m.IsStatic && !m.HasParameters))
                        StepUtilities.MarkRoot(Context, constructor, reason);
                }
            }
        }
    }

    /// <summary>
    /// Keeps the System.Globalization calendars that the cultures of the selected groups use.
    /// </summary>
    public class PreserveCalendarsStep : BaseStep
    {
        static readonly (I18nAssemblies group, string[] calendars)[] Calendars =
        {
            (I18nAssemblies.CJK, new[] { "JapaneseCalendar", "TaiwanCalendar", "KoreanCalendar", "ChineseLunisolarCalendar", "JapaneseLunisolarCalendar", "KoreanLunisolarCalendar", "TaiwanLunisolarCalendar" }),
            (I18nAssemblies.MidEast, new[] { "HijriCalendar", "UmAlQuraCalendar", "PersianCalendar", "HebrewCalendar" }),
            (I18nAssemblies.Other, new[] { "ThaiBuddhistCalendar" }),
            (I18nAssemblies.West, new[] { "GregorianCalendar", "JulianCalendar" }),
        };

        readonly I18nAssemblies _assemblies;

        public PreserveCalendarsStep(I18nAssemblies assemblies)
        {
            _assemblies = assemblies;
        }

        protected override void Process()
        {
            var reason = new DependencyInfo(DependencyKind.Preserve, _assemblies);
            foreach (var (group, calendars) in Calendars)
            {
                if ((_assemblies & group) == 0)
                    continue;
                foreach (var name in calendars)
                {
                    var type = Context.GetType("System.Globalization." + name);
                    if (type == null)
                        continue;
                    StepUtilities.MarkRoot(Context, type, reason);
                    foreach (var constructor in type.Methods.Where(m => m.IsConstructor && !m.HasParameters))
                        StepUtilities.MarkRoot(Context, constructor, reason);
                }
            }
        }
    }
}
