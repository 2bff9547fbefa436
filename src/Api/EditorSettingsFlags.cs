/*
 * Editor build settings; values 1, 2 and 4 are separate bits, so they combine.
 */
using System;

namespace AlreTro.Api
{
    [Flags]
    public enum EditorSettingsFlags
    {
        AssistedCodeStripping = 1,
        AdvancedCodeStripping = 2,
        EnableDebugging = 4
    }
}
