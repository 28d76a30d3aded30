using System.Diagnostics;
using System.Text.RegularExpressions;

namespace MivoVio;

/// <summary>
/// The two members the files use that net48 lacks and PolySharp and Polyfill don't supply.
/// </summary>
internal static class Polyfills
{
    extension(Environment)
    {
        /// <summary>
        /// Milliseconds from a fixed start; Stopwatch's clock doesn't wrap after 24.9 days as
        /// Environment.TickCount does.
        /// </summary>
        public static long TickCount64 => Stopwatch.GetTimestamp() / (Stopwatch.Frequency / 1000);
    }

    /// <summary>MatchCollection is IEnumerable&lt;Match&gt; only from .NET Core 2.0 on.</summary>
    public static IEnumerable<TResult> Select<TResult>(this MatchCollection matches, Func<Match, TResult> selector) =>
        matches.Cast<Match>().Select(selector);
}
