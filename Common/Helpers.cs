/*
 * Small utilities shared by the server. A console logger writes each line under one lock, so lines
 * from different threads do not interleave. A single ping turns any exception into
 * IPStatus.Unknown. Extension methods convert between text, enums, ints and tick counts.
 */
using System;
using System.Globalization;
using System.Net.NetworkInformation;

namespace Common.Helper
{
    /// <summary>Writes timestamped lines to standard output.</summary>
    public static class Logger
    {
        private static readonly object _lock = new object();

        public static void Info(string message) => write("INFO", message);

        public static void Error(string message) => write("ERROR", message);

        public static void Error(Exception ex, bool errorSendToNotificationCenter = true) =>
            write("ERROR", $"{ex.GetType().Name}: {ex.Message}{Environment.NewLine}{ex.StackTrace}");

        private static void write(string level, string message)
        {
            lock (_lock)
                Console.Out.WriteLine($"{DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture)} {level} {message}");
        }
    }

    public static class NetHelper
    {
        /// <summary>Pings once; a timeout of 0 or less means 1000 ms. A name that does not resolve gives Unknown.</summary>
        public static IPStatus TryPing(string address, int timeoutMilliseconds)
        {
            // An empty or null address, or any other exception from Ping, also ends as Unknown, so
            // callers get a status and never an exception.
            try
            {
                using (var ping = new Ping())
                    return ping.Send(address, timeoutMilliseconds > 0 ? timeoutMilliseconds : 1000).Status;
            }
            catch (Exception)
            {
                return IPStatus.Unknown;
            }
        }
    }
}

namespace Common.Helper.Extention
{
    public static class Extensions
    {
        /// <summary>The number the text holds, or 0 when it holds none.</summary>
        public static int ToInt(this string value) =>
            int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var result) ? result : 0;

        /// <summary>
        /// Goes through Convert, so it accepts enums of any underlying type; a value outside the
        /// int range, such as a large ulong member, throws OverflowException.
        /// </summary>
        public static int ToInt(this System.Enum value) => Convert.ToInt32(value, CultureInfo.InvariantCulture);

        public static T ToEnum<T>(this int value) where T : struct, System.Enum => (T)System.Enum.ToObject(typeof(T), value);

        /// <summary>
        /// The long holds DateTime ticks, as in the entities' long date columns; a count outside
        /// DateTime's range throws ArgumentOutOfRangeException.
        /// </summary>
        public static DateTime ToDateTime(this long ticks) => new DateTime(ticks);

        public static DateTime? ToDateTime(this long? ticks) => ticks.HasValue ? new DateTime(ticks.Value) : (DateTime?)null;
    }
}
