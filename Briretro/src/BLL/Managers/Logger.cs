/*
 * Writes each log line to System.Diagnostics.Trace, prefixed with its level.
 */
using System;
using System.Diagnostics;

namespace Briretro.BLL.Managers
{
    public class Logger : ILogger
    {
        public void Info(string message)
        {
            Trace.WriteLine("INFO " + message);
        }

        public void Warn(string message, Exception exception)
        {
            // The exception is appended through its ToString, so its type, message and stack trace
            // all appear. A null exception adds nothing.
            Trace.WriteLine("WARN " + message + " " + exception);
        }

        public void Error(string message, Exception exception)
        {
            Trace.WriteLine("ERROR " + message + " " + exception);
        }

        public void Error(string message, string stackTrace, string source)
        {
            // The source comes first, followed by the message and then the stack trace.
            Trace.WriteLine("ERROR " + source + ": " + message + " " + stackTrace);
        }
    }
}
