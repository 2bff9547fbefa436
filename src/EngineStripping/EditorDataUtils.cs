/*
 * Reads linker data produced by the editor from a JSON file. It also adds small tests on each
 * scene type record, so callers can sort records by whether they carry a managed assembly, belong
 * to an engine module or name an editor type. Each test only checks one string field for null,
 * empty or a prefix.
 */
using System.Text.Json;
using System;
using System.IO;
using NiceIO;
using UnityEditorInternal;

namespace AlreTro.EngineStripping
{
    static class EditorDataUtils
    {
        /// <summary>
        /// Throws FileNotFoundException before reading when the path is absent. JSON names match
        /// members regardless of case, and fields are filled as well as properties.
        /// </summary>
        public static EditorToLinkerData Load(NPath path)
        {
            if (!path.Exists())
                throw new FileNotFoundException($"Missing file : {path}");
            var text = path.ReadAllText();

            var opt = new JsonSerializerOptions {PropertyNameCaseInsensitive = true, IncludeFields = true};
            return JsonSerializer.Deserialize<EditorToLinkerData>(text, opt);
        }

        public static string AssemblyNameOnly(this EditorToLinkerData.TypeInSceneData data)
        {
            // Drops the directory and extension, e.g. "UnityEngine.CoreModule.dll" gives
            // "UnityEngine.CoreModule".
            return Path.GetFileNameWithoutExtension(data.managedAssemblyName);
        }

        public static bool IsNativeOnly(this EditorToLinkerData.TypeInSceneData data)
        {
            return string.IsNullOrEmpty(data.managedAssemblyName);
        }

        public static bool IsEditorType(this EditorToLinkerData.TypeInSceneData data)
        {
            return !string.IsNullOrEmpty(data.fullManagedTypeName) && data.fullManagedTypeName.StartsWith("UnityEditor.");
        }

        public static bool IsNonEngineModule(this EditorToLinkerData.TypeInSceneData data)
        {
            // IsNonEngineModule and IsTypeInEngineModule are exact opposites on moduleName, so
            // every record passes exactly one of them.
            return string.IsNullOrEmpty(data.moduleName);
        }

        public static bool IsTypeInEngineModule(this EditorToLinkerData.TypeInSceneData data)
        {
            return !string.IsNullOrEmpty(data.moduleName);
        }

        public static bool HasManagedTypeInformation(this EditorToLinkerData.TypeInSceneData data)
        {
            return !string.IsNullOrEmpty(data.managedAssemblyName);
        }
    }
}
