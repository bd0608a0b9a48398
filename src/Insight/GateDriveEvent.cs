/*
 * Holds a gate drive's fault counters as one GateDriveEvent per fault, with counts since reset and
 * since factory configuration. A summary object flags counters that rose between reads.
 * GateDrive.SetEvents builds a new summary for each read and calls DetectNewEvents against the
 * previous one. This lets the Occurred and Reset flags survive refreshes until they are cleared.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Insight
{
    public class GateDriveEvent
    {
        public string Name { get; private set; }
        public string LongName { get; private set; }
        public uint Count { get; private set; }
        public uint LifetimeCount { get; private set; }
        public bool Reset { get; set; }
        public bool Occurred { get; set; }

        public GateDriveEvent(string name, string long_name, uint count, uint lifetime_count)
        {
            Name = name;
            LongName = long_name;
            Count = count;
            LifetimeCount = lifetime_count;
            Reset = false;
        }

        /// <summary>
        /// Returns one CSV row in CSVHeader's column order (long name, count, lifetime count), with
        /// fields separated by a comma and a space.
        /// </summary>
        public string AsCSVLine()
        {
            return  LongName + ", " +
                    Count.ToString() + ", " +
                    LifetimeCount.ToString() + Environment.NewLine;
        }

        public static string CSVHeader()
        {
            return "Name, Count, Count Since Factory Configuration" + Environment.NewLine;
        }
    }

    public class GateDriveEventSummary
    {
        private List<GateDriveEvent> _events;
        public bool NewEventOccurred { get; private set; }

        public ReadOnlyCollection<GateDriveEvent> Events
        {
            // Returns a read-only wrapper over the same list rather than a copy, so flag changes
            // on its events show through it.
            get { return _events.AsReadOnly(); }
        }

        public GateDriveEventSummary(List<GateDriveEvent> events, bool new_events)
        {
            // Keeps the caller's list itself rather than a copy.
            _events = events;
            NewEventOccurred = new_events;
        }

        public void DetectNewEvents(ReadOnlyCollection<GateDriveEvent> old_events)
        {
            if (old_events != null)
            {
                foreach (GateDriveEvent oldev in old_events)
                {
                    // Events are matched by Name, and the old flags are copied across before the
                    // count is compared.
                    GateDriveEvent newev = _events.Find(g => g.Name == oldev.Name);
                    newev.Occurred = oldev.Occurred;
                    newev.Reset = oldev.Reset;

                    // For example, an old Count of 2 and a new Count of 4 marks the event as
                    // occurred. A new Count of 0 after a reset leaves the copied flag unchanged.
                    if (newev.Count > 0 && newev.Count != oldev.Count)
                    {
                        newev.Occurred = true;
                        NewEventOccurred = true;
                    }
                }
            }
        }

        public void ClearOccurrances()
        {
            foreach (GateDriveEvent ev in _events)
                ev.Occurred = false;

            NewEventOccurred = false;
        }

        public void ClearNewEventFlag()
        {
            NewEventOccurred = false;
        }

        /// <summary>
        /// Marks every event for reset and clears its new-fault marking; AreResetsPending then
        /// reports how many events are marked.
        /// </summary>
        public void ResetAll()
        {
            foreach (GateDriveEvent ev in _events)
                ev.Reset = true;

            ClearOccurrances();
        }

        public bool AreResetsPending (out int count)
        {
            count = 0;

            foreach (GateDriveEvent ev in _events)
                if (ev.Reset) {
                    count++;
                }

            return count > 0;
        }
    }
}
