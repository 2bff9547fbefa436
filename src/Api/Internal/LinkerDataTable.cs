/*
 * Holds the figures one link run reports for analytics: int counters, bool switches and two
 * strings, all recorded during the link. LinkerAnalyticsOutput carries the whole table as its
 * DataTable when analytics.json is written. Counters start at zero, so a figure that is never
 * recorded reads as 0 rather than as missing.
 */
namespace AlreTro.Api.Internal
{
    /// <summary>
    /// The counters and options AnalyticsService records; properties, so they are serialized.
    /// </summary>
    public class LinkerDataTable
    {
        /// <summary>
        /// Assembly counts per action taken (copy, delete, link), and the totals going into and
        /// coming out of the link.
        /// </summary>
        public int assembly_counts_copy { get; set; }
        public int assembly_counts_delete { get; set; }
        public int assembly_counts_link { get; set; }
        public int assembly_counts_total_in { get; set; }
        public int assembly_counts_total_out { get; set; }
        /// <summary>
        /// Attribute counts come in marked, swept and total families, but not every attribute has
        /// all three: preserve has no swept count, and preserve_body and required_interface have
        /// only a total.
        /// </summary>
        public int attribute_marked_count_always_link_assembly { get; set; }
        public int attribute_marked_count_dynamic_dependency { get; set; }
        public int attribute_marked_count_preserve { get; set; }
        public int attribute_marked_count_require_attribute_usages { get; set; }
        public int attribute_marked_count_require_derived { get; set; }
        public int attribute_marked_count_require_implementors { get; set; }
        public int attribute_marked_count_required_member { get; set; }
        public int attribute_swept_count_always_link_assembly { get; set; }
        public int attribute_swept_count_dynamic_dependency { get; set; }
        public int attribute_swept_count_require_derived { get; set; }
        public int attribute_swept_count_require_implementors { get; set; }
        public int attribute_swept_count_required_member { get; set; }
        public int attribute_total_count_always_link_assembly { get; set; }
        public int attribute_total_count_dynamic_dependency { get; set; }
        public int attribute_total_count_preserve { get; set; }
        public int attribute_total_count_preserve_body { get; set; }
        public int attribute_total_count_require_attribute_usages { get; set; }
        public int attribute_total_count_require_derived { get; set; }
        public int attribute_total_count_require_implementors { get; set; }
        public int attribute_total_count_required_interface { get; set; }
        public int attribute_total_count_required_member { get; set; }
        /// <summary>
        /// Engine module counts: deleted modules, and the totals in and out.
        /// </summary>
        public int engine_module_deleted { get; set; }
        public int engine_module_total_in { get; set; }
        public int engine_module_total_out { get; set; }
        /// <summary>
        /// link.xml counts: preserve-all assemblies are split by core, unity and user with a total,
        /// while embedded files are split only by unity and user.
        /// </summary>
        public int link_xml_assembly_preserve_all_core_count { get; set; }
        public int link_xml_assembly_preserve_all_total_count { get; set; }
        public int link_xml_assembly_preserve_all_unity_count { get; set; }
        public int link_xml_assembly_preserve_all_user_count { get; set; }
        public int link_xml_embedded_count { get; set; }
        public int link_xml_embedded_unity_count { get; set; }
        public int link_xml_embedded_user_count { get; set; }
        public int link_xml_file_count { get; set; }
        public int link_xml_total_count { get; set; }
        /// <summary>
        /// Run options as recorded; the rule set and root strategy are held as strings, not as the
        /// RuleSet and UnityRootResolutionStrategy enums.
        /// </summary>
        public bool option_enable_engine_module_stripping { get; set; }
        public bool option_enable_ildump { get; set; }
        public bool option_enable_report { get; set; }
        public bool option_enable_snapshot { get; set; }
        public string option_rule_set { get; set; }
        public string option_unity_root_strategy { get; set; }
        /// <summary>
        /// Reflection accesses split by the same core, unity and user origins, each with its total,
        /// once for recognized and once for unrecognized access.
        /// </summary>
        public int recognized_reflection_access_core_count { get; set; }
        public int recognized_reflection_access_total_count { get; set; }
        public int recognized_reflection_access_unity_count { get; set; }
        public int recognized_reflection_access_user_count { get; set; }
        public int unrecognized_reflection_access_core_count { get; set; }
        public int unrecognized_reflection_access_total_count { get; set; }
        public int unrecognized_reflection_access_unity_count { get; set; }
        public int unrecognized_reflection_access_user_count { get; set; }
        /// <summary>
        /// Unresolved stubbing counts by the kind of member or type that was missing, plus a total.
        /// </summary>
        public int unresolved_stubbing_missing_abstract_class_method_count { get; set; }
        public int unresolved_stubbing_missing_interface_method_count { get; set; }
        public int unresolved_stubbing_missing_method_count { get; set; }
        public int unresolved_stubbing_missing_type_count { get; set; }
        public int unresolved_stubbing_total_count { get; set; }
    }
}
