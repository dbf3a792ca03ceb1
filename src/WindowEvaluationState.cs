/*
 * Flags enum of window evaluation outcomes. Its single-bit values can be OR-ed together, and None
 * (zero) means no bit is set.
 */
using System;


namespace ObtaDor
{
    [Flags]
    public enum WindowEvaluationState
    {
        None             = 0,

        // trackable
        Accepted                = 1 << 0,

        // not trackable
        Excluded                = 1 << 1,
        UserWhitelist           = 1 << 2,
        UserBlacklist           = 1 << 3,
        SystemWhitelist         = 1 << 4,
        SystemBlacklist         = 1 << 5,
        SystemDefault           = 1 << 6,
        OverlayNullOrClosed     = 1 << 7,
        OverlayDisabled         = 1 << 8
    }
}
