/*
 * Derives an int id for an event record by combining a hash of its machine name with its record id
 * through the Cantor pairing formula. Ids from the two overloads are compared with each other, so
 * both must keep the same formula. TotalEventsData carries a count with the first and last ids.
 */
namespace evtx
{
    using System;
    using System.Diagnostics.Eventing.Reader;

    public class TotalEventsData
    {
        public long numberOfEvents;

        public int firstEventGuid;

        public int lastEventGuid;
    }

    public class EvtxHelper
    {
        public static int GenerateEventGuid(EventLogRecord eventLogRecord)
        {
            int machineNameHash;
            if (eventLogRecord.MachineName != null)
            {
                machineNameHash = eventLogRecord.MachineName.GetHashCode();
            }
            else
            {
                // With no machine name, the millisecond of TimeCreated stands in for the hash; a
                // null TimeCreated makes this cast throw InvalidOperationException.
                machineNameHash = ((DateTime)eventLogRecord.TimeCreated).Millisecond;
            }

            var recordId = (int)eventLogRecord.RecordId;
            // Example: hash 3 and record id 2 give (5 × 6) / 2 + 2 = 17.
            return ((machineNameHash + recordId) * (machineNameHash + recordId + 1) / 2) + recordId;
        }

        public static int GenerateEventGuid(string machineName, long recordId)
        {
            var machineNameHash = machineName.GetHashCode();
            var recordIdInt = (int)recordId;
            return ((machineNameHash + recordIdInt) * (machineNameHash + recordIdInt + 1) / 2) + recordIdInt;
        }
    }
}
