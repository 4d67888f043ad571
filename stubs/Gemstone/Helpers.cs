// Stand-in for the small Gemstone helpers that ICCPConfigLoader calls (the Gemstone library is not
// served here), written from those calls alone.
using System.Text.RegularExpressions;
using DynamicExpresso;

namespace Gemstone.IO
{
    public static class FilePath
    {
        /// <summary>
        /// Gives the full path of a path relative to the program's own folder.
        /// </summary>
        public static string GetAbsolutePath(string filePath) => Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, filePath));
    }
}

namespace Gemstone.StringExtensions
{
    public static class StringExtensions
    {
        /// <summary>
        /// Parses "key=value" pairs separated by ';'; keys are matched without regard to case.
        /// </summary>
        public static Dictionary<string, string> ParseKeyValuePairs(this string value)
        {
            Dictionary<string, string> pairs = new(StringComparer.OrdinalIgnoreCase);

            foreach (string pair in value.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                string[] parts = pair.Split('=', 2, StringSplitOptions.TrimEntries);
                pairs[parts[0]] = parts.Length > 1 ? parts[1] : string.Empty;
            }

            return pairs;
        }

        public static string JoinKeyValuePairs(this Dictionary<string, string> pairs) => string.Join("; ", pairs.Select(pair => $"{pair.Key}={pair.Value}"));
    }
}

namespace Gemstone.Units
{
    public static class Time
    {
        /// <summary>
        /// Spells out a number of seconds in days, hours, minutes and seconds, e.g. "2 minutes, 3.25 seconds".
        /// </summary>
        public static string ToElapsedTimeString(double seconds, int secondPrecision)
        {
            (string Name, int Seconds)[] units = [("day", 86400), ("hour", 3600), ("minute", 60)];
            List<string> parts = [];

            foreach ((string name, int unitSeconds) in units)
            {
                int count = (int)(seconds / unitSeconds);

                if (count == 0)
                    continue;

                parts.Add($"{count} {name}{(count == 1 ? "" : "s")}");
                seconds -= count * unitSeconds;
            }

            parts.Add(seconds.ToString("F" + secondPrecision) + " seconds");
            return string.Join(", ", parts);
        }
    }
}

namespace Gemstone.Numeric.EE
{
    public class SignalReference
    {
        /// <summary>
        /// Reads the index at the end of a signal reference such as "BUS-1-AV12" (12); 0 when there is none.
        /// </summary>
        public SignalReference(string signal)
        {
            Match match = Regex.Match(signal, @"-[A-Za-z]{2}(\d+)$");
            Index = match.Success ? int.Parse(match.Groups[1].Value) : 0;
        }

        public int Index { get; }
    }
}

namespace Gemstone.Expressions.Model
{
    /// <summary>
    /// The expression whose value a new record's property takes.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class DefaultValueExpressionAttribute(string expression) : Attribute
    {
        public string Expression { get; } = expression;
    }

    public class TypeRegistry
    {
        private readonly Interpreter m_interpreter = new();

        public void RegisterSymbol(string name, object value) => m_interpreter.SetVariable(name, value);

        internal object? Evaluate(string expression) => m_interpreter.Eval(expression);
    }

    public static class ValueExpressionParser
    {
        public static TypeRegistry DefaultTypeRegistry { get; } = new();
    }
}
