// Stand-in for the Unity.Options library: only the members AlreTro calls.
using System.Text;

namespace Unity.Options
{
    /// <summary>
    /// A field name becomes its flag: split before each capital, lower-cased, joined with '-'
    /// ("IncludeLinkXml" gives "--include-link-xml"); a one-letter name takes a single dash ("-g").
    /// </summary>
    public static class OptionsFormatter
    {
        public static string NameFor<T>(string fieldName) => FlagFor(fieldName);

        public static string FormatWithValue<T>(string fieldName, string value) => NameFor<T>(fieldName) + "=" + value;

        internal static string FlagFor(string name)
        {
            var flag = new StringBuilder(name.Length == 1 ? "-" : "--");
            for (int i = 0; i < name.Length; i++)
            {
                if (i > 0 && char.IsUpper(name[i]))
                    flag.Append('-');
                flag.Append(char.ToLowerInvariant(name[i]));
            }
            return flag.ToString();
        }
    }
}
