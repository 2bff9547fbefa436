// Stand-in for the Unity.Cecil.Awesome library: only the members AlreTro calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Mono.Cecil;

namespace Unity.Cecil.Awesome
{
    /// <summary>
    /// Maps Windows Runtime types to the .NET types they are projected to and back. Each method
    /// returns its argument when the type has no projection or the other side cannot be found.
    /// </summary>
    public class WindowsRuntimeProjections
    {
        // Windows Runtime namespace and name, .NET namespace and name, .NET assembly.
        static readonly string[][] Pairs =
        {
            new[] { "Windows.Foundation.Metadata", "AttributeUsageAttribute", "System", "AttributeUsageAttribute", "System.Runtime" },
            new[] { "Windows.Foundation.Metadata", "AttributeTargets", "System", "AttributeTargets", "System.Runtime" },
            new[] { "Windows.UI", "Color", "Windows.UI", "Color", "System.Runtime.WindowsRuntime" },
            new[] { "Windows.Foundation", "DateTime", "System", "DateTimeOffset", "System.Runtime" },
            new[] { "Windows.Foundation", "EventHandler`1", "System", "EventHandler`1", "System.Runtime" },
            new[] { "Windows.Foundation", "EventRegistrationToken", "System.Runtime.InteropServices.WindowsRuntime", "EventRegistrationToken", "System.Runtime.InteropServices.WindowsRuntime" },
            new[] { "Windows.Foundation", "HResult", "System", "Exception", "System.Runtime" },
            new[] { "Windows.Foundation", "IReference`1", "System", "Nullable`1", "System.Runtime" },
            new[] { "Windows.Foundation", "Point", "Windows.Foundation", "Point", "System.Runtime.WindowsRuntime" },
            new[] { "Windows.Foundation", "Rect", "Windows.Foundation", "Rect", "System.Runtime.WindowsRuntime" },
            new[] { "Windows.Foundation", "Size", "Windows.Foundation", "Size", "System.Runtime.WindowsRuntime" },
            new[] { "Windows.Foundation", "TimeSpan", "System", "TimeSpan", "System.Runtime" },
            new[] { "Windows.Foundation", "Uri", "System", "Uri", "System.Runtime" },
            new[] { "Windows.Foundation", "IClosable", "System", "IDisposable", "System.Runtime" },
            new[] { "Windows.Foundation.Collections", "IIterable`1", "System.Collections.Generic", "IEnumerable`1", "System.Runtime" },
            new[] { "Windows.Foundation.Collections", "IVector`1", "System.Collections.Generic", "IList`1", "System.Runtime" },
            new[] { "Windows.Foundation.Collections", "IVectorView`1", "System.Collections.Generic", "IReadOnlyList`1", "System.Runtime" },
            new[] { "Windows.Foundation.Collections", "IMap`2", "System.Collections.Generic", "IDictionary`2", "System.Runtime" },
            new[] { "Windows.Foundation.Collections", "IMapView`2", "System.Collections.Generic", "IReadOnlyDictionary`2", "System.Runtime" },
            new[] { "Windows.Foundation.Collections", "IKeyValuePair`2", "System.Collections.Generic", "KeyValuePair`2", "System.Runtime" },
            new[] { "Windows.UI.Xaml.Input", "ICommand", "System.Windows.Input", "ICommand", "System.ObjectModel" },
            new[] { "Windows.UI.Xaml.Interop", "IBindableIterable", "System.Collections", "IEnumerable", "System.Runtime" },
            new[] { "Windows.UI.Xaml.Interop", "IBindableVector", "System.Collections", "IList", "System.Runtime" },
            new[] { "Windows.UI.Xaml.Interop", "INotifyCollectionChanged", "System.Collections.Specialized", "INotifyCollectionChanged", "System.ObjectModel" },
            new[] { "Windows.UI.Xaml.Interop", "NotifyCollectionChangedEventHandler", "System.Collections.Specialized", "NotifyCollectionChangedEventHandler", "System.ObjectModel" },
            new[] { "Windows.UI.Xaml.Interop", "NotifyCollectionChangedEventArgs", "System.Collections.Specialized", "NotifyCollectionChangedEventArgs", "System.ObjectModel" },
            new[] { "Windows.UI.Xaml.Interop", "NotifyCollectionChangedAction", "System.Collections.Specialized", "NotifyCollectionChangedAction", "System.ObjectModel" },
            new[] { "Windows.UI.Xaml.Interop", "TypeName", "System", "Type", "System.Runtime" },
            new[] { "Windows.UI.Xaml.Data", "INotifyPropertyChanged", "System.ComponentModel", "INotifyPropertyChanged", "System.ObjectModel" },
            new[] { "Windows.UI.Xaml.Data", "PropertyChangedEventHandler", "System.ComponentModel", "PropertyChangedEventHandler", "System.ObjectModel" },
            new[] { "Windows.UI.Xaml.Data", "PropertyChangedEventArgs", "System.ComponentModel", "PropertyChangedEventArgs", "System.ObjectModel" },
            new[] { "Windows.UI.Xaml", "CornerRadius", "Windows.UI.Xaml", "CornerRadius", "System.Runtime.WindowsRuntime.UI.Xaml" },
            new[] { "Windows.UI.Xaml", "Duration", "Windows.UI.Xaml", "Duration", "System.Runtime.WindowsRuntime.UI.Xaml" },
            new[] { "Windows.UI.Xaml", "DurationType", "Windows.UI.Xaml", "DurationType", "System.Runtime.WindowsRuntime.UI.Xaml" },
            new[] { "Windows.UI.Xaml", "GridLength", "Windows.UI.Xaml", "GridLength", "System.Runtime.WindowsRuntime.UI.Xaml" },
            new[] { "Windows.UI.Xaml", "GridUnitType", "Windows.UI.Xaml", "GridUnitType", "System.Runtime.WindowsRuntime.UI.Xaml" },
            new[] { "Windows.UI.Xaml", "Thickness", "Windows.UI.Xaml", "Thickness", "System.Runtime.WindowsRuntime.UI.Xaml" },
            new[] { "Windows.UI.Xaml.Controls.Primitives", "GeneratorPosition", "Windows.UI.Xaml.Controls.Primitives", "GeneratorPosition", "System.Runtime.WindowsRuntime.UI.Xaml" },
            new[] { "Windows.UI.Xaml.Media", "Matrix", "Windows.UI.Xaml.Media", "Matrix", "System.Runtime.WindowsRuntime.UI.Xaml" },
            new[] { "Windows.UI.Xaml.Media.Animation", "KeyTime", "Windows.UI.Xaml.Media.Animation", "KeyTime", "System.Runtime.WindowsRuntime.UI.Xaml" },
            new[] { "Windows.UI.Xaml.Media.Animation", "RepeatBehavior", "Windows.UI.Xaml.Media.Animation", "RepeatBehavior", "System.Runtime.WindowsRuntime.UI.Xaml" },
            new[] { "Windows.UI.Xaml.Media.Animation", "RepeatBehaviorType", "Windows.UI.Xaml.Media.Animation", "RepeatBehaviorType", "System.Runtime.WindowsRuntime.UI.Xaml" },
            new[] { "Windows.UI.Xaml.Media.Media3D", "Matrix3D", "Windows.UI.Xaml.Media.Media3D", "Matrix3D", "System.Runtime.WindowsRuntime.UI.Xaml" },
            new[] { "Windows.Foundation.Numerics", "Matrix3x2", "System.Numerics", "Matrix3x2", "System.Numerics.Vectors" },
            new[] { "Windows.Foundation.Numerics", "Matrix4x4", "System.Numerics", "Matrix4x4", "System.Numerics.Vectors" },
            new[] { "Windows.Foundation.Numerics", "Plane", "System.Numerics", "Plane", "System.Numerics.Vectors" },
            new[] { "Windows.Foundation.Numerics", "Quaternion", "System.Numerics", "Quaternion", "System.Numerics.Vectors" },
            new[] { "Windows.Foundation.Numerics", "Vector2", "System.Numerics", "Vector2", "System.Numerics.Vectors" },
            new[] { "Windows.Foundation.Numerics", "Vector3", "System.Numerics", "Vector3", "System.Numerics.Vectors" },
            new[] { "Windows.Foundation.Numerics", "Vector4", "System.Numerics", "Vector4", "System.Numerics.Vectors" },
        };

