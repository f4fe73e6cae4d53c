/*
 * Formats each log message with the invariant culture and writes it through Trace, with its level
 * (REG, INFO or ERROR) as the category.
 */
namespace BRARIBEX.WeatherService
{
    using System.Diagnostics;
    using System.Globalization;

    /// <summary>
    /// Writes the library's log lines through <see cref="Trace"/>.
    /// </summary>
    internal static class LogUtil
    {
        public static void Reg(string format, params object[] args)
        {
            Write("REG", format, args);
        }

        public static void Info(string format, params object[] args)
        {
            Write("INFO", format, args);
        }

        public static void Error(string format, params object[] args)
        {
            Write("ERROR", format, args);
        }

        private static void Write(string level, string format, object[] args)
        {
            // string.Format throws FormatException when the format names an argument index beyond
            // the end of args.
            Trace.WriteLine(string.Format(CultureInfo.InvariantCulture, format, args), level);
        }
    }
}
