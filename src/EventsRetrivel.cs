/*
 * Reads an event log file through EventLogReader with an XPath query. It either summarizes the
 * file or returns a window of its records. LogRecordSummaryCollection counts the records and
 * identifies the first and last by EvtxHelper.GenerateEventGuid. LogRecordCollectionByTime uses
 * the same ids to find a starting record, then collects up to range records from there. Direction
 * "desc" reverses reading so the newest record comes first; any other value reads oldest first.
 * numberofRetry is instance state shared by the retry calls of LogRecordCollectionByTime, so one
 * instance should not run two such reads at once.
 */
using System;

namespace evtx
{
    using System.Collections.Generic;
    using System.Diagnostics.Eventing.Reader;

    internal class EventsRetrivel
    {
        public static double TICK_TO_SEC = 1e-7;

        /// <summary>
        /// Number of 100-nanosecond DateTime ticks in one second; TicksRoundedToSecond removes the
        /// remainder by it, and TICK_TO_SEC is its reciprocal.
        /// </summary>
        public static long SEC_TO_TICK = 10000000;

        public static long TICK_SET_OFF = 621355968000000000;

        /// <summary>
        /// Retries taken in the current LogRecordCollectionByTime read. It is reset to 0 by every
        /// call made with retry false, and kept across retry calls so that at most two retries
        /// follow the first attempt.
        /// </summary>
        private int numberofRetry;

        /// <summary>
        /// Get LogRecordSummaryCollection.
        /// </summary>
        /// <param name="filename">
        /// The filename.
        /// </param>
        /// <param name="xpathquery">
        /// The xpathquery.
        /// </param>
        /// <param name="direction">
        /// The direction.
        /// </param>
        /// <returns>
        /// The <see cref="TotalEventsData"/>.
        /// </returns>
        internal TotalEventsData LogRecordSummaryCollection(string filename, string xpathquery = "*", string direction = "desc")
        {
            var totalEvents = new TotalEventsData();
            long total = 0;
            var query = new EventLogQuery(filename, PathType.FilePath, xpathquery);

            if (direction == "desc")
            {
                query.ReverseDirection = true;
            }

            using (var reader = new EventLogReader(query))
            {
                EventRecord record, lastEventRecord = null;
                while ((record = reader.ReadEvent()) != null)
                {
                    // Records without a RecordId are neither counted nor used for either id.
                    if (record.RecordId != null)
                    {
                        // With total still 0 this is the first counted record: the newest when
                        // reading "desc", so lastEventGuid then belongs to the oldest.
                        if (total == 0)
                        {
                            totalEvents.firstEventGuid = EvtxHelper.GenerateEventGuid((EventLogRecord)record);
                        }

                        // The last record read builds lastEventGuid after the loop; with no
                        // records an empty machine name is hashed with id 0.
                        lastEventRecord = record;
                        total++;
                    }
                }

                // The record overload is used whenever a record was read, as for firstEventGuid.
                totalEvents.lastEventGuid = lastEventRecord != null ? EvtxHelper.GenerateEventGuid((EventLogRecord)lastEventRecord) : EvtxHelper.GenerateEventGuid(string.Empty, 0);
                totalEvents.numberOfEvents = total;
            }

            return totalEvents;
        }

        /// <summary>
        /// Get an Event Log Records by query.
        /// </summary>
        /// <param name="filename">
        /// The filename.
        /// </param>
        /// <param name="xpathquery">
        /// The xpathquery.
        /// </param>
        /// <param name="direction">
        /// The direction.
        /// </param>
        /// <returns>
        /// The <see cref="IEnumerable{EventLogRecord}"/>.
        /// </returns>
        internal IEnumerable<EventLogRecord> LogRecordCollectionQueryTime(string filename, string xpathquery = "*", string direction = "desc")
        {
            var query = new EventLogQuery(filename, PathType.FilePath, xpathquery);

            if (direction == "desc")
            {
                query.ReverseDirection = true;
            }

            using (var eventLogReader = new EventLogReader(query))
            {
                EventRecord record;
                while ((record = eventLogReader.ReadEvent()) != null)
                {
                    // The iterator is lazy: the file is opened on the first MoveNext. The reader
                    // is disposed when enumeration ends or the enumerator is disposed, so callers
                    // should finish or dispose the enumeration.
                    yield return (EventLogRecord)record;
                }
            }
        }

