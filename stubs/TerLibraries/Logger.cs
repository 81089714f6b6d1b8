// Stand-in for the maker's TerLogger library: writes through System.Diagnostics.Trace, so any
// trace listener (such as Utils.DateTimeTextWriterTraceListener) receives the lines.
using System;
using System.Diagnostics;

namespace TerLogger
{
    public static class Logger
    {
        public static bool IsDebugEnabled { get; set; }

        public static void Info(string message) => Write("INFO", message, null);
        public static void Warn(string message) => Write("WARN", message, null);
        public static void Warn(string message, Exception ex) => Write("WARN", message, ex);
        public static void Error(string message) => Write("ERROR", message, null);
        public static void Error(string message, Exception ex) => Write("ERROR", message, ex);

        private static void Write(string level, string message, Exception ex)
        {
            Trace.WriteLine(level + " " + message + (ex != null ? " " + ex : ""));
        }
    }
}

namespace TerTelemetry
{
    /// <summary>
    /// Stand-in for the maker's telemetry client: no telemetry service is rebuilt, the exception is
    /// only logged.
    /// </summary>
    public static class Telemetry
    {
        public static void TrackException(string source, Exception ex)
        {
            TerLogger.Logger.Error("Telemetry: " + source, ex);
        }
    }
}

namespace TerNewtonSoftSerializer
{
    /// <summary>
    /// Stand-in for the maker's serializer wrapper: hands on to Newtonsoft.Json.
    /// </summary>
    public class NewtonsoftJsonSerializer
    {
        public static NewtonsoftJsonSerializer Default { get; } = new NewtonsoftJsonSerializer();

        public string Serialize(object value) => Newtonsoft.Json.JsonConvert.SerializeObject(value);
    }
}
