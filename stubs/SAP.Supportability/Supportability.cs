// Stand-in for the separate supportability library whose namespace the library imports: a logger that writes its lines
// to standard error, and an end-to-end trace that keeps its records for the app to read.
using System;
using System.Collections.Generic;

namespace SAP.Supportability
{
    public class Logger
    {
        private readonly string name;

        public Logger(string name) => this.name = name;

        public void Info(string message) => Write("INFO", message);

        public void Error(string message) => Write("ERROR", message);

        private void Write(string level, string message) => Console.Error.WriteLine($"{DateTimeOffset.Now:O} {level} [{name}] {message}");
    }

    /// <summary>One exchange: method, address and the status that answered it.</summary>
    public sealed class TraceRecord
    {
        public TraceRecord(string method, Uri uri, int statusCode)
        {
            Method = method;
            Uri = uri;
            StatusCode = statusCode;
        }

        public string Method { get; }
        public Uri Uri { get; }
        public int StatusCode { get; }

        public override string ToString() => $"{Method} {Uri} -> {StatusCode}";
    }

    public static class EndToEndTrace
    {
        private static readonly List<TraceRecord> records = new List<TraceRecord>();

        public static void Add(TraceRecord record)
        {
            lock (records) records.Add(record);
        }

        public static IReadOnlyList<TraceRecord> Records
        {
            get
            {
                lock (records) return records.ToArray();
            }
        }
    }
}
