// Stand-in for the Windows event log (System.Diagnostics.EventLog, EventLogEntryType): each entry
// is appended as "time<TAB>type<TAB>source<TAB>message" (message newlines kept) plus a blank line
// to $WINDOWS_STUB_ROOT/eventlog/<log>.log, e.g. Application.log. Sources map to logs in
// $WINDOWS_STUB_ROOT/eventlog/sources/<source> (a file holding the log name). Only the members the service calls.
using System;
using System.IO;
using Windows.Stubs;

namespace System.Diagnostics
{
    public enum EventLogEntryType
    {
        Error = 1, Warning = 2, Information = 4, SuccessAudit = 8, FailureAudit = 16,
    }

    public static class EventLog
    {
        private static readonly object s_lock = new object();

        private static string Folder => Path.Combine(StubRoot.Path, "eventlog");
        private static string SourceFile(string source) => Path.Combine(Folder, "sources", source);

        public static bool SourceExists(string source) => File.Exists(SourceFile(source));

        public static void CreateEventSource(string source, string logName)
        {
            if (SourceExists(source))
                throw new ArgumentException($"Source {source} already exists on the local computer.");
            Directory.CreateDirectory(Path.Combine(Folder, "sources"));
            File.WriteAllText(SourceFile(source), logName);
        }

        /// <summary>A source never registered goes to the Application log, as on Windows.</summary>
        public static void WriteEntry(string source, string message, EventLogEntryType type)
        {
            string log = SourceExists(source) ? File.ReadAllText(SourceFile(source)).Trim() : "Application";
            string line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}\t{type}\t{source}\t{message}{Environment.NewLine}{Environment.NewLine}";
            lock (s_lock)
            {
                Directory.CreateDirectory(Folder);
                File.AppendAllText(Path.Combine(Folder, log + ".log"), line);
            }
        }
    }
}
