/*
 * Adds class-library marking rules that keep types reached only indirectly. For the System
 * assembly's System.Net.WebRequest with a static constructor, it marks the listed request-creator
 * types and all their methods. For CryptoConfig.CreateFromName, it marks a fixed list of crypto
 * types and their default constructors, looked up in mscorlib and then System.Core. For the
 * UnityTls is-supported method, it marks the TLS provider fully, plus the nested interface
 * struct's fields and default constructor. For System.Xml's BinaryCompatibility static
 * constructor, it marks mscorlib's TargetsAtLeast_Desktop_V4_5_2 property and getter. Missing
 * assemblies or types are skipped silently except on the TLS path, which throws.
 */
using System;
using System.Linq;
using System.Security;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Mono.Linker;
using Mono.Linker.Steps;
using System.Reflection;
using System.Security.Cryptography;
using Mono.Cecil.Rocks;
using Unity.Cecil.Awesome;
using AlreTro.Steps;

namespace AlreTro.Steps.Marking
{
    public class ClassLibraryMarking : BaseMarkStepExtension
    {
        /// <summary>
        /// Assembly-qualified names in "Type, Assembly" form, resolved through Context.GetType. Any
        /// name that fails to resolve yields null and is filtered out before marking.
        /// </summary>
        private static readonly string[] WebRequestDependencies =
        {
            "System.Net.HttpRequestCreator, System",
            "System.Net.FileWebRequestCreator, System",
            "System.Net.FtpRequestCreator, System"
        };

        /// <summary>
        /// Used both to look up crypto types by simple name and to reject typeof arguments from any
        /// other namespace.
        /// </summary>
        private const string s_CryptoNamespace = "System.Security.Cryptography";

        public ClassLibraryMarking(IMarkStepCallbacks callbacks) : base(callbacks)
        {
        }

        public override void DoAdditionalTypeProcessing(TypeDefinition type)
        {
            DoAdditionalTypeProcessingForWebRequest(type);
        }

        /// <summary>
        /// Each helper filters on its own target method and returns early for anything else, so
        /// most methods pass through all three without effect.
        /// </summary>
        public override void DoAdditionalMethodProcessing(MethodDefinition method)
        {
            DoAdditionalMethodProcessingForCrypto(method);
            DoAdditionalMethodProcessingForUnityTls(method);
            DoAdditionalMethodProcessingForBinaryCompatibility(method);
        }

        private void DoAdditionalMethodProcessingForBinaryCompatibility(MethodDefinition method)
        {
            // Don't strip the static methods in BinaryCompatibility class
            // This code is called externally "* In System.XML.dll".
            // System.XML.dll has reference to this function
            // http://referencesource.microsoft.com/#System.Runtime.Serialization/System/Xml/Serialization/GeneratedAssembly/XmlSerializationILGen.cs,232
            if (!string.Equals(method.DeclaringType.Namespace, "System.Xml") ||
                !string.Equals(method.DeclaringType.Name, "BinaryCompatibility") ||
                !string.Equals(method.Name, ".cctor"))
                return;

            // SingleOrDefault yields null when no mscorlib is loaded, which ends this step
            // silently; it would throw if two loaded assemblies shared that name.
            var mscorlib = Context.GetAssemblies().SingleOrDefault(a => a.Name.Name == "mscorlib");
            if (mscorlib == null)
                return;

            var binaryCompatibilityType = mscorlib.MainModule.GetType("System.Runtime.Versioning.BinaryCompatibility");
            if (binaryCompatibilityType == null)
                return;

            var property = binaryCompatibilityType.Properties.SingleOrDefault(p => p.Name == "TargetsAtLeast_Desktop_V4_5_2");
            if (property == null)
                return;

            MarkProperty(property, UnityDependencyInfo.Todo);
            // The getter is marked as well, as MarkTypeAndMembers does for accessors, with the
            // getter itself as the source location member.
            MarkMethod(property.GetMethod, UnityDependencyInfo.Todo, property.GetMethod);
        }

        void DoAdditionalMethodProcessingForUnityTls(MethodDefinition method)
        {
            var type = method.DeclaringType;
            // Only methods recognized by UnityTlsHelpers.IsUnityTlsIsSupportedMethod go further.
            // The declaring type is read first because both lookups below hang off it: the
            // provider is searched in its module, and the struct is searched among its nested
            // types.
            if (!UnityTlsHelpers.IsUnityTlsIsSupportedMethod(method))
                return;

            const string unityTlsProviderClass = "Mono.Unity.UnityTlsProvider";
            var unityTlsProvider = type.Module.GetType(unityTlsProviderClass);
            // Unlike the other rules, a missing provider is treated as an error and throws rather
            // than being skipped.
            if (unityTlsProvider == null)
                throw new InvalidOperationException($"Unable to locate `{unityTlsProviderClass}` in assembly `{type.Module.Assembly.Name.Name}`");
            MarkTypeAndAllMembers(unityTlsProvider, UnityDependencyInfo.Todo, unityTlsProvider);

            const string interfaceStructType = "unitytls_interface_struct";
            var interfaceStruct = type.NestedTypes.FirstOrDefault(t => t.Name == interfaceStructType);
            if (interfaceStruct == null)
                throw new InvalidOperationException($"Unable to locate `{interfaceStructType}` as nested type on `{type}`");
            // The interface struct gets only its fields plus its parameterless constructor; its
            // methods, properties and events are left to normal marking.
            MarkTypeAndMembers(interfaceStruct, UnityDependencyInfo.Todo, interfaceStruct, fields: true);
            MarkDefaultConstructor(interfaceStruct, UnityDependencyInfo.Todo, interfaceStruct);
        }

