// Stand-in for the Unity.TinyProfiler and Bee.Core libraries: only the members AlreTro calls.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Threading;
using Bee.Core;
using NiceIO;

namespace Bee.Core
{
    /// <summary>
    /// Ends its section on the first Dispose; later calls do nothing.
    /// </summary>
    public sealed class SectionDisposable : IDisposable
    {
        Action _end;

        public SectionDisposable(Action end)
        {
            _end = end;
        }

        public void Dispose()
        {
            Interlocked.Exchange(ref _end, null)?.Invoke();
        }
    }
}

namespace Unity.TinyProfiler
{
    /// <summary>
    /// Times sections on any thread and writes them as a Chrome trace-event JSON file.
    /// </summary>
    public class TinyProfiler2 : IDisposable
    {
        class Record
        {
            public string Name;
            public string Category;
            public int ThreadId;
            public long StartTicks;
            public long EndTicks = -1;
            public Dictionary<string, string> Details;
        }

        readonly Stopwatch _clock = Stopwatch.StartNew();
        readonly List<Record> _records = new List<Record>();
        bool _finished;

        /// <summary>
        /// Every instance keeps its own records, so tests running in parallel never share one.
        /// </summary>
        public static TinyProfiler2 CreateParallelTestSafeInstance() => new TinyProfiler2();

        public SectionDisposable Section(string label, Dictionary<string, string> details = null) => Begin(label, "section", details);

        public SectionDisposable AnalyticsSection(string label) => Begin(label, "analytics", null);

        SectionDisposable Begin(string label, string category, Dictionary<string, string> details)
        {
            var record = new Record
            {
                Name = label,
                Category = category,
                ThreadId = Environment.CurrentManagedThreadId,
                StartTicks = _clock.ElapsedTicks,
                Details = details
            };
            lock (_records)
            {
                if (_finished)
                    return new SectionDisposable(null);
                _records.Add(record);
            }
            return new SectionDisposable(() =>
            {
                lock (_records)
                    record.EndTicks = _clock.ElapsedTicks;
            });
        }

        /// <summary>
        /// Writes every section recorded so far, open ones ending now, and stops recording.
        /// </summary>
        public void WriteAndFinish(NPath file, string name)
        {
            lock (_records)
            {
                _finished = true;
                var now = _clock.ElapsedTicks;
                var pid = Environment.ProcessId;
                using var stream = new FileStream(file, FileMode.Create);
                using var writer = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = true });
                writer.WriteStartObject();
                writer.WriteStartArray("traceEvents");
                writer.WriteStartObject();
                writer.WriteString("name", "process_name");
                writer.WriteString("ph", "M");
                writer.WriteNumber("pid", pid);
                writer.WriteStartObject("args");
                writer.WriteString("name", name);
                writer.WriteEndObject();
                writer.WriteEndObject();
                foreach (var record in _records)
                {
                    var end = record.EndTicks < 0 ? now : record.EndTicks;
                    writer.WriteStartObject();
                    writer.WriteString("name", record.Name);
                    writer.WriteString("cat", record.Category);
                    writer.WriteString("ph", "X");
                    writer.WriteNumber("ts", Microseconds(record.StartTicks));
                    writer.WriteNumber("dur", Microseconds(end - record.StartTicks));
                    writer.WriteNumber("pid", pid);
                    writer.WriteNumber("tid", record.ThreadId);
                    if (record.Details != null)
                    {
                        writer.WriteStartObject("args");
                        foreach (var detail in record.Details)
                            writer.WriteString(detail.Key, detail.Value);
                        writer.WriteEndObject();
                    }
                    writer.WriteEndObject();
                }
                writer.WriteEndArray();
                writer.WriteEndObject();
            }
        }

        static double Microseconds(long ticks) => ticks * 1_000_000.0 / Stopwatch.Frequency;

        public void Dispose()
        {
            lock (_records)
                _finished = true;
        }
    }
}
