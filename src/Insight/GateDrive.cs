/*
 * Keeps what the program knows about one gate drive. This covers identity and addresses, part
 * numbers, reset and lifecycle counters, boot state, configuration, the fault event summary and
 * the live measurements the user follows. Values arrive through the Set methods and property
 * setters, several of which accept only non-null or only first values, and GUI code reads them
 * back. Fault reports come out as a tagged GTK text buffer, plain text, CSV or a file. A
 * live-measurement reset travels either as a Reset flag on a resource's latest sample or through a
 * locked queue, and LiveMeasurementsToReset drains both.
 */
using System;
using System.Collections.Generic;
using Gtk;
using LanviVel;

namespace Insight
{
    public class GateDrive
    {
        private string _app_part_number;
        private string _bld_part_number;
        private string _pld_part_number;
        private string _product_code;
        private CoAP.SystemMode _mode;
        private string _wellknown_core;

        public uint PowerOnResets { get; private set; }
        public uint WatchdogResets { get; private set; }
        public uint SoftwareResets { get; private set; }
        public uint LowPowerResets { get; private set; }
        public uint RepeatedResets { get; private set; }
        public string LastReset { get; private set; }

        public int Index { get; private set; }
        public int PortNumber { get; private set; }
        public string HDLCAddress { get; private set; }
        public string IPv6Address { get; private set; }
        public string SerialNumber { get; private set; }

        public GateDriveConfig Config { get; private set; }
        public ulong LifeCycleCount { get; private set; }

        public bool LegacyProtoBuf { get; private set; }
        public CoAP.BootCause BootCause { get; private set; }
        public bool HasValidApp { get; private set; }
        public UFMFS FS { get; private set; }

        // Write-through items...
        public ResistorSettings rg_on { get; set; }
        public ResistorSettings rg_off { get; set; }
        public ResistorSettings rg_soft_off { get; set; }
        public ResistorSettings gate_emitter_caps { get; set; }
        public ResistorSettings high_vce_rg_off { get; set; }
        public string FriendlyName { get; set; }
        public bool FriendlyNameUpdated { get; set; }
        public bool Unsupported { get; set; }

        public string FSDumpFN { get; set; }
        public string FSLoadDumpFN { get; set; }

        public CoAPResourceDB ResourceDB{get; private set;}

        public CoAP.NalpMode NalpMode { get; set; }
        public CoAP.NalpMode RequestedNalpMode { get; set; }

        public bool NalpDisabled { get; set; }
        public bool RequestedNalpDisabled { get; set; }

        public int AdcHoldTime { get; set; }
        public int NewAdcHoldTime { get; set; }

        public bool FirmwareUpdated { get; set; }
        public bool SelectedinGUI { get; set; }

        public NTCLUT NtcLut { get; set; }
        public bool NtcLutUpdated { get; set; }

        /// <summary>
        /// This is FriendlyName when one is set, and otherwise SerialNumber, which is an empty
        /// string after construction until device info arrives.
        /// </summary>
        public string Name { get { return FriendlyName == null ? SerialNumber : FriendlyName; } }

        public bool InBootloader 
        {
            get
            {
                // True only in the two reprogramming modes. The setter is empty, so assignments to
                // it are ignored.
                return _mode == CoAP.SystemMode.Reprog || _mode == CoAP.SystemMode.ReprogLocked;
            }
            private set
            {
            }
        }

        /// <summary>
        /// Holds one entry per followed resource. Keys come from AddLiveMeasurement, and each
        /// value's sample is replaced by UpdateLiveMeasurement.
        /// </summary>
        private Dictionary<CoAPResource, LiveMeasurement> _live_measurements;

        public IEnumerable<CoAPResource> LiveMeasurements
        {
            get
            {
                // This is a lazy enumeration: changing the dictionary while a caller is still
                // enumerating throws InvalidOperationException.
                foreach (KeyValuePair<CoAPResource, LiveMeasurement> entry in _live_measurements)
                    yield return entry.Key;

                yield break;
            }
        }

        private object res_lock;
        private List<CoAPResource> _reset_resources;

        /// <summary>
        /// This is a consuming enumeration: each flag is cleared and the queue is emptied as items
        /// are read, so a reset is handed out once. A resource that is both flagged and queued, or
        /// queued twice, comes out more than once.
        /// </summary>
        public IEnumerable<CoAPResource> LiveMeasurementsToReset
        {
            get
            {
                foreach (KeyValuePair<CoAPResource, LiveMeasurement> entry in _live_measurements)
                    if (entry.Value.Params != null && entry.Value.Params.Reset)
                    {
                        // The flag is cleared before the item is yielded. If the caller stops
                        // enumerating early, flags on later entries stay set for the next pass.
                        entry.Value.Params.Reset = false;
                        yield return entry.Key;
                    }


                lock (res_lock)
                {
                    if (_reset_resources != null)
                    {
                        // The queue is copied and the field nulled under res_lock. Resources
                        // queued after this point start a new list and come out on a later
                        // enumeration.
                        List<CoAPResource> r = new List<CoAPResource>(_reset_resources);
                        _reset_resources = null;

                        foreach (CoAPResource res in r)
                            yield return res;
                    }
                }

                yield break;
            }
        }

