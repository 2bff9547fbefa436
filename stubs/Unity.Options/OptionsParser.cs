// Stand-in for the Unity.Options library: only the members AlreTro calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Threading;
using Unity.Api.Attributes;

namespace Unity.Options
{
    /// <summary>
    /// Options are the public instance fields of the objects handed in. A bool is set by its bare
    /// flag (or "--flag=false"); other fields take "--flag=value" or "--flag value". List and array
    /// values are split on ',' and a repeated flag adds to them; a repeated [Flags] enum adds bits.
    /// </summary>
    public static class OptionsParser
    {
        static readonly AsyncLocal<object[]> PreparedInstances = new AsyncLocal<object[]>();

        public static bool HelpRequested(string[] args) => args.Any(a => a == "--help" || a == "-h" || a == "-?");

        /// <summary>
        /// Fills the instances in place and returns the arguments no option matched.
        /// splitCollectionValue may split a list value itself; null from it means split on ','.
        /// </summary>
        public static IEnumerable<string> PrepareInstances<TAlias>(string[] args, object[] instances, Func<TAlias, string> aliasName,
            Func<FieldInfo, string, string[]> splitCollectionValue = null) where TAlias : Attribute
        {
            var options = new Dictionary<string, (object Instance, FieldInfo Field)>(StringComparer.OrdinalIgnoreCase);
            foreach (var instance in instances)
            {
                foreach (var field in OptionFields(instance.GetType()))
                {
                    options[Key(field.Name)] = (instance, field);
                    foreach (var alias in field.GetCustomAttributes<TAlias>())
                        options[Key(aliasName(alias))] = (instance, field);
                }
            }

            var unknown = new List<string>();
            for (int i = 0; i < args.Length; i++)
            {
                var arg = args[i];
                var equals = arg.IndexOf('=');
                if (!arg.StartsWith("-") || !options.TryGetValue((equals < 0 ? arg : arg.Substring(0, equals)).TrimStart('-'), out var option))
                {
                    unknown.Add(arg);
                    continue;
                }

                var value = equals < 0 ? null : arg.Substring(equals + 1);
                if (value == null && option.Field.FieldType != typeof(bool))
                {
                    if (i + 1 >= args.Length || args[i + 1].StartsWith("-"))
                    {
                        unknown.Add(arg);
                        continue;
                    }
                    value = args[++i];
                }
                Assign(option.Instance, option.Field, value, splitCollectionValue);
            }

            PreparedInstances.Value = instances;
            return unknown;
        }

        /// <summary>
        /// Rebuilds the arguments from every option whose value differs from a fresh instance. With
        /// no instance, the last one PrepareInstances filled that fits the type is used.
        /// </summary>
        public static string[] RecreateArgumentsFromCurrentState(Type type, object instance)
        {
            instance ??= PreparedInstances.Value?.FirstOrDefault(i => type.IsInstanceOfType(i) || i.GetType().IsAssignableFrom(type));
            if (instance == null)
                return Array.Empty<string>();

            var defaults = Activator.CreateInstance(instance.GetType());
            var arguments = new List<string>();
            foreach (var field in OptionFields(instance.GetType()))
            {
                var value = field.GetValue(instance);
                if (value == null || Equals(value, field.GetValue(defaults)))
                    continue;

                var flag = OptionsFormatter.FlagFor(field.Name);
                if (value is bool set)
                    arguments.Add(set ? flag : flag + "=false");
                else if (ElementType(field.FieldType) != null)
                    arguments.AddRange(((IEnumerable)value).Cast<object>().Select(item => flag + "=" + Format(item)));
                else
                    arguments.Add(flag + "=" + Format(value));
            }
            return arguments.ToArray();
        }

        public static void DisplayHelp<THelp, THide>(object[] instances, Func<THelp, string> summary, Func<THelp, string> valueDescription)
            where THelp : Attribute where THide : Attribute
        {
            WriteHelp(instances.Select(i => i.GetType()).Distinct(), field => field.IsDefined(typeof(THide)),
                field => field.GetCustomAttribute<THelp>() is THelp help ? (summary(help), valueDescription(help)) : (null, null));
        }

