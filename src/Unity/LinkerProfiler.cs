/*
 * Opens disposable timing sections on the linker's profiler. A plain LinkContext is cast to the
 * Unity context first, and non-empty details are attached as one "details" entry.
 */
using System.Collections.Generic;
using Bee.Core;
using Mono.Linker;

namespace AlreTro;

internal static class LinkerProfiler
{
    public static SectionDisposable Section(LinkContext context, string label, string details = "")
    {
        // The cast throws InvalidCastException when the context is not a UnityLinkContext.
        return Section((UnityLinkContext)context, label, details);
    }

    public static SectionDisposable AnalyticsSection(UnityLinkContext context, string label)
    {
        return context.TinyProfiler.AnalyticsSection(label);
    }

    public static SectionDisposable Section(UnityLinkContext context, string label, string details = "")
    {
        // Null or empty details pass null, not an empty dictionary.
        return string.IsNullOrEmpty(details)
            ? context.TinyProfiler.Section(label, null)
            : context.TinyProfiler.Section(label, new Dictionary<string, string>() { { "details", details } });
    }
}
