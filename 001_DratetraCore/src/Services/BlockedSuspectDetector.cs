/*
 * Reports a suspect block when a wait starting at etSince has lasted at least the threshold, ten
 * minutes by default, with no load recorded since it began.
 */
using System;

namespace Dratetra.Core.Services;

public static class BlockedSuspectDetector
{
    public static bool IsSuspect(DateTime? etSince, DateTime? lastOnLoadAt, DateTime now,
        TimeSpan? threshold = null)
    {
        var th = threshold ?? TimeSpan.FromMinutes(10);
        if (etSince == null) return false;
        if (now - etSince.Value < th) return false;
        if (lastOnLoadAt != null && lastOnLoadAt.Value >= etSince.Value) return false;
        return true;
    }
}