        static readonly Dictionary<(string, string), string[]> WindowsRuntimeToClr = Pairs.ToDictionary(p => (p[0], p[1]));
        static readonly Dictionary<(string, string), string[]> ClrToWindowsRuntime = Pairs.ToDictionary(p => (p[2], p[3]));

        readonly IAssemblyResolver _resolver;
        readonly Dictionary<TypeDefinition, TypeDefinition> _projected = new Dictionary<TypeDefinition, TypeDefinition>();

        public WindowsRuntimeProjections(IAssemblyResolver resolver)
        {
            _resolver = resolver;
        }

        public TypeDefinition ProjectToClr(TypeDefinition type)
        {
            if (type.Module.MetadataKind == MetadataKind.Ecma335 || !WindowsRuntimeToClr.TryGetValue((type.Namespace, type.Name), out var pair))
                return type;
            if (!_projected.TryGetValue(type, out var clrType))
            {
                var reference = new TypeReference(pair[2], pair[3], type.Module, new AssemblyNameReference(pair[4], new Version(4, 0, 0, 0)));
                try
                {
                    clrType = reference.Resolve();
                }
                catch (AssemblyResolutionException)
                {
                }
                _projected[type] = clrType ??= type;
            }
            return clrType;
        }

        public TypeDefinition ProjectToWindowsRuntime(TypeDefinition type)
        {
            if (type.Module.MetadataKind != MetadataKind.Ecma335 || !ClrToWindowsRuntime.TryGetValue((type.Namespace, type.Name), out var pair))
                return type;
            if (!_projected.TryGetValue(type, out var winrtType))
            {
                winrtType = FindWindowsRuntimeType(pair[0], pair[1]);
                // Only the definition the Windows Runtime type projects to counts, not an
                // unrelated type of the same name.
                if (winrtType == null || ProjectToClr(winrtType) != type)
                    winrtType = type;
                _projected[type] = winrtType;
            }
            return winrtType;
        }