        /// <summary>
        /// Prints the options of every type in the assembly that declares a field with HelpDetails.
        /// </summary>
        public static void DisplayHelp(Assembly assembly, bool includeHidden)
        {
            var types = assembly.GetTypes().Where(t => t.GetFields(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly)
                .Any(f => f.IsDefined(typeof(HelpDetailsAttribute))));
            WriteHelp(types, field => !includeHidden && field.IsDefined(typeof(HideFromHelpAttribute)),
                field => field.GetCustomAttribute<HelpDetailsAttribute>() is HelpDetailsAttribute help ? (help.Summary, help.CustomValueDescription) : (null, null));
        }

        static void WriteHelp(IEnumerable<Type> types, Func<FieldInfo, bool> hidden, Func<FieldInfo, (string Summary, string Value)> details)
        {
            Console.WriteLine("Options:");
            foreach (var field in types.SelectMany(OptionFields).Where(f => !hidden(f)))
            {
                var (summary, value) = details(field);
                var flag = OptionsFormatter.FlagFor(field.Name);
                if (field.FieldType != typeof(bool))
                    flag += "=" + (value ?? DefaultValueDescription(field.FieldType));
                foreach (var alias in field.GetCustomAttributes<OptionAliasAttribute>())
                    flag += ", " + OptionsFormatter.FlagFor(alias.Name);
                Console.WriteLine("  {0}", flag);
                if (!string.IsNullOrEmpty(summary))
                    Console.WriteLine("      {0}", summary);
            }
        }

        static string DefaultValueDescription(Type type)
        {
            var element = ElementType(type);
            if (element != null)
                return DefaultValueDescription(element) + "[,...]";
            if (!type.IsEnum)
                return "<value>";
            return "<" + string.Join("|", Enum.GetNames(type)) + ">" + (type.IsDefined(typeof(FlagsAttribute)) ? "[,...]" : "");
        }

        static IEnumerable<FieldInfo> OptionFields(Type type) =>
            type.GetFields(BindingFlags.Public | BindingFlags.Instance).Where(f => !f.IsInitOnly);

        static string Key(string name) => OptionsFormatter.FlagFor(name).TrimStart('-');

        static Type ElementType(Type type)
        {
            if (type == typeof(string) || FromString(type) != null)
                return null;
            if (type.IsArray)
                return type.GetElementType();
            return type.GetInterfaces().Append(type)
                .FirstOrDefault(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IEnumerable<>))?.GetGenericArguments()[0];
        }

        static void Assign(object instance, FieldInfo field, string value, Func<FieldInfo, string, string[]> splitCollectionValue)
        {
            var type = field.FieldType;
            var element = ElementType(type);
            if (element == null)
            {
                var parsed = Convert(type, value);
                if (type.IsEnum && type.IsDefined(typeof(FlagsAttribute)))
                    parsed = Enum.ToObject(type, System.Convert.ToInt64(field.GetValue(instance)) | System.Convert.ToInt64(parsed));
                field.SetValue(instance, parsed);
                return;
            }

            var pieces = splitCollectionValue?.Invoke(field, value) ?? value.Split(',');
            var existing = (IEnumerable)field.GetValue(instance);
            var items = (existing?.Cast<object>() ?? Enumerable.Empty<object>()).Concat(pieces.Select(p => Convert(element, p))).ToList();
            if (type.IsArray)
            {
                var array = Array.CreateInstance(element, items.Count);
                for (int i = 0; i < items.Count; i++)
                    array.SetValue(items[i], i);
                field.SetValue(instance, array);
                return;
            }

            var collectionType = type.IsInterface ? typeof(List<>).MakeGenericType(element) : type;
            var collection = Activator.CreateInstance(collectionType);
            var add = collectionType.GetMethod("Add", new[] { element });
            foreach (var item in items)
                add.Invoke(collection, new[] { item });
            field.SetValue(instance, collection);
        }

        static object Convert(Type type, string value)
        {
            if (type == typeof(bool))
                return value == null || bool.Parse(value);
            if (type == typeof(string))
                return value;
            if (type.IsEnum)
                return Enum.Parse(type, value, true);
            if (FromString(type) is MethodInfo fromString)
                return fromString.Invoke(null, new object[] { value });
            return System.Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Path types such as NPath are filled through their implicit conversion from string.
        /// </summary>
        static MethodInfo FromString(Type type) => type.GetMethod("op_Implicit", BindingFlags.Public | BindingFlags.Static, new[] { typeof(string) });

        static string Format(object value) => value is Enum ? value.ToString().Replace(", ", ",") : value.ToString();
    }
}
