using System;
using System.Diagnostics;

namespace Obdalia.Int.Pub.Log
{
    /// <summary>
    /// Writes the framework's and the plug-ins' log messages to a trace source of the given name,
    /// whose listeners the program's config file sets.
    /// </summary>
    public class LogManager
    {
        private readonly TraceSource _traceSource;

        public LogManager(string name)
        {
            _traceSource = new TraceSource(name, SourceLevels.All);
        }

        public void LogMessage(params object[] args)
        {
            _traceSource.TraceEvent(TraceEventType.Information, 0, string.Join(" ", args));
            _traceSource.Flush();
        }

        public void LogException(Exception exception)
        {
            _traceSource.TraceEvent(TraceEventType.Error, 0, exception.ToString());
            _traceSource.Flush();
        }
    }
}
