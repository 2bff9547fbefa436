// Stand-in for the Unity.IL2CPP.Common library's profiles: only the members AlreTro calls.
using System;
using System.Collections.Generic;
using System.Linq;
using NiceIO;

namespace Unity.IL2CPP.Common.Profiles
{
    /// <summary>
    /// A named set of class libraries. Its search folder is the first of its candidate folders
    /// that exists under Profile.ProfilesRoot, plus that folder's Facades subfolder if present.
    /// </summary>
    public abstract class ProfileBase
    {
        readonly string[] _folderNames;

        protected ProfileBase(string name, params string[] folderNames)
        {
            Name = name;
            _folderNames = folderNames.Length == 0 ? new[] { name } : folderNames;
        }

        public string Name { get; }

        public IEnumerable<NPath> SearchDirectories
        {
            get
            {
                var folder = _folderNames.Select(f => Profile.ProfilesRoot.Combine(f)).FirstOrDefault(d => d.DirectoryExists());
                if (folder == null)
                    return Array.Empty<NPath>();
                var facades = folder.Combine("Facades");
                return facades.DirectoryExists() ? new[] { folder, facades } : new[] { folder };
            }
        }

        public override string ToString() => Name;
    }

    public class RuntimeProfile : ProfileBase
    {
        public RuntimeProfile(string name, params string[] folderNames) : base(name, folderNames)
        {
        }
    }

    public class UnityAotProfile : RuntimeProfile
    {
        public UnityAotProfile(string name, params string[] folderNames) : base(name, folderNames)
        {
        }
    }

    public class UnityTinyProfile : RuntimeProfile
    {
        public UnityTinyProfile() : base("unitytiny")
        {
        }
    }

    public static class Profile
    {
        public const string ProfilesRootVariable = "ALRETRO_PROFILES_DIR";
        const string UnityAot = "unityaot";

        static readonly Dictionary<string, RuntimeProfile> Profiles = new Dictionary<string, RuntimeProfile>();

        public static readonly UnityTinyProfile UnityTiny = new UnityTinyProfile();

        /// <summary>
        /// The folder named by ALRETRO_PROFILES_DIR, or else the Profiles folder under the il2cpp
        /// root.
        /// </summary>
        public static NPath ProfilesRoot => Environment.GetEnvironmentVariable(ProfilesRootVariable) is { Length: > 0 } root
            ? root.ToNPath().MakeAbsolute()
            : CommonPaths.Il2CppRoot.Combine("Profiles");

        /// <summary>
        /// One instance per name, so profiles compare by reference. "unityaot" with a platform gives
        /// that platform's AOT profile.
        /// </summary>
        public static RuntimeProfile GetRuntimeProfile(string name, RuntimePlatform platform)
        {
            var key = name.ToLowerInvariant();
            if (key == UnityTiny.Name)
                return UnityTiny;
            if (key == UnityAot && platform != null)
                return UnityAotFor(platform);
            return Get(key, () => key == UnityAot ? new UnityAotProfile(key) : new RuntimeProfile(key));
        }

        internal static UnityAotProfile UnityAotFor(RuntimePlatform platform)
        {
            var key = UnityAot + "-" + platform.Name.ToLowerInvariant();
            return (UnityAotProfile)Get(key, () => new UnityAotProfile(key, key, UnityAot));
        }

        static RuntimeProfile Get(string key, Func<RuntimeProfile> create)
        {
            lock (Profiles)
            {
                if (!Profiles.TryGetValue(key, out var profile))
                    Profiles[key] = profile = create();
                return profile;
            }
        }

        public static NPath FindAssemblyInSearchDirectories(ProfileBase profile, string fileName) =>
            profile.SearchDirectories.Select(d => d.Combine(fileName)).FirstOrDefault(f => f.FileExists());
    }
}
