/*
 * Runs the "query" command. It turns the start id and seconds-ago arguments into an XPath time
 * filter and fetches records through EventsRetrivel.LogRecordCollectionByTime. PrintEvents then
 * writes each record to standard output as a block of lines, fields in a fixed order, each line
 * led by the "******" prefix. GenerateQueryByTime and GenerateQuery build XPath filters over tick
 * times and record ids respectively.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;
using System.Text;

namespace evtx
{
    internal class EvtxQuery
    {
        /// <summary>
        /// Marker written before every output line of an event and on both sides of "START Event".
        /// </summary>
        private string prefix = "******";

        internal void execute(string filePath, string fromIndex, string fromTimeDiffStr, int range, bool isSkipFirst, string direction = "desc")
        {
            EventsRetrivel retrivel = new EventsRetrivel();
            // Both numbers arrive as strings; int.Parse throws FormatException on any non-integer,
            // which Main's catch logs.
            int from = int.Parse(fromIndex);
            var fromTimeDiff = int.Parse(fromTimeDiffStr);
            var xpathquery = "*";

            // The time filter applies only when both a start id and a seconds offset are given;
            // otherwise every record is considered.
            if (from != -1 && fromTimeDiff != -1)
            {
                // fromTimeDiff is a number of seconds before the current UTC time.
                DateTime fromTime = DateTime.UtcNow.Subtract(new TimeSpan(0, 0, fromTimeDiff));

                // Built from UTC time and marked Z; the year, month and day are taken from the
                // previous day, so the window starts a day earlier than fromTime.
                string fromTimeStr = string.Format(
                    "{0}-{1}-{2}T{3}:{4}:{5}.000000000Z",
                    fromTime.AddDays(-1).Year,
                    fromTime.AddDays(-1).Month.ToString("D2"),
                    fromTime.AddDays(-1).Day.ToString("D2"),
                    fromTime.Hour.ToString("D2"),
                    fromTime.Minute.ToString("D2"),
                    fromTime.Second.ToString("D2"));

                xpathquery = "*[System[TimeCreated[@SystemTime >= '" + fromTimeStr + "']]]";
            }

            List<EventLogRecord> events = retrivel.LogRecordCollectionByTime(filePath, from, range, isSkipFirst, direction, xpathquery);
            this.PrintEvents(events);
        }

        private string GenerateQueryByTime(string from, string to)
        {
            string query = null;
            var toQuery = "*[System[TimeCreated[@SystemTime&lt;='{0}Z']]]";
            var fromQuery = "*[System[TimeCreated[@SystemTime > '{0}']]] and *[System[TimeCreated[@SystemTime < '{1}']]]";
            // from and to are DateTime tick counts, widened by one tick each way. The resulting
            // DateTime values carry no time zone, so ToUniversalTime treats them as local time.
            var fromTime = new DateTime(long.Parse(from) - 1);
            var toTime = new DateTime(long.Parse(to) + 1);
            // The filter uses strict comparisons, so after widening, a record exactly at from or
            // to is still included.
            if (from != "-1" && to != "-1")
            {
                query = string.Format(fromQuery, fromTime.ToUniversalTime().ToString("o"), toTime.ToUniversalTime().ToString("o"));
            }
            else if (from == "-1")
            {
                query = string.Format(toQuery, toTime.ToUniversalTime().ToString("o"));
            }

            // A given from with to "-1" matches no branch and ends here with ArgumentException.
            if (query == null)
            {
                throw new ArgumentException("Generate query wrong parameters");
            }

            return query;
        }

        private string GenerateQuery(string from, string to)
        {
            string query = null;
            // Record-id bounds are inclusive; "-1" on one side leaves that side open, and "-1" on
            // both throws ArgumentException.
            if (from != "-1" && to != "-1")
            {
                query = "*[System/EventRecordID>=" + from + "and System/EventRecordID<=" + to + "]";
            }
            else if (from == "-1")
            {
                query = "*[System/EventRecordID<=" + to + "]";
            }
            else if (to == "-1")
            {
                query = "*[System/EventRecordID>=" + from + "]";
            }

            if (query == null)
            {
                throw new ArgumentException("Generate query wrong parameters");
            }

            return query;
        }

        private void PrintEvents(List<EventLogRecord> events)
        {
            var sb = new StringBuilder();
            foreach (var record in events)
            {
                try
                {
                    // Each event is built in the buffer and written in one call, so an exception
                    // on any field drops the whole event rather than printing part of it.
                    sb.Clear();
                    sb.AppendLine(prefix + "START Event" + prefix);
                    sb.AppendLine(this.GetLine(record.LogName));
                    sb.AppendLine(this.GetLine(record.Task));
                    sb.AppendLine(this.GetLine(record.TaskDisplayName));
                    sb.AppendLine(this.GetLine(record.MachineName));
                    sb.AppendLine(this.GetLine(record.Id));
                    sb.AppendLine(this.GetLine(record.Opcode));
                    sb.AppendLine(this.GetLine(record.Qualifiers));
                    sb.AppendLine(this.GetLine(EvtxHelper.GenerateEventGuid(record)));
                    sb.AppendLine(this.GetLine(record.ProviderName));
                    sb.AppendLine(this.GetTimeCreated(record.TimeCreated));
                    sb.AppendLine(this.GetLevelDisplayName(record));
                    sb.AppendLine(this.GetLine(record.UserId));
                    // The block ends in one of three forms. The first is the formatted description
                    // on a prefixed line. The second is a "[TALRITO_SEP]" header followed by one
                    // line per property value, each ending with the separator; a null value gives
                    // the separator alone. The third is a bare prefix.
                    if (record.FormatDescription() != null)
                    {
                        sb.AppendLine(prefix + record.FormatDescription());
                    }
                    else if (record.Properties.Count > 0)
                    {
                        sb.AppendLine(prefix + "[TALRITO_SEP]");
                        foreach (var prop in record.Properties)
                        {
                            sb.AppendLine(prop.Value?.ToString() + "[TALRITO_SEP]");
                        }
                    }
                    else
                    {
                        sb.AppendLine(prefix);
                    }

                    Console.Write(sb.ToString());
                }
                catch (Exception exc)
                {
                    // The failing event is logged and skipped, and the loop goes on with the next
                    // one.
                    Program.logger.Error("Error at PrintEvents - event:\nlog name: " + record.LogName + "task: " + record.Task + "id: " + record.Id + "Machine Name: " + record.MachineName + "op code: " + record.Opcode + "time: " + record.TimeCreated + exc + "\n" + exc.StackTrace);
                }
            }
        }

        private string GetLine(object obj)
        {
            // A null field still yields a line holding only the prefix, keeping the later fields
            // at their positions.
            string eventLineStr = obj != null ? obj.ToString() : string.Empty;
            return prefix + eventLineStr;
        }

        private string GetTimeCreated(DateTime? time)
        {
            string timeCreated = "";
            if (time != null)
            {
                // Fourteen digits from year to second; a time of 9:05:07 ends in 090507. A missing
                // time gives a bare prefix.
                timeCreated = ((DateTime)time).ToString("yyyyMMddHHmmss");
            }

            return prefix + timeCreated;
        }

        private string GetLevelDisplayName(EventLogRecord record)
        {
            var levelDisplayName = "Information";
            try
            {
                // Event id 111 is always reported as "Information"; other events use the record's
                // level name, or an empty string when it has none.
                levelDisplayName = record.Id == 111 ? "Information" : (record.LevelDisplayName != null) ? record.LevelDisplayName : string.Empty;
                // In the Security log, two keyword values give "Audit Success" and two others give
                // "Audit Failure", overriding the level name; other keywords keep it.
                if ("Security".Equals(record.LogName))
                {
                    if (record.Keywords == long.Parse("8020000000000000", System.Globalization.NumberStyles.HexNumber) || record.Keywords == long.Parse("0020000000000000", System.Globalization.NumberStyles.HexNumber))
                    {
                        levelDisplayName = "Audit Success";
                    }
                    else if (record.Keywords == long.Parse("8010000000000000", System.Globalization.NumberStyles.HexNumber) || record.Keywords == long.Parse("0010000000000000", System.Globalization.NumberStyles.HexNumber))
                    {
                        levelDisplayName = "Audit Failure";
                    }
                }
            }
            catch (Exception)
            {
                // Any exception while reading the level or keywords falls back to "Information".
                levelDisplayName = "Information";
            }

            return prefix + levelDisplayName;
        }
    }
}
