// Stand-in for the outside library ijw.Next: only the members this project calls.
using System;
using System.Globalization;

namespace ijw.Next
{
    public enum InfoLevelEnum
    {
        Info,
        Trace,
        Warn,
        Error,
        Info4,
        Info5,
        Info6,
        Info7,
        Info8
    }

    public static class ConsoleHelper
    {
        public static void WriteLineInColor(string text, ConsoleColor color)
        {
            ConsoleColor previous = Console.ForegroundColor;
            Console.ForegroundColor = color;
            Console.WriteLine(text);
            Console.ForegroundColor = previous;
        }

        public static ConsoleKeyInfo ReadKey(string prompt, bool intercept)
        {
            Console.Write(prompt);
            return Console.ReadKey(intercept);
        }
    }

    public static class StringExtensions
    {
        public static double ToDouble(this string? text)
        {
            return double.Parse(text ?? string.Empty, CultureInfo.InvariantCulture);
        }

        public static double ToDoubleAnyway(this string? text, double fallback)
        {
            return double.TryParse(text, CultureInfo.InvariantCulture, out double value) ? value : fallback;
        }

        public static string PrefixShortDateTime(this string text)
        {
            return $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {text}";
        }
    }
}