        /// <summary>
        /// Windows metadata files are named after the namespace they hold or one of its parents;
        /// other .winmd files in the search directories are tried after those.
        /// </summary>
        TypeDefinition FindWindowsRuntimeType(string ns, string name)
        {
            var candidates = new List<string>();
            for (var prefix = ns; prefix.Length > 0; prefix = prefix.Contains('.') ? prefix.Substring(0, prefix.LastIndexOf('.')) : "")
                candidates.Add(prefix);
            candidates.AddRange(_resolver.GetSearchDirectories()
                .Where(Directory.Exists)
                .SelectMany(dir => Directory.GetFiles(dir, "*.winmd"))
                .Select(Path.GetFileNameWithoutExtension)
                .OrderBy(file => file, StringComparer.Ordinal));

            foreach (var candidate in candidates.Distinct())
            {
                AssemblyDefinition assembly;
                try
                {
                    assembly = _resolver.Resolve(new AssemblyNameReference(candidate, new Version(255, 255, 255, 255)) { IsWindowsRuntime = true });
                }
                catch (AssemblyResolutionException)
                {
                    continue;
                }
                var type = assembly?.Modules.Select(module => module.GetType(ns, name)).FirstOrDefault(t => t != null);
                if (type != null)
                    return type;
            }
            return null;
        }
    }
}
