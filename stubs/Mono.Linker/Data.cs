// Stand-in for the linker base library (Mono.Linker): only the members AlreTro calls.
using System;
using Mono.Cecil;

namespace Mono.Linker
{
    /// <summary>
    /// Lacks the library's CopyUsed action, so Link and every later member has a lower numeric
    /// value than in Mono.Linker.
    /// </summary>
    public enum AssemblyAction
    {
        Skip,
        Copy,
        Link,
        Delete,
        Save,
        AddBypassNGen,
        AddBypassNGenUsed,
    }

    public enum MethodAction
    {
        Nothing,
        ForceParse,
    }

    public enum TypePreserve
    {
        Nothing,
        All,
        Methods,
    }

    [Flags]
    public enum CodeOptimizations
    {
        BeforeFieldInit = 1,
        OverrideRemoval = 2,
        GenericsOverSharing = 4,
        IPConstantPropagation = 8,
        Sealer = 16,
    }

    [Flags]
    public enum I18nAssemblies
    {
        None = 0,
        CJK = 1,
        MidEast = 2,
        Other = 4,
        Rare = 8,
        West = 16,
        All = CJK | MidEast | Other | Rare | West,
    }

    public enum WarnVersion
    {
        ILLink0 = 0,
        ILLink5 = 5,
        Latest = 9999,
    }

    public enum MessageCategory
    {
        Error,
        Warning,
        WarningAsError,
        Info,
    }

    public enum DependencyKind
    {
        Unspecified = 0,
        DynamicDependency,
        RootAssembly,
        AssemblyAction,
        XmlDescriptor,
        NestedType,
        DeclaringType,
        MemberOfType,
        BaseType,
        InterfaceImplementation,
        Override,
        MethodBody,
        CustomAttribute,
        Accessor,
        InstantiatedType,
        GenericArgument,
        Preserve,
        AccessedViaReflection,
    }

    public readonly struct DependencyInfo
    {
        public static readonly DependencyInfo Unspecified = new DependencyInfo(DependencyKind.Unspecified, null);

        public DependencyInfo(DependencyKind kind, object source)
        {
            Kind = kind;
            Source = source;
        }

        public DependencyKind Kind { get; }
        public object Source { get; }

        public override string ToString() => Source == null ? Kind.ToString() : $"{Kind} ({Source})";
    }

    public class MessageContainer
    {
        public MessageContainer(MessageCategory category, string text, int? code = null, IMemberDefinition origin = null, int? ilOffset = null)
        {
            Category = category;
            Text = text;
            Code = code;
            Origin = origin;
            ILOffset = ilOffset;
        }

        public MessageCategory Category { get; }
        public string Text { get; }
        public int? Code { get; }
        public IMemberDefinition Origin { get; }
        public int? ILOffset { get; }

        public override string ToString()
        {
            if (Category == MessageCategory.Info)
                return Text;
            var origin = Origin == null ? "linker" : Origin.FullName + (ILOffset.HasValue ? $" (IL_{ILOffset.Value:x4})" : "");
            var kind = Category == MessageCategory.Warning ? "warning" : "error";
            return Code.HasValue ? $"{origin}: {kind} IL{Code.Value}: {Text}" : $"{origin}: {kind}: {Text}";
        }
    }

    public interface ILogger
    {
        void LogMessage(MessageContainer message);
    }

    public interface IDependencyRecorder
    {
        void RecordDependency(object source, object target, bool marked);
        void RecordDependency(object target, in DependencyInfo reason, bool marked);
    }
}
