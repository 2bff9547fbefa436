// Stand-in for the engine editor's data types exchanged with the linker (UnityEditorInternal):
// only the members AlreTro reads and writes. They travel as JSON with public fields.
using System.Collections.Generic;

namespace UnityEditorInternal
{
    public class EditorToLinkerData
    {
        public class TypeInSceneData
        {
            public string managedAssemblyName;
            public string fullManagedTypeName;
            public string moduleName;
            public string nativeClass;
            public string[] usedInScenes;

            public override string ToString() => string.IsNullOrEmpty(fullManagedTypeName) ? nativeClass : fullManagedTypeName;
        }

        public class NativeTypeData
        {
            public string name;
            public string module;
            public string baseName;
            public string baseModule;
        }

        public string[] forceExcludeModules;
        public string[] forceIncludeModules;
        public NativeTypeData[] allNativeTypes;
        public TypeInSceneData[] typesInScenes;
    }

    public class LinkerToEditorData
    {
        public class ReportData
        {
            /// <summary>
            /// Written as numbers. The report's own names are aliases of the four reasons the
            /// editor knows: a native type or another module requires the module, a custom reason
            /// forces it in, and a managed type is referenced in the output.
            /// </summary>
            public enum DependencyType
            {
                RequiredByNative = 0,
                ForceIncluded = 1,
                ReferencedInOutput = 2,
                ForceExcluded = 3,
                NativeType = RequiredByNative,
                Module = RequiredByNative,
                Custom = ForceIncluded,
                ManagedType = ReferencedInOutput
            }

            public class Dependency
            {
                public string name;
                public string[] scenes;
                public DependencyType dependencyType;
                public string icon;
            }

            public class Module
            {
                public string name;
                public List<Dependency> dependencies;
            }

            public List<Module> modules;
        }

        public ReportData report;
    }
}
