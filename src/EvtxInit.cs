/*
 * Runs the "init" command: summarizes the whole file and prints the total, then a line pairing 0
 * with the first record's id and one pairing the total with the last record's id.
 */
namespace evtx
{
    using System;

    internal class EvtxInit
    {
        internal void execute(string filePath)
        {
            // Get total number of events.
            EventsRetrivel retrivel = new EventsRetrivel();
            TotalEventsData totalEvents = retrivel.LogRecordSummaryCollection(filePath);
            Console.WriteLine("total = " + totalEvents.numberOfEvents);
            Console.WriteLine("****START RESULT***");
            Console.WriteLine("0 " + totalEvents.firstEventGuid);
            Console.WriteLine(totalEvents.numberOfEvents + " " + totalEvents.lastEventGuid);
        }
    }
}
