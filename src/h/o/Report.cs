/*
 * Keeps one shared TimescaleRange whose two dates are both DateTime.MinValue, which the static
 * constructor builds before the class is first used.
 */
using System;
using System.Diagnostics;
using Da.Shared;

namespace h.o {
    internal static class Report {
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal static readonly TimescaleRange EmptyRange;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal static int InitState;

        static Report() => EmptyRange = new TimescaleRange(DateTime.MinValue, DateTime.MinValue);
    }
}
