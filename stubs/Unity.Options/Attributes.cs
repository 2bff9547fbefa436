// Stand-in for the option attributes of the Unity.Options library: only the members AlreTro calls.
using System;

namespace Unity.Api.Attributes
{
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class HelpDetailsAttribute : Attribute
    {
        public HelpDetailsAttribute(string summary, string customValueDescription = null)
        {
            Summary = summary;
            CustomValueDescription = customValueDescription;
        }

        public string Summary { get; }
        public string CustomValueDescription { get; }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class HideFromHelpAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)]
    public sealed class OptionAliasAttribute : Attribute
    {
        public OptionAliasAttribute(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }
}