        /// <summary>
        /// Returns true for any followed resource, even one with no sample yet. In that case
        /// nothing is flagged, so no reset is recorded.
        /// </summary>
        public bool ResetLiveMeasurement(CoAPResource r)
        {
            if (_live_measurements.ContainsKey(r))
            {
                CoAPCapParams p = _live_measurements[r].Params;
                if (p != null)
                    p.Reset = true;

                return true;
            }

            return false;
        }

        /// <summary>
        /// Queues a resource whether or not it is followed, taking the same res_lock that
        /// LiveMeasurementsToReset uses when it touches the list.
        /// </summary>
        public void ResetResource(CoAPResource r)
        {
            lock(res_lock)
            {
                if (_reset_resources == null)
                    _reset_resources = new List<CoAPResource> ();

                _reset_resources.Add(r);
            }
        }

        public string AppPartNumber
        {
            get { return _app_part_number; }
            // A null value is ignored, so a later reply that lacks a part number keeps the earlier
            // value. The other two part-number setters behave the same way.
            set
            {
                if (value != null)
                    _app_part_number = value;
            }
        }
        public string BldPartNumber
        {
            get { return _bld_part_number; }
            set
            {
                if (value != null)
                    _bld_part_number = value;
            }
        }
        public string PldPartNumber
        {
            get { return _pld_part_number; }
            set
            {
                if (value != null)
                    _pld_part_number = value;
            }
        }        
        public string ProductCode
        {
            get { return _product_code; }
            // The first non-null value wins, and later values are ignored.
            set
            {
                if (_product_code == null && value != null)
                    _product_code = value;
            }
        }
        public string WellKnownCore
        {
            get { return _wellknown_core; }
            set
            {
                // This is set once: the first non-null value also builds ResourceDB from the text
                // and this drive, and later values change neither.
                if (_wellknown_core == null && value != null)
                {
                    _wellknown_core = value;
                    ResourceDB = new CoAPResourceDB(_wellknown_core, this);
                }
            }
        }

        public bool ConfigUpdated { get; set; }
        public bool HasNoPhysicalConfig { get; set; }
        public bool HasEventSummary { get; set; }
        public GateDriveEventSummary EventSummary { get; private set; }

        

        public GateDrive()
        {
            // Starts with index and port 0 and empty address and serial strings. FS is still null
            // at this point, so no index is pushed to it.
            SetDeviceInfo(0, 0, "", "", "");

            SetDefaultProperties();
        }

        private void SetDefaultProperties()
        {
            ConfigUpdated = false;
            HasNoPhysicalConfig = false;
            HasEventSummary = false;
            Unsupported = false;

            _app_part_number = null;
            _bld_part_number = null;
            _pld_part_number = null;
            _product_code = null;

            SetResetCounters(0, 0, 0, 0, 0, "Unknown");
            LifeCycleCount = 0;

            LegacyProtoBuf = true;
            BootCause = CoAP.BootCause.Unknown;
            FS = null;
            
            rg_on = null;
            rg_off = null;
            rg_soft_off = null;
            high_vce_rg_off = null;
            FSDumpFN = null;
            FSLoadDumpFN = null;
            
            ResourceDB = null;
            AdcHoldTime = -1;
            
            // The dictionary and the lock are created here, and every live-measurement and
            // reset-queue member depends on them.
            _live_measurements = new Dictionary<CoAPResource, LiveMeasurement> ();
            res_lock = new object();
        }

        public void SetDeviceInfo(int index, int portnumber, string HDLCaddress, 
                                  string IPv6address, string serialnumber)
        {
            Index = index;
            // Keeps an attached file system's index in step with the drive's own index.
            if (FS != null)
                FS.ChangeIndex(Index);
            PortNumber = portnumber;
            HDLCAddress = HDLCaddress;
            IPv6Address = IPv6address;
            SerialNumber = serialnumber;
        }

        public void SetDeviceInfo(SCPI.DeviceInfoRequestResult rr)
        {
            SetDeviceInfo(rr.Index, rr.PortNumber, rr.HDLCAddress, rr.IPv6Address, rr.SerialNumber);
        }

        public bool SetConfig(GateDriveConfig config)
        {
            // A configuration is accepted only once PldPartNumber is known. Otherwise it is
            // dropped and the method returns false.
            if (_pld_part_number != null)
            {
                Config = config;
                ConfigUpdated = true;
                return true;
            }

            return false;
        }