        void DoAdditionalMethodProcessingForCrypto(MethodDefinition method)
        {
            if (method.DeclaringType.Namespace != s_CryptoNamespace || method.DeclaringType.Name != "CryptoConfig" || method.Name != "CreateFromName")
                return;

            // Entries given by typeof first pass the namespace check and then contribute only
            // their Name; string entries are looked up directly. Either way, only a simple name
            // inside System.Security.Cryptography is searched.
            MarkCryptoType(typeof(DSACryptoServiceProvider));
            MarkCryptoType(typeof(DSASignatureDeformatter));
            MarkCryptoType(typeof(DSASignatureFormatter));
            MarkCryptoType("DSASignatureDescription");
            MarkCryptoType("DESCryptoServiceProvider");
            MarkCryptoType(typeof(HMACMD5));
            MarkCryptoType("HMACRIPEMD160");
            MarkCryptoType(typeof(HMACSHA1));
            MarkCryptoType(typeof(HMACSHA256));
            MarkCryptoType(typeof(HMACSHA384));
            MarkCryptoType(typeof(HMACSHA512));
            MarkCryptoType("MACTripleDES");
            MarkCryptoType("MD5CryptoServiceProvider");
            MarkCryptoType("RC2CryptoServiceProvider");
            MarkCryptoType("RijndaelManaged");
            MarkCryptoType("RIPEMD160Managed");
            MarkCryptoType("RNGCryptoServiceProvider");
            MarkCryptoType(typeof(RSACryptoServiceProvider));
            MarkCryptoType(typeof(RSAPKCS1SignatureDeformatter));
            MarkCryptoType(typeof(RSAPKCS1SignatureFormatter));
            MarkCryptoType("RSAPKCS1SHA1SignatureDescription");
            MarkCryptoType("SHA1CryptoServiceProvider");
            MarkCryptoType("SHA1Managed");
            MarkCryptoType("SHA256Managed");
            MarkCryptoType("SHA1Managed");
            MarkCryptoType("SHA256Managed");
            MarkCryptoType("SHA384Managed");
            MarkCryptoType("SHA512Managed");
            MarkCryptoType("TripleDESCryptoServiceProvider");
            MarkCryptoType("AesManaged");
            MarkCryptoType("AesCryptoServiceProvider");
        }

        void DoAdditionalTypeProcessingForWebRequest(TypeDefinition type)
        {
            // This is based on the behavior in ILCompiler's ManagedCodeDetection, for System.Net.WebRequest.
            // We need this because WebRequest has an internal static constructor that creates an instance based on
            // config, so this class needs to be kept alive if WebRequest's static ctor is kept
            if (!type.FullNameEquals("System.Net", "WebRequest"))
                return;

            // The type match alone is not enough: the same full name in any assembly other than
            // System is ignored.
            if (type.Module.Assembly.Name.Name != "System")
                return;

            // With no static constructor on WebRequest, nothing is marked.
            var staticConstructor = type.Methods.SingleOrDefault(m => m.IsConstructor && m.IsStatic);
            if (staticConstructor == null)
                return;

            // Each resolved creator type is marked together with all of its methods, using the
            // type itself as the source member.
            foreach (var typeDefinition in WebRequestDependencies.Select(t => Context.GetType(t)).Where(typeDefinition => typeDefinition != null))
            {
                MarkType(typeDefinition, UnityDependencyInfo.Todo, typeDefinition);
                MarkMethods(typeDefinition, UnityDependencyInfo.Todo, typeDefinition);
            }
        }

        /// <summary>
        /// Lookup order example: "RijndaelManaged" is tried in mscorlib first; if it is not found
        /// there, System.Core is tried; if neither has it, nothing is marked.
        /// </summary>
        private void MarkCryptoType(string typeName)
        {
            // This could be in mscorlib or System.Core
            var cryptoType = FindCryptoTypeInAssembly(typeName, "mscorlib");
            if (cryptoType == null)
            {
                cryptoType = FindCryptoTypeInAssembly(typeName, "System.Core");
            }

            if (cryptoType == null)
            {
                // The managed C# implemtations of these DSA classes are not existing anymore in net5
                return;
            }

            MarkType(cryptoType, UnityDependencyInfo.Todo, cryptoType);
            // The parameterless constructor is marked along with the type; for "AesManaged", both
            // the type and its default constructor are marked, with the type as the source.
            MarkDefaultConstructor(cryptoType, UnityDependencyInfo.Todo, cryptoType);
        }

        private TypeDefinition FindCryptoTypeInAssembly(string typeName, string assemblyName)
        {
            // Returns null when the named assembly is not loaded, so the caller falls through to
            // its next candidate.
            var coreAssembly = Context.GetAssemblies().SingleOrDefault(a => a.Name.Name == assemblyName);
            if (coreAssembly == null)
                return null;

            // Searches only the main module for a top-level type with this namespace and name,
            // returning null when it is absent.
            return coreAssembly.MainModule.GetType(s_CryptoNamespace, typeName);
        }

        private void MarkCryptoType(Type type)
        {
            // Throws a plain Exception for a typeof argument outside the crypto namespace, since
            // only the simple name is forwarded and it would otherwise be searched in the wrong
            // namespace.
            if (type.Namespace != s_CryptoNamespace)
                throw new Exception("Unexpected security type: " + type);
            MarkCryptoType(type.Name);
        }
    }
}
