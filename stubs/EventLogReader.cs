// Stand-in for the Windows event log API (System.Diagnostics.Eventing.Reader), which Mono lacks.
// It reads an event log that Windows saved as XML ("Save All Events As", XML) and holds only what
// evtx calls.
namespace System.Diagnostics.Eventing.Reader
{
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using System.Security.Principal;
    using System.Text.RegularExpressions;
    using System.Xml.Linq;

    public enum PathType
    {
        FilePath = 2,
    }

    public class EventLogQuery
    {
        /// <summary>
        /// The pathType argument is ignored and the path is always read as a file, whereas in the
        /// real class PathType.LogName makes it the name of a log.
        /// </summary>
        public EventLogQuery(string path, PathType pathType, string query)
        {
            this.Path = path;
            this.Query = query;
        }

        public bool ReverseDirection { get; set; }

        internal string Path { get; private set; }

        internal string Query { get; private set; }
    }

    /// <summary>
    /// Evaluates the two queries evtx builds: "*" keeps every event, and the TimeCreated window
    /// keeps the events created at or after its time.
    /// </summary>
    public class EventLogReader : IDisposable
    {
        internal static readonly XNamespace Ns = "http://schemas.microsoft.com/win/2004/08/events/event";

        private readonly IEnumerator<EventLogRecord> records;

        public EventLogReader(EventLogQuery eventQuery)
        {
            // A missing file throws FileNotFoundException from XDocument.Load here, where the real
            // reader throws EventLogNotFoundException.
            var events = XDocument.Load(eventQuery.Path).Root.Elements(Ns + "Event").Select(e => new EventLogRecord(e));
            var window = Regex.Match(eventQuery.Query, @"^\*\[System\[TimeCreated\[@SystemTime >= '([^']+)'\]\]\]$");
            if (window.Success)
            {
                var start = DateTime.Parse(window.Groups[1].Value, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal);
                events = events.Where(e => e.SystemTime >= start);
            }
            else if (eventQuery.Query != "*")
            {
                throw new NotSupportedException("Query not supported by the stand-in: " + eventQuery.Query);
            }

            var list = events.ToList();
            if (eventQuery.ReverseDirection)
            {
                list.Reverse();
            }

            this.records = list.GetEnumerator();
        }

        /// <summary>
        /// Returns the next event, or null after the last one.
        /// </summary>
        public EventRecord ReadEvent()
        {
            return this.records.MoveNext() ? this.records.Current : null;
        }

        public void Dispose()
        {
            this.records.Dispose();
        }
    }

    public class EventRecord
    {
        public long? RecordId { get; protected set; }

        public string MachineName { get; protected set; }

        public string LogName { get; protected set; }

        public string ProviderName { get; protected set; }

        public int Id { get; protected set; }

        public int? Qualifiers { get; protected set; }

        public int? Task { get; protected set; }

        public short? Opcode { get; protected set; }

        public long? Keywords { get; protected set; }

        public DateTime? TimeCreated { get; protected set; }

        public SecurityIdentifier UserId { get; protected set; }

        public string TaskDisplayName { get; protected set; }

        public string LevelDisplayName { get; protected set; }

        public IList<EventProperty> Properties { get; protected set; }

        protected string Message { get; set; }

        public string FormatDescription()
        {
            return this.Message;
        }
    }

    /// <summary>
    /// One Event element: System, EventData and RenderingInfo give its members, and a member whose
    /// element or attribute is absent is null.
    /// </summary>
    public sealed class EventLogRecord : EventRecord
    {
        internal EventLogRecord(XElement e)
        {
            var ns = EventLogReader.Ns;
            var system = e.Element(ns + "System");
            var rendering = e.Element(ns + "RenderingInfo");
            var eventId = system.Element(ns + "EventID");
            var keywords = (string)system.Element(ns + "Keywords");
            var userId = (string)system.Element(ns + "Security")?.Attribute("UserID");
            this.RecordId = (long?)system.Element(ns + "EventRecordID");
            this.MachineName = (string)system.Element(ns + "Computer");
            this.LogName = (string)system.Element(ns + "Channel");
            this.ProviderName = (string)system.Element(ns + "Provider")?.Attribute("Name");
            this.Id = (int)eventId;
            this.Qualifiers = (int?)eventId.Attribute("Qualifiers");
            this.Task = (int?)system.Element(ns + "Task");
            this.Opcode = (short?)(int?)system.Element(ns + "Opcode");
            this.Keywords = keywords == null ? (long?)null : Convert.ToInt64(keywords, 16);
            this.SystemTime = (DateTime?)system.Element(ns + "TimeCreated")?.Attribute("SystemTime");
            this.TimeCreated = this.SystemTime?.ToLocalTime();
            this.UserId = userId == null ? null : new SecurityIdentifier(userId);
            this.TaskDisplayName = (string)rendering?.Element(ns + "Task");
            this.LevelDisplayName = (string)rendering?.Element(ns + "Level");
            this.Message = (string)rendering?.Element(ns + "Message");
            // Every property value is a string in this stub, while the real EventProperty.Value
            // holds typed values such as numbers or SIDs.
            this.Properties = e.Elements(ns + "EventData").Elements(ns + "Data").Select(d => new EventProperty((string)d)).ToList();
        }

        internal DateTime? SystemTime { get; private set; }
    }

    public sealed class EventProperty
    {
        internal EventProperty(object value)
        {
            this.Value = value;
        }

        public object Value { get; private set; }
    }
}