        internal List<EventLogRecord> LogRecordCollectionByTime(string filename, int from, int range, bool isSkipFirst, string direction = "desc", string xpathquery = "*", bool retry = false)
        {
            List<EventLogRecord> events = new List<EventLogRecord>();
            if (!retry)
            {
                this.numberofRetry = 0;
            }

            try
            {
                EventLogQuery query = new EventLogQuery(filename, PathType.FilePath, xpathquery);
                if (direction == "desc")
                {
                    query.ReverseDirection = true;
                }

                // from -1 takes records from the very start; otherwise records are skipped until
                // one whose generated id equals from.
                bool shouldTakeEvent = from == -1;
                int eventCounter = 0;
                using (var reader = new EventLogReader(query))
                {
                    EventRecord record;
                    while ((record = reader.ReadEvent()) != null)
                    {
                        if (record.RecordId != null)
                        {
                            if (!shouldTakeEvent)
                            {
                                // Without isSkipFirst the match is checked before the add below,
                                // so the matching record is itself the first one collected.
                                if (!isSkipFirst && EvtxHelper.GenerateEventGuid((EventLogRecord)record) == from)
                                {
                                    shouldTakeEvent = true;
                                }
                            }

                            // Stops once range records are held; with range 0 nothing is ever
                            // added.
                            if (shouldTakeEvent && eventCounter >= range)
                            {
                                shouldTakeEvent = false;
                                break;
                            }

                            if (shouldTakeEvent)
                            {
                                eventCounter++;
                                events.Add((EventLogRecord)record);
                            }

                            // With isSkipFirst the match is checked after the add step, so
                            // collection starts at the next record. Example with range 3 where the
                            // match is the fifth record read: isSkipFirst false returns records 5,
                            // 6 and 7, and true returns 6, 7 and 8.
                            if (!shouldTakeEvent & isSkipFirst)
                            {
                                if (EvtxHelper.GenerateEventGuid((EventLogRecord)record) == from)
                                {
                                    shouldTakeEvent = true;
                                }
                            }
                        }
                    }

                    // If nothing was collected, for instance because the id was never found, the
                    // read is redone from the start and yields the first range records. This
                    // nested call passes retry false and so resets numberofRetry.
                    if (eventCounter == 0 && from != -1)
                    {
                        events = this.LogRecordCollectionByTime(filename, -1, range, isSkipFirst, direction, xpathquery);
                    }
                }
            }
            catch (Exception exception)
            {
                Program.logger.Error("Error at LogRecordCollectionByTime:\nfrom: " + from + " pathQuery: " + xpathquery + "\n" + exception);
                // Up to two retries follow, each after a five-second pause, making three attempts
                // in all, and a retry's result is returned directly. After the last failure, the
                // records added before the exception are returned, possibly none.
                if (this.numberofRetry < 2)
                {
                    System.Threading.Thread.Sleep(5000);
                    this.numberofRetry++;
                    return this.LogRecordCollectionByTime(filename, from, range, isSkipFirst, direction, xpathquery, true);
                }
            }

            if (this.numberofRetry > 0)
            {
                Program.logger.Info("Succeed after reading " + this.numberofRetry + " attempts");
            }

            return events;
        }

        /// <summary>
        /// Returns the time's ticks rounded down to a whole second: 12,345,678 ticks become
        /// 10,000,000.
        /// </summary>
        public long TicksRoundedToSecond(DateTime time)
        {
            return time.Ticks - (time.Ticks % SEC_TO_TICK);
        }
    }
}