        public void SetEvents(List<GateDriveEvent> events)
        {
            // On a refresh, the old summary's NewEventOccurred and per-event flags are carried
            // over, and then events whose count changed are marked. The first read starts with no
            // flags set.
            if(EventSummary != null)
            {
                GateDriveEventSummary old = EventSummary;
                EventSummary = new GateDriveEventSummary(events, old.NewEventOccurred);
                EventSummary.DetectNewEvents(old.Events);
            }
            else
                EventSummary = new GateDriveEventSummary(events, false);
        }

        public void SetEvents(SCPI.GetEvSummaryRequestResult rr)
        {
            SetEvents(rr.Events);
        }

        public void SetResetCounters(uint power_on, uint watchdog, uint software, 
                                     uint low_power, uint repeated, string last)
        {
            PowerOnResets = power_on;
            WatchdogResets = watchdog;
            SoftwareResets = software;
            LowPowerResets = low_power;
            RepeatedResets = repeated;
            LastReset = last;
        }

        public void SetLifeCycleCount(ulong count)
        {
            LifeCycleCount = count;
        }

        public void SetAppValid(bool valid)
        {
            HasValidApp = valid;
        }

        public void SetBootCause(CoAP.BootCause cause)
        {
            BootCause = cause;
        }

        public void SetSystemMode(CoAP.SystemMode mode)
        {
            _mode = mode;
        }

        public bool SetFS(UFMFS fs)
        {
            // Only the first file system is attached. Later calls return false and leave the
            // existing one in place.
            if (FS == null)
            {
                FS = fs;
                return true;
            }

            return false;
        }

        public void EventSummaryTextReport(TextBuffer buf)
        {
            // The buffer is cleared and the report written from its start. The "new_event" and
            // "italics" tags used below must already exist in the buffer's tag table.
            buf.Clear();
            TextIter iter = buf.StartIter;

            // This relies on EventSummary having been set through SetEvents whenever
            // HasEventSummary is true.
            if(HasEventSummary)
            {
                buf.Insert(ref iter, "Fault Report for Gate Drive Serial Number \"" + SerialNumber + "\"");
                if (FriendlyName != null)
                    buf.Insert(ref iter, " (" + FriendlyName + ")");
                buf.Insert(ref iter, ":" + Environment.NewLine + " " + Environment.NewLine);
                
                buf.Insert(ref iter, "Counts since last reset:" + Environment.NewLine);

                foreach (GateDriveEvent ev in EventSummary.Events)
                {
                    // Names are right-aligned in 27 columns and counts in 10 columns, so a
                    // 7-character name is preceded by 20 spaces.
                    buf.Insert(ref iter, String.Format("{0,27}: ", ev.LongName));
                    // Counts of events marked as new since connecting get the "new_event" tag. The
                    // lifetime counts further down are never tagged.
                    if (ev.Occurred)
                        buf.InsertWithTagsByName(ref iter, String.Format("{0,10}", ev.Count) + Environment.NewLine, new string[] { "new_event" });
                    else
                        buf.Insert(ref iter, String.Format("{0,10}", ev.Count) + Environment.NewLine);                   
            
                }

                buf.Insert(ref iter, Environment.NewLine + " " + Environment.NewLine +
                                     "Counts since factory configuration:" + Environment.NewLine);

                foreach (GateDriveEvent ev in EventSummary.Events)
                    buf.Insert(ref iter, String.Format("{0,27}: {1,10}", ev.LongName, ev.LifetimeCount) + Environment.NewLine);

                buf.Insert(ref iter, Environment.NewLine + "---" + Environment.NewLine);
                buf.Insert(ref iter, "New faults (i.e., those that have occured since connecting) are shown in ");
                buf.InsertWithTagsByName(ref iter, "red", new string[] { "new_event" });
                buf.Insert(ref iter, ", use the ");
                buf.InsertWithTagsByName(ref iter, "Clear New Faults", new string[] { "italics" });
                buf.Insert(ref iter, " button above to reset them back to black ");
                buf.Insert(ref iter, "(this won't reset the fault count).");
                
            }
            else
            {
                buf.Insert(ref iter, "This gate drive does not support fault report functionality.");
            }
        }

