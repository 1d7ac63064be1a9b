/*
 * Chooses a target among windows of the named process, matched ignoring case. It tries the region
 * handle, then the previous handle, then a title shared by exactly one window, then the sole
 * candidate; otherwise it returns null.
 */
using System;
using System.Linq;
using System.Collections.Generic;

namespace ALDADOR.Core;

public static class PosTargetSelection
{
    public static PosTarget? Select(
        IEnumerable<PosTarget> windows,
        string processName,
        string title,
        long? regionHandle,
        long? previousHandle)
    {
        var candidates = windows.Where(w => string.Equals(w.ProcessName, processName, StringComparison.OrdinalIgnoreCase)).ToArray();
        var region = candidates.FirstOrDefault(w => w.Handle == regionHandle);
        if (region is not null) return region;
        var previous = candidates.FirstOrDefault(w => w.Handle == previousHandle);
        if (previous is not null) return previous;
        // Several windows sharing the title fall through to the single-candidate check.
        var titled = candidates.Where(w => w.Title == title).ToArray();
        if (titled.Length == 1) return titled[0];
        return candidates.Length == 1 ? candidates[0] : null;
    }
}
