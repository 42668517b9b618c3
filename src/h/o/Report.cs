using System;
using System.CodeDom.Compiler;
using System.Collections.Immutable;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using Da.Shared;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Core;
using Microsoft.Win32;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Reflection;
using Microsoft.Data.Sqlite;
using Dapper;
using System.Diagnostics;
using System.CodeDom.Compiler;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;
using System.Windows;
using Microsoft.FSharp.Core;

namespace h.o {
    /// <summary>
    /// Holds the shared empty range and the InitState counter.
    /// </summary>
    internal static class Report {
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal static readonly TimescaleRange EmptyRange;

        /// <summary>
        /// A plain static field with no locking around it.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal static int InitState;

        /// <summary>
        /// Both ends are DateTime.MinValue, so the range spans zero time; it is built once, when
        /// the class is first used, and every caller shares this one instance.
        /// </summary>
        static Report() => EmptyRange = new TimescaleRange(DateTime.MinValue, DateTime.MinValue);
    }
}