        /// <summary>
        /// Uses the same layout as the buffer version but without tags or the closing legend.
        /// </summary>
        public string EventSummaryTextReport()
        {
            string ret;

            if (HasEventSummary)
            {
                ret = "Fault Report for Gate Drive Serial Number \"" + SerialNumber + "\"";
                if (FriendlyName != null)
                    ret += " (" + FriendlyName + ")";

                ret += ":" + Environment.NewLine + " " + Environment.NewLine;

                ret += "Counts since last reset:" + Environment.NewLine;

                foreach (GateDriveEvent ev in EventSummary.Events)
                    ret += String.Format("{0,27}: {1,10}", ev.LongName, ev.Count) + Environment.NewLine;

                ret += Environment.NewLine + " " + Environment.NewLine +
                       "Counts since factory configuration:" + Environment.NewLine;

                foreach (GateDriveEvent ev in EventSummary.Events)
                    ret += String.Format("{0,27}: {1,10}", ev.LongName, ev.LifetimeCount) + Environment.NewLine;
            }
            else
            {
                ret = "This gate drive does not support fault report functionality.";
            }

            return ret;
        }

        public string EventSummaryCSVReport()
        {
            string ret;

            if (HasEventSummary)
            {
                // Produces a header row followed by one AsCSVLine row per event. Without fault
                // support, the result is the plain message rather than CSV.
                ret = GateDriveEvent.CSVHeader();

                foreach (GateDriveEvent ev in EventSummary.Events)
                    ret += ev.AsCSVLine();
            }
            else
            {
                ret = "This gate drive does not support fault report functionality.";
            }

            return ret;
        }

        public bool EventSummaryToTextFile(string filename)
        {
            return EventSummaryToFile(filename, true);
        }

        public bool EventSummaryToCsvFile(string filename)
        {
            return EventSummaryToFile(filename, false);
        }

        private bool EventSummaryToFile(string filename, bool do_plain_text)
        {
            try
            {
                // FileMode.Create overwrites any existing file with the same name.
                using (System.IO.StreamWriter file = new System.IO.StreamWriter(new System.IO.FileStream(filename,
                                                                                  System.IO.FileMode.Create)))
                {
                    string report = do_plain_text ? EventSummaryTextReport() : EventSummaryCSVReport();

                    file.Write(report);
                    file.Close();
                }
            }
            catch (Exception e)
            {
                // Any failure, including one while building the report, is logged and rethrown as
                // FileAccessException, so this method never returns false.
                Console.WriteLine (e.Message + "\n Cannot create file.");
                throw new FileAccessException(e.Message);
            }

            return true;
        }

        public bool AddLiveMeasurement(CoAPResource r)
        {
            if (!_live_measurements.ContainsKey(r))
            {
                // A new entry has no sample until UpdateLiveMeasurement is called. Adding a
                // resource that is already followed returns false and keeps its existing data.
                LiveMeasurement meas = new LiveMeasurement(r, 1000, false);
                _live_measurements.Add(r, meas);

                return true;
            }

            return false;
        }

        public bool RemoveLiveMeasurement(CoAPResource r)
        {
            if (_live_measurements.ContainsKey(r))
            {
                // Removing a resource does not drop a reset already queued for it by
                // ResetResource.
                _live_measurements.Remove(r);
                return true;
            }

            return false;
        }

        public bool UpdateLiveMeasurement(CoAPResource r, CoAPCapParams p)
        {
            if (_live_measurements.ContainsKey(r))
            {
                _live_measurements[r].Update(p);
                return true;
            }

            return false;
        }


        public bool GetLiveMeasurement(CoAPResource r, out CoAPCapParams p)
        {
            if (_live_measurements.ContainsKey(r))
            {
                // Params can still be null here when no sample has arrived, even though the method
                // returns true.
                p = _live_measurements[r].Params;
                return true;
            }

            p = null;
            return false;
        }

        public void RemoveAllLiveMeasurements()
        {
            // Only the followed set is cleared; resources queued by ResetResource stay queued.
            _live_measurements.Clear();
        }
    }

    public class LiveMeasurement
    {
        /// <summary>
        /// Holds the latest sample, which is null until the first Update.
        /// </summary>
        public CoAPCapParams Params { get; private set; }

        private readonly CoAPResource _resource;

        public LiveMeasurement(CoAPResource resource, int max_samples, bool filter_series)
        {
            Params = null;
            _resource = resource;
        }

        public void Update(CoAPCapParams p)
        {
            // The caller's p is changed in place: its trend and Reset are overwritten before it
            // becomes the current sample.
            p.ValueTrend = CoAPCapParams.Trend.None;
            
            if (Params != null && Params.CurrentValue.Valid && p.CurrentValue.Valid)
            {
                // For example, a previous value of 10 and a new value of 7 give Down. Equal
                // values, or an invalid value on either side, leave the trend as None.
                if (Params.CurrentValue.Value > p.CurrentValue.Value)
                    p.ValueTrend = CoAPCapParams.Trend.Down;
                else if (Params.CurrentValue.Value < p.CurrentValue.Value)
                    p.ValueTrend = CoAPCapParams.Trend.Up;
            }

            // A reset asked for while this sample was being read still waits for the worker.
            p.Reset = Params != null && Params.Reset;
            Params = p;
        }

    }
}
