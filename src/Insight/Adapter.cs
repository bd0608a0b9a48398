/*
 * Drives one adapter over a SCPI connection: the public methods called from the GUI only set
 * request flags, fill queues or record settings, and one background worker thread does all traffic
 * with the adapter. The worker waits for Connect to ask for a connection, configures the adapter
 * (reset, identity, ports, part number, release and network) and then loops. Each pass serves
 * upgrades first, then device scans, queued gate drive writes and reads, and periodic event,
 * measurement and clock refreshes, and at most one pulse, network or port request. Each scan
 * builds the gate drive list anew under a lock object and reuses the objects of drives whose IPv6
 * address is seen again. When a sync step, port setup or period write returns false, or scans and
 * event reads fail three times running, the loop raises a reset event and the worker goes back to
 * waiting; Disconnect lets the worker end and clears the state.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net;
using System.Threading;
using System.Xml;
using System.Xml.Serialization;
using Gtk;
using LanviVel;
using LanviVel.PWM;
using System.Diagnostics;
using System.IO;

namespace Insight {

    /// <summary>
    /// Public members run on the GUI thread while CommsWorker runs on its own thread. Flags set
    /// here are plain bools that the worker reads on each pass. The queues are guarded by locking
    /// the list objects themselves, but the gate drive list has a separate lock object because
    /// ScanDevices replaces the list instead of editing it.
    /// </summary>
    public class Adapter
    {
        #region Fields

        //SCPI connection to adapter.
        private SCPI.Connection _con;

        //Whether to connect on next loop of comms worker.
        private bool _attempt_connection;

        //Whether to auto-scan for devices.
        private bool _auto_scan_enable;

        //worker thread handles all communication to adapter.
        private Thread CommsWorkerThread;

        //Whether to reconfigure network and reset adapter.
        private bool _setup_ports;

        //gd objects representing all gate drives on this adapter
        private List<GateDrive> _gatedrives;

        //guards the gate drive list
        private object _gatedrives_lock;

        //ports configured on the adapter
        private List<Port> _ports;

        //pulse objects representing pulse outputs on the adapter.
        private List<Pulse> _pulses;

        //whether to scan for events automatically
        private bool _auto_refresh_events;

        //pulse enable signals marked for disablement..
        private bool[] _pulse1_disabled;
        /// <summary>
        /// Indexed by port ID and sized to the port count when the adapter is configured.
        /// ConfigurePulses sets an entry once it has written a zero width for that channel, so the
        /// zero is not sent again on later passes, and clears it when the channel is written again.
        /// </summary>
        private bool[] _pulse2_disabled;

        //gate drives marked for full rescan
        private List<GateDrive> _refresh_ev_list;
        /// <summary>
        /// Drives whose live measurements SyncParams reads next; while measurements are requested,
        /// each worker pass adds every drive that has a ResourceDB, and SyncParams empties the
        /// list.
        /// </summary>
        private List<GateDrive> _refresh_params_list;

        //gate drives marked for info rescan
        private List<int> _refresh_info_list;

        //whether to scan for new gate drives
        private bool _scan_devices;

        //whether to reconfigure all pulses
        private bool _config_pulses;

        //whether to enable pulses
        private bool _enable_pulses;

        //the pulse mode currently requested
        private LanviVel.PWM.Config.Mode _pulse_mode;

        //whether to disable pulses
        private bool _disable_pulses;

        //Whether to refresh the adapter change-able info.
        private bool _refresh_adapter_info;

        //time between pulses
        private double _pulse_period_s;

        //whether to reconfigure pulse period
        private bool _req_pulse_period;

        //whether to reconfigure network
        private bool _config_net;

        //whether dhcp requested for network
        private bool _netcfg_use_dhcp;

        //static ip settings requested for network
        private IPAddress _netcfg_ipaddr;
        private IPAddress _netcfg_netmask;
        private IPAddress _netcfg_gw;

        //whether live measurements are requested
        private bool _req_measurements;

        //path to the currently requested firmware package for adapter
        private string _adapter_upgrade_pkg_fn;

        //gate drives that have been queue for upgrading
        private List<GateDrive> _gd_upgrade_list;

        //path to the currently requested firmware package for gate drives
        private string _gd_upgrade_pkg_fn;

        #endregion //fields

        /// <summary>
        /// The identity values are filled by GetID, GetPartNumber and GetRelease during adapter
        /// configuration and set back to null by Disconnect.
        /// </summary>
        public string Manufacturer
        {
            get;
            private set;
        }
        public string Model
        {
            get;
            private set;
        }
        public string Serial
        {
            get;
            private set;
        }
        /// <summary>
        /// Stays at Constants.InvalidSCPIVersion until GetID succeeds. GetID stores the reported
        /// value even when it is below the minimum, which lets the worker tell old firmware apart
        /// from a failed query. Several requests are sent only from a given version on.
        /// </summary>
        public double SCPIVersion
        {
            get;
            private set;
        }
        public string Release
        {
            get;
            private set;
        }
        public string PartNumber
        {
            get;
            private set;
        }
        /// <summary>
        /// Number of ports the adapter reports; SetupPorts builds one Port for each index from 0 to
        /// PortCount - 1, and the pulse list is sized from the ports that were set up.
        /// </summary>
        public int PortCount
        {
            get;
            private set;
        }
        /// <summary>
        /// Set first to the count the adapter reports and then, at the end of a scan, to the number
        /// of drives kept, which is smaller when some drives fail to answer.
        /// </summary>
        public int DeviceCount
        {
            get;
            private set;
        }
        /// <summary>
        /// Read only from MinSCPIInstancesVersion on; a value above 1 makes the worker raise a
        /// warning that other configurators control the adapter.
        /// </summary>
        public int SCPIInstances
        {
            get;
            private set;
        }
        /// <summary>
        /// When set, the worker skips scans and all gate drive syncs, and ports are set up with the
        /// COAP protocol instead of HDLC; a change through EnableCompatiblityMode queues a port
        /// setup.
        /// </summary>
        public bool CompatibilityMode
        {
            get;
            private set;
        }
        /// <summary>
        /// Selects the Gateway pair configuration for ports instead of Single; a change queues a
        /// port setup in the same way as CompatibilityMode.
        /// </summary>
        public bool GatewayMode
        {
            get;
            private set;
        }
        /// <summary>
        /// Addresses the adapter uses now, as read by GetNetStatus; they keep their old values when
        /// that read fails.
        /// </summary>
        public IPAddress ActualIPAddress
        {
            get;
            private set;
        }
        public IPAddress ActualNetMask
        {
            get;
            private set;
        }
        public IPAddress ActualDefGateway
        {
            get;
            private set;
        }
        public bool NetCfgUseDHCP
        {
            get;
            private set;
        }
        public IPAddress NetCfgIPAddress
        {
            get;
            private set;
        }
        public IPAddress NetCfgNetMask
        {
            get;
            private set;
        }
        public IPAddress NetCfgDefGateway
        {
            get;
            private set;
        }
        /// <summary>
        /// Last data parsed by LoadPulsesFromFile. Its pd list is emptied while the pulses are
        /// applied, and the combo and master/slave data are left for the caller.
        /// </summary>
        public SavedPulseInfo LoadedPulseInfo
        {
            get;
            private set;
        }

        #region gui-driven

        /// <summary>
        /// Default time between automatic device scans; the constructor replaces it with a value
        /// stored under _rescan_override_key when that value parses as an int.
        /// </summary>
        const int _default_rescan_interval_ms = 3000;
        private int _rescan_interval_ms;
        const string _rescan_override_key = "Device Scan Override";
        /// <summary>
        /// Time since the last GUI activity. UserIsIdle treats more than 5000 ms as idle, and
        /// automatic scans run only then, so a scan does not start while the user is working.
        /// </summary>
        private Stopwatch _gui_active_sw;
        /// <summary>
        /// Time since the last scan ended: the worker resets it before each scan and starts it
        /// again afterwards, so the interval is counted from the end of a scan, not from its start.
        /// </summary>
        private Stopwatch _rescan_devices_sw;
        /// <summary>
        /// Time since event summaries were last read. The worker stops and zeroes it when it queues
        /// all drives, and SyncEvSummaries starts it again on each of its exits, so the next 2000
        /// ms count begins once the reads are done.
        /// </summary>
        private Stopwatch _refresh_events_sw;
        /// <summary>
        /// Drives the periodic clock sync: 60000 ms is 60 s between SyncRTCs calls.
        /// </summary>
        private Stopwatch _sync_rtcs_sw;
        /// <summary>
        /// Also used as the per-request timeout of the default device info reads.
        /// </summary>
        private const int _refresh_ev_interval_ms = 2000;
        private const int _refresh_measurements_interval_ms = 0;
        private const int _sync_rtcs_interval_ms = 60000;

        /// <summary>
        /// Starts with empty lists, every request flag clear, no pulse mode and a period of -1, so
        /// the first PulsePeriodRequest always counts as a change. The GUI activity clock starts at
        /// once, so the user counts as active for the first 5000 ms. The rescan interval is 3000 ms
        /// unless the stored override parses as an int: an override of "10000" gives 10 s between
        /// automatic scans, while "abc" is only logged and 3000 is kept.
        /// </summary>
        public Adapter()
        {
            _ports = new List<Port>();
            _gatedrives = new List<GateDrive>();
            _pulses = new List<Pulse>();

            _refresh_ev_list = new List<GateDrive>();
            _refresh_params_list = new List<GateDrive>();

            _refresh_info_list = new List<int>();
            _gd_upgrade_list = new List<GateDrive>();

            _gui_active_sw = new Stopwatch();
            _gui_active_sw.Start();

            _rescan_devices_sw = new Stopwatch();

            _refresh_events_sw = new Stopwatch();

            _sync_rtcs_sw = new Stopwatch();

            _config_pulses = false;
            _enable_pulses = false;
            _disable_pulses = false;
            _req_pulse_period = false;
            _pulse_mode = Config.Mode.Disabled;
            _pulse_period_s = -1;

            _adapter_upgrade_pkg_fn = null;

            SCPIVersion = Constants.InvalidSCPIVersion;

            _config_net = false;

            _refresh_adapter_info = false;

            _gatedrives_lock = new object();

            _setup_ports = false;

            CompatibilityMode = false;

            GatewayMode = false;

            _req_measurements = false;

            _rescan_interval_ms = _default_rescan_interval_ms;
            string rescan_override;
            // Registry.ReadKey fills rescan_override; a null or empty result leaves the default in
            // place.
            Registry.ReadKey(_rescan_override_key, out rescan_override);
            if (!string.IsNullOrEmpty(rescan_override))
            {
                int ovr_rescan_interval_ms;
                if(int.TryParse(rescan_override, out ovr_rescan_interval_ms))
                {
                    Console.WriteLine("Found override for device scan interval: " + ovr_rescan_interval_ms + "ms");
                    _rescan_interval_ms = ovr_rescan_interval_ms;
                }
                else
                {
                    Console.WriteLine("Override string \"" + rescan_override + "\" - is not valid int32!");
                }

            }
            else
            {
                Console.WriteLine("Device override ley \"Device Scan Override\" not found");
            }
        }

        #endregion

        #region getters

        /// <summary>
        /// AsReadOnly wraps the list that exists at the time of the call. ScanDevices swaps in a
        /// new list, so a wrapper kept from before a scan goes on showing the old drives. The lock
        /// covers only taking the wrapper, not later reads through it.
        /// </summary>
        public ReadOnlyCollection<GateDrive> GateDrives
        {
            get
            {
                lock (_gatedrives_lock)
                {
                    return _gatedrives.AsReadOnly();
                }
            }
        }
        /// <summary>
        /// Not locked; the worker rebuilds this list during adapter configuration when its size
        /// differs from the port count.
        /// </summary>
        public ReadOnlyCollection<Pulse> Pulses
        {
            get
            {
                return _pulses.AsReadOnly();
            }
        }
        #endregion

        #region Connect/Disconnect
        /// <summary>
        /// Returns false when no connection has been set. Otherwise starts the worker if there is
        /// none, and, only when the link reports disconnected, turns event auto-refresh on, turns
        /// auto-scan off and sets _attempt_connection, which the worker's wait loop polls every 100
        /// ms. The worker is started before the flag is set because StartCommsWorker clears the
        /// flag. The result is that flag, so it is false when the link is already up and no attempt
        /// is pending.
        /// </summary>
        public bool Connect()
        {
            if (_con == null)
            {
                return false;
            }

            if (CommsWorkerThread == null)
            {
                StartCommsWorker();
            }
            if (_con.IsDisconnected())
            {
                _auto_refresh_events = true;
                _auto_scan_enable = false;
                _attempt_connection = true;
            }

            return _attempt_connection;
        }
        /// <summary>
        /// Returns true at once when there is no connection. Otherwise lets the worker end, closes
        /// the link if it is still open, empties the drive list and the event and measurement
        /// queues, and puts the pulses, request flags and identity back to their starting values,
        /// so the next connection starts fresh.
        /// </summary>
        public bool Disconnect()
        {
            if (_con == null)
            {
                return true;
            }
            if (CommsWorkerThread != null && CommsWorkerThread.IsAlive)
            {
                // Mono can lose an abort that lands in a blocking read, so the worker is let go
                // first to end at its next pass, and aborted only if it is still busy after that.
                Thread worker = CommsWorkerThread;
                // Clearing the field first is what tells the worker it is no longer current: its
                // loops compare Thread.CurrentThread with CommsWorkerThread and return once the
                // two differ. Join then waits up to 2000 ms for that to happen.
                CommsWorkerThread = null;
                if (!worker.Join(2000))
                {
                    worker.Abort();
                }
            }
            if (!_con.IsDisconnected())
            {
                _con.Disconnect();
            }
            lock (_gatedrives_lock)
            {
                _gatedrives.Clear();
            }
            lock (_refresh_ev_list)
            {
                _refresh_ev_list.Clear();
            }

            lock (_refresh_params_list)
            {
                _refresh_params_list.Clear();
            }

            // Sets every pulse to disabled with a 500000 µs period, which is the 0.5 s given to
            // _pulse_period_s below. ClearPulses also raises _config_pulses and _req_pulse_period;
            // both flags are cleared right after, so only the local Pulse objects change and
            // nothing is queued for the adapter.
            ClearPulses(500000);

            _scan_devices = false;
            _config_pulses = false;
            _enable_pulses = false;
            _disable_pulses = false;
            _req_pulse_period = false;

            _adapter_upgrade_pkg_fn = null;

            _pulse_mode = Config.Mode.Disabled;
            _pulse_period_s = 0.5;

            Manufacturer = null;
            Model = null;
            Serial = null;
            SCPIVersion = Constants.InvalidSCPIVersion;
            Release = null;
            PartNumber = null;
            PortCount = 0;
            DeviceCount = 0;

            return true;
        }
        /// <summary>
        /// True only when a connection is set and it reports being connected; it does not tell
        /// whether the adapter has been configured.
        /// </summary>
        public bool IsConnected()
        {
            return _con != null && _con.IsConnected();
        }
        /// <summary>
        /// Clears _attempt_connection before the thread starts, so the new worker waits for a fresh
        /// request; callers set the flag afterwards when they want a connect. The worker runs at
        /// above-normal priority.
        /// </summary>
        private void StartCommsWorker()
        {
            CommsWorkerThread = new Thread(this.CommsWorker);
            _attempt_connection = false;
            CommsWorkerThread.Priority = ThreadPriority.AboveNormal;
            CommsWorkerThread.Start();
        }
        #endregion

        #region Public stateless methods


        /// <summary>
        /// Also restarts the scan clock, so the first automatic scan after enabling comes one full
        /// interval later, 3000 ms with the default interval.
        /// </summary>
        public void AutoScan(bool enable)
        {
            Console.WriteLine("Autoscan " + (enable ? "Enabled!" : "Disabled!"));
            _auto_scan_enable = enable;
            _rescan_devices_sw.Restart();
        }
        /// <summary>
        /// Restarting the clock delays the first automatic refresh by the 2000 ms interval.
        /// </summary>
        public void AutoRefreshEvents(bool enable)
        {
            Console.WriteLine("Auto refresh events " + (enable ? "Enabled!" : "Disabled!"));
            _auto_refresh_events = enable;
            _refresh_events_sw.Restart();
        }
        public bool AutoScanActive()
        {
            return _auto_scan_enable;
        }
        /// <summary>
        /// Only a real change queues a port setup, and the worker then reapplies the protocol and
        /// pair settings. While that setup is pending, scans and drive syncs are skipped.
        /// </summary>
        public void EnableCompatiblityMode(bool enable)
        {
            if (enable != CompatibilityMode)
            {
                CompatibilityMode = enable;
                _setup_ports = true;
            }
        }

        public void EnableGatewayMode(bool enable)
        {
            if(enable != GatewayMode)
            {
                GatewayMode = enable;
                _setup_ports = true;
            }
        }

        /// <summary>
        /// Logs and stores the value only on a change; the worker reads the flag on each pass.
        /// </summary>
        public void AutoRefreshMeasurements(bool enable)
        {
            if (_req_measurements != enable)
            {
                Console.WriteLine("Auto refresh measurements " + (enable ? "Enabled!" : "Disabled!"));
                _req_measurements = enable;
            }
        }
        /// <summary>
        /// Accepts a package only when none is pending and returns false otherwise. The worker sees
        /// the path at the top of its next pass, and Upgrade clears it whether the upgrade succeeds
        /// or fails.
        /// </summary>
        public bool AdapterUpgrade(String pkg_fn)
        {
            if (_adapter_upgrade_pkg_fn == null)
            {
                _adapter_upgrade_pkg_fn = pkg_fn;
                return true;
            }
            return false;
        }
        /// <summary>
        /// Only one drive upgrade can be queued at a time; a request made while one is pending, or
        /// for an index with no drive, is refused with false.
        /// </summary>
        public bool UpgradeGD(String pkg_fn, int idx)
        {
            lock (_gd_upgrade_list)
            {
                if (_gd_upgrade_list.Count == 0)
                {
                    if (idx < _gatedrives.Count)
                    {
                        _gd_upgrade_pkg_fn = pkg_fn;
                        lock (_gatedrives_lock)
                        {
                            _gd_upgrade_list.Add(_gatedrives[idx]);
                        }
                        return true;
                    }
                }
            }

            return false;
        }
        /// <summary>
        /// Builds an AdapterUpdate only to read the release string from the package; the upgrade
        /// itself is not queued. Runs on the caller's thread with the current connection.
        /// </summary>
        public bool AdapterUpgradeInfo(String pkg_fn, out string release)
        {
            AdapterUpdate au = new AdapterUpdate(_con, pkg_fn);
            return au.Release(out release);
        }
        /// <summary>
        /// Reads the release string of a gate drive package; the update object is built for drive
        /// index 0 only so that Release can be called, and no upgrade is queued.
        /// </summary>
        public bool GDUpgradeInfo(String pkg_fn, out string release)
        {
            int idx = 0;
            GateDriveUpdate gdu = new GateDriveUpdate(_con, idx, pkg_fn);
            return gdu.Release(out release);
        }
        /// <summary>
        /// Queues a switch to DHCP. Both overloads refuse, returning false, while an earlier
        /// network request is still pending; the worker clears the flag after sending the request.
        /// </summary>
        public bool ConfigNetwork()
        {
            if (_config_net == false)
            {
                _netcfg_use_dhcp = true;
                _config_net = true;
                return true;
            }
            return false;
        }
        /// <summary>
        /// Queues a static address setting. The addresses stay in the _netcfg fields until the
        /// worker sends them, and DoNetConfig copies them into the NetCfg properties only when the
        /// adapter accepts them.
        /// </summary>
        public bool ConfigNetwork(IPAddress ipaddr, IPAddress netmask, IPAddress gw)
        {
            if (_config_net == false)
            {
                _netcfg_use_dhcp = false;
                _netcfg_ipaddr = ipaddr;
                _netcfg_netmask = netmask;
                _netcfg_gw = gw;
                _config_net = true;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Three cases: null disconnects and drops the connection; when there is no connection or
        /// no worker, the new one is taken and a worker started without a disconnect; otherwise the
        /// old connection is disconnected first. Setting a connection starts the worker but does
        /// not connect; Connect must still be called to raise _attempt_connection.
        /// </summary>
        public bool SetConnection(SCPI.Connection con)
        {
            if (con == null)
            {
                Console.WriteLine("Clearing existing connection!");
                if (Disconnect() == false)
                {
                    _con = null;
                    return false;
                }
                _con = null;
                return true;
            }
            if (_con == null || CommsWorkerThread == null)
            {
                _con = con;
                StartCommsWorker();
                return true;

            }

            Console.WriteLine("Killing existing connection!");
            if (Disconnect() == true)
            {
                _con = con;
                StartCommsWorker();
                return true;
            }
            Console.WriteLine("Couldn't start new connection!");
            return false;
        }
        public SCPI.Connection GetConnection()
        {
            return _con;
        }
        /// <summary>
        /// The worker clears the flag and scans on its next pass, unless compatibility mode is on
        /// or a port setup is pending.
        /// </summary>
        public void ScanDevicesRequest()
        {
            _scan_devices = true;
        }

        /// <summary>
        /// Queues a write only when the value differs, and since the constructor starts at -1 the
        /// first request always queues. ConfigurePulsePeriod sends this value for index 0.
        /// </summary>
        public void PulsePeriodRequest(double period_s)
        {
            if (_pulse_period_s != period_s)
            {
                _pulse_period_s = period_s;
                _req_pulse_period = true;
            }
        }
        public void ConfigurePulsesRequest()
        {
            _config_pulses = true;
        }
        /// <summary>
        /// Stores the mode and queues the enable. The worker checks the enable flag before the
        /// disable flag and clears both, so when both are pending the enable wins and the disable
        /// is dropped.
        /// </summary>
        public void EnablePulses(Config.Mode mode)
        {
            _pulse_mode = mode;
            _enable_pulses = true;
        }
        public void DisablePulses()
        {
            _disable_pulses = true;
        }

        /// <summary>
        /// Builds a SavedPulseInfo from the combo boxes (their entries and active index), from the
        /// parameters of the pulses read through PIAdapter.Instance rather than this object, and
        /// from the master and slave lists, then writes it as XML. Any exception while opening or
        /// writing the file is logged and gives false.
        /// </summary>
        public bool SavePulsesToFile(string filename, Gtk.ComboBox[] cbs, List<int> pulse_masters, List<int>[] master_slaves)
        {
            XmlSerializer xs = new XmlSerializer(typeof(SavedPulseInfo));
            SavedPulseInfo spi = new SavedPulseInfo();
            spi.pd = new List<PulseData>();
            spi.combos = new List<SavedComboInfo>();

            foreach (Gtk.ComboBox cb in cbs)
            {
                SavedComboInfo sci = new SavedComboInfo();
                sci.entries = LanviVel.PWM.ComboBox.GetEntries(cb);
                sci.active = cb.Active;
                spi.combos.Add(sci);
            }

            foreach (Pulse p in Insight.PIAdapter.Instance.Pulses)
            {
                spi.pd.Add(p.GetPulseParams());
            }

            spi.pulse_masters = pulse_masters;
            spi.master_slaves = new List<List<int>>();
            // The slave lists are copied into new lists, while pulse_masters is stored as the
            // caller's own list.
            for (int i = 0; i < master_slaves.Length; ++i)
            {
                List<int> ms = new List<int>();
                foreach (int slave in master_slaves[i])
                {
                    ms.Add(slave);
                }
                spi.master_slaves.Add(ms);
            }

            try
            {
                using (TextWriter tw = new StreamWriter(filename))
                {
                    xs.Serialize(tw, spi);
                    tw.Close();
                    return true;
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("pulse to file: caught exception: " + e);
                return false;
            }
        }

        /// <summary>
        /// Parses the file with DTD processing prohibited and no XmlResolver, so no DTD is read and
        /// no external resource is fetched. LoadedPulseInfo is set as soon as parsing works, even
        /// if the count check below then fails. When the saved count equals the count of
        /// PIAdapter.Instance pulses, each pulse takes the current first entry, which is then
        /// removed, so pulse k gets entry k; a pulse config and a period write are then queued. A
        /// mismatch returns false and leaves the pulses alone; a file or parse exception is logged
        /// and returns false.
        /// </summary>
        public bool LoadPulsesFromFile(string filename)
        {
            XmlSerializer xs = new XmlSerializer(typeof(SavedPulseInfo));
            try
            {
                using (TextReader tr = new StreamReader(filename))
                using (XmlReader xr = XmlReader.Create(tr, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null }))
                {
                    LoadedPulseInfo = (SavedPulseInfo)xs.Deserialize(xr);
                    tr.Close();

                    if (LoadedPulseInfo.pd.Count == Insight.PIAdapter.Instance.Pulses.Count)
                    {
                        foreach (LanviVel.PWM.Pulse p in Insight.PIAdapter.Instance.Pulses)
                        {
                            p.SetPulseParams(LoadedPulseInfo.pd[0]);
                            LoadedPulseInfo.pd.Remove(LoadedPulseInfo.pd[0]);
                        }

                        _config_pulses = true;
                        _req_pulse_period = true;
                        return true;
                    }
                    return false;
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("pulse from file: caught exception: " + e);
                return false;
            }
        }

        /// <summary>
        /// Applies ClearPulse to each pulse in this object's list; with no pulses, no request is
        /// queued.
        /// </summary>
        public void ClearPulses(double period_us)
        {
            foreach (LanviVel.PWM.Pulse p in _pulses)
            {
                ClearPulse(p, period_us);
            }
        }
        /// <summary>
        /// Replaces the pulse's parameters with a disabled pulse whose offsets and on times are
        /// zero and whose period is period_us, then queues a pulse config and a period write.
        /// </summary>
        public void ClearPulse(LanviVel.PWM.Pulse p, double period_us)
        {
            Console.WriteLine("clear pulse period is " + period_us);
            PulseData pd = new PulseData();
            pd.Type = Pulse.Type.Disabled;
            pd.StartOffset_us = 0;
            pd.Offset1_us = 0;
            pd.Offset2_us = 0;
            pd.OnTime1_us = 0;
            pd.OnTime2_us = 0;
            pd.Period_us = period_us;
            p.SetPulseParams(pd);
            _config_pulses = true;
            _req_pulse_period = true;
        }

        /// <summary>
        /// Queues one drive's event summary only when the index is inside the current list and the
        /// drive has event summaries; a drive already queued is not added again.
        /// </summary>
        public void RefreshEvSummary(int idx)
        {
            if (idx < _gatedrives.Count)
            {
                GateDrive gd = _gatedrives[idx];
                if (gd.HasEventSummary)
                {
                    lock (_refresh_ev_list)
                    {
                        if (!_refresh_ev_list.Contains(gd))
                        {
                            _refresh_ev_list.Add(gd);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Sets the flag once; the worker then reads network status and the instance count and
        /// raises AdapterInfo_CHANGED or AdapterInfo_FAILED.
        /// </summary>
        public void RefreshAdapterInfo()
        {
            if (!_refresh_adapter_info)
            {
                _refresh_adapter_info = true;
            }
        }
        /// <summary>
        /// The index is checked here against the port count, not the drive list; when the worker
        /// handles it, GetDeviceInfo(int, bool) checks it against the drive list and returns false
        /// for an index past the end. An index already queued is not added again.
        /// </summary>
        public void RefreshGDInfo(int idx)
        {
            lock (_refresh_info_list)
            {
                if (idx < _ports.Count && _refresh_info_list.Contains(idx) == false)
                {
                    _refresh_info_list.Add(idx);
                }
            }
        }

        /// <summary>
        /// Restarts the activity clock; for the next 5000 ms UserIsIdle is false and automatic
        /// scans wait.
        /// </summary>
        public void UserActiveOnGUI()
        {
            Console.WriteLine("User active!");
            _gui_active_sw.Restart();
        }
        #endregion

        #region Local properties
        /// <summary>
        /// Idle means more than 5000 ms since construction or the last UserActiveOnGUI call.
        /// </summary>
        private bool UserIsIdle()
        {
            return _gui_active_sw.ElapsedMilliseconds > 5000;
        }
        #endregion

        #region worker
        /// <summary>
        /// Runs for the life of one worker thread. The outer loop begins each connection with no
        /// ports; the first inner loop waits for a connect request and tries again on each new
        /// request until Connect succeeds. Once connected, the adapter is configured unless the
        /// link is a bootloader or console link, and then the pass loop runs until a failure breaks
        /// it or the thread is let go. A broken loop raises AdapterComms_RESET and the worker goes
        /// back to waiting for the next request.
        /// </summary>
        private void CommsWorker()
        {
            bool stay_in_bld;
            // Counts failed scans and event reads in a row. The test comms_failures++ == 2 is true
            // on the third failure (values 0, 1, then 2), and any success sets the count back to
            // 0.
            int comms_failures = 0;
            while (true)
            {
                Console.WriteLine("CommsWorker: Reset");
                // SetupPorts rebuilds the ports during configuration, so the old list is emptied
                // first, and a scan request left over from the last connection is dropped.
                _ports.Clear();
                _scan_devices = false;
                Console.WriteLine("Product database pre-load: " + GateDriveConfigFactory.DescrsDescription());

                while (true)
                {
                    while (!_attempt_connection)
                    {
                        // A worker that Disconnect has let go ends here.
                        if (Thread.CurrentThread != CommsWorkerThread)
                        {
                            return;
                        }
                        Thread.Sleep(100);
                    }
                    Console.WriteLine("CommsWorker: awoken");
                    // The flag is cleared before connecting, so a failed attempt waits for a new
                    // request instead of retrying at once.
                    _attempt_connection = false;
                    if (_con.Connect())
                    {
                        break;
                    }
                    Console.WriteLine("CommsWorker: Eeek - couldn't connect");
                }
                Console.WriteLine("CommsWorker: connected!");
                // On a bootloader or console link the adapter is not configured, and the pass loop
                // then serves only upgrade requests.
                stay_in_bld = _con.IsConnectedBLD() || _con.IsConnectedConsole();
                bool adapter_usable = true;

                if (!stay_in_bld)
                {
                    if (ConfigAdapter() == false)
                    {
                        //firmware too old: stay connected so the adapter can be upgraded
                        stay_in_bld = SCPIVersion != Constants.InvalidSCPIVersion && SCPIVersion < Constants.MinSCPIVersion;
                        // A valid version below the minimum keeps the link for an upgrade. Any
                        // other configuration failure, including a failed ID query, marks the
                        // adapter unusable, so the pass loop is skipped and the worker resets.
                        if (stay_in_bld)
                        {
                            Console.WriteLine("SCPI version too old!");
                            Event.RaiseEvent(Event.Values.Require_DfltFirmware, "The adapter firmware needs to be upgraded for use with\nthis version of the Power Insight Configurator." + "\n\nThe SCPI version (v" + SCPIVersion + ") is older than that required (v" + Constants.MinSCPIVersion + ").\n");
                        }
                        else
                        {
                            adapter_usable = false;
                        }
                    }
                    else
                    {
                        // Firmware between the minimum and the default version works, but an
                        // upgrade is offered.
                        if (SCPIVersion < Constants.DfltSCPIVersion)
                        {
                            String msg = "There is newer firmware available for your adapter." +
                            "\n\nWhilst your adaper will continue to work, we recommend that you upgrade to the latest version to take advantage of new features and bug fixes." +
                            "The upgrade will take around ten minutes." +
                            "\n\nDo you want to upgrade now?";
                            Event.RaiseEvent(Event.Values.Offer_DfltFirmware, msg);
                        }

                        //have we been spotted?
                        if (SCPIVersion >= Constants.MinSCPIInstancesVersion && SCPIInstances > 1)
                        {
                            Console.WriteLine("The are " + SCPIInstances + " SCPI instances!");
                            string msg;
                            // others is the count of instances besides this one: 3 instances give
                            // "There are 2 other Configurators", 2 give "There is 1 other
                            // Configurator".
                            int others = SCPIInstances - 1;
                            msg = "There " + (others > 1 ? "are " : "is ") + others + " other Configurator" + (others > 1 ? "s" : "") + " controlling this Power Insight Adapter";
                            Event.RaiseEvent(Event.Values.AdapterInstances_WARN, msg);
                        }
                        // One flag per port, all false, so ConfigurePulses treats every channel as
                        // enabled until it writes a zero width. The pulse list is rebuilt only
                        // when its size differs from the port count, so the pulse objects and
                        // their settings survive a reset when the port count is unchanged.
                        _pulse1_disabled = new bool[_ports.Count];
                        _pulse2_disabled = new bool[_ports.Count];

                        if (_pulses.Count != _ports.Count)
                        {
                            _pulses.Clear();
                            for (int i = 0; i < _ports.Count; ++i)
                            {
                                _pulses.Add(new Pulse(i));
                                _pulse1_disabled[i] = false;
                                _pulse2_disabled[i] = false;
                            }
                        }

                        // Scans and event reads switch to the 200 ms fast timeout while polling;
                        // the 1000 ms default is set here once configuration is done.
                        SetCoAPTimeout(_dflt_coap_tmout_ms);

                        Event.RaiseEvent(Event.Values.AdapterConfig_OK, "Adapter configured");
                        // Queues the first scan, a period write and a pulse config, so the adapter
                        // gets the current pulse settings at once. A port setup queued before
                        // configuration is dropped because ConfigAdapter has already set the ports
                        // up.
                        _scan_devices = true;
                        _req_pulse_period = true;
                        _config_pulses = true;
                        _setup_ports = false;
                        // Start, unlike Restart, keeps any time already counted on these clocks.
                        _refresh_events_sw.Start();
                        _sync_rtcs_sw.Start();
                    }
                }
                // Runs while the adapter is usable and this thread is still the current worker;
                // Disconnect ends it by clearing CommsWorkerThread.
                while (adapter_usable && Thread.CurrentThread == CommsWorkerThread)
                {
                    if (_adapter_upgrade_pkg_fn != null)
                    {
                        Upgrade();  //this call may abort the connection..
                        //after this point _con is in an unknown state..
                    }

                    // Only the first queued drive is upgraded, and then the queue is emptied;
                    // UpgradeGD accepts one request at a time.
                    if (_gd_upgrade_list.Count > 0)
                    {
                        GDUpgrade();
                    }

                    // With a bootloader, console or too-old link, only upgrades are served and
                    // everything below is skipped.
                    if (stay_in_bld == true)
                    {
                        Thread.Sleep(100);
                        continue;
                    }
                    // Scans and drive syncs are skipped in compatibility mode and while a port
                    // setup is pending; the setup branch below handles the pending setup and then
                    // starts the next pass.
                    if (!CompatibilityMode && !_setup_ports)
                    {
                        // A scan runs when asked for, or when auto-scan is on, the last scan ended
                        // more than _rescan_interval_ms ago and the user has been idle for over
                        // 5000 ms.
                        if (_scan_devices || (_auto_scan_enable && (_rescan_devices_sw.ElapsedMilliseconds > _rescan_interval_ms) && UserIsIdle()))
                        {
                            _scan_devices = false;
                            // Reset stops and zeroes the clock so it does not count the scan
                            // itself; Start after the scan begins the interval from the end of the
                            // scan.
                            _rescan_devices_sw.Reset();
                            try
                            {
                                if (ScanDevices() == false)
                                {
                                    if (comms_failures++ == 2)
                                    {
                                        break;
                                    }
                                }
                                else
                                {
                                    comms_failures = 0;
                                }
                                _rescan_devices_sw.Start();
                                _refresh_events_sw.Restart();
                            }
                            catch (Exception e)
                            {
                                // A thread abort, which Disconnect causes if the worker is still
                                // busy after its 2000 ms wait, is only logged. Any other exception
                                // is shown in a message box and the pass goes on with the failure
                                // count unchanged.
                                if (e is System.Threading.ThreadAbortException)
                                    Console.WriteLine("Caught thread abort!");
                                else
                                {
                                    System.Windows.Forms.MessageBox.Show(e.ToString());
                                }
                            }
                        }
                        // These steps run in order and stop at the first false, which ends the
                        // pass loop and resets the connection. Some steps, such as the ADC and
                        // measurement resets, report a refused write with an event but still
                        // return true.
                        if (!SyncGDFSs() || !SyncGDNalpModes() || !SyncGDCfgs() || !SyncGDEvResets() || !SyncGDCapParamResets() || !SyncGDInfos() || !SyncGDFNs() || !SyncGDNTCLUTs() || !DoFSDumps() || !SyncGDADCs())
                        {
                            break;
                        }

                        // A failed event read counts as a failure and triggers an immediate
                        // rescan, which counts again if it fails. From 0, a failed read makes the
                        // count 1, a failed rescan makes it 2, and the next failure breaks the
                        // loop.
                        if(SyncEvSummaries() == false)
                        {
                            if (comms_failures++ == 2)
                            {
                                break;
                            }
                            if (ScanDevices() == false)
                            {
                                if (comms_failures++ == 2)
                                {
                                    break;
                                }
                            }
                            else
                            {
                                comms_failures = 0;
                            }
                        }
                        else
                        {
                            comms_failures = 0;
                        }
                        // Clock sync every 60 s; the result of SyncRTCs does not affect the loop.
                        if (_sync_rtcs_sw.ElapsedMilliseconds > _sync_rtcs_interval_ms)
                        {
                            _sync_rtcs_sw.Restart();
                            SyncRTCs();
                        }
                        // Every 2000 ms all drives with event summaries are queued. The clock is
                        // stopped here, and SyncEvSummaries starts it again when it handles the
                        // queue on the next pass.
                        if (_auto_refresh_events && _refresh_events_sw.ElapsedMilliseconds > _refresh_ev_interval_ms)
                        {
                            _refresh_events_sw.Reset();

                            lock (_refresh_ev_list)
                            {
                                foreach (GateDrive gd in _gatedrives)
                                {
                                    if (gd.HasEventSummary && !_refresh_ev_list.Contains(gd))
                                    {
                                        _refresh_ev_list.Add(gd);
                                    }
                                }
                            }
                        }

                        // While measurements are requested, every drive with a ResourceDB is
                        // queued on each pass, so SyncParams reads all live measurements on every
                        // pass. A failed read asks for a rescan instead of ending the loop.
                        if (_req_measurements)
                        {
                            lock (_refresh_params_list)
                            {
                                foreach (GateDrive gd in _gatedrives)
                                {
                                    if (gd.ResourceDB != null)
                                    {
                                        _refresh_params_list.Add(gd);
                                    }
                                }
                            }

                            if (!SyncParams())
                            {
                                _scan_devices = true;
                            }
                        }

                    }
                    // The one-shot requests below are handled at most one per pass, in this order:
                    // port setup, adapter info, pulse period, pulse config, pulse enable, pulse
                    // disable and network. Each continue sends the loop back to the top, so
                    // upgrades, scans and syncs run again before the next request. Only a failed
                    // port setup or period write ends the loop.
                    if (_setup_ports == true)
                    {
                        _setup_ports = false;

                        if (SetupPorts() == false)
                        {
                            break;
                        }
                        continue;

                    }

                    if (_refresh_adapter_info == true)
                    {
                        _refresh_adapter_info = false;
                        GetAdapterChangableInfo(true);
                        continue;
                    }

                    if (_req_pulse_period == true)
                    {
                        _req_pulse_period = false;
                        if (ConfigurePulsePeriod() == false)
                        {
                            break;
                        }
                        continue;
                    }

                    if (_config_pulses == true)
                    {
                        _config_pulses = false;
                        ConfigurePulses();
                        continue;
                    }
                    if (_enable_pulses == true)
                    {
                        _enable_pulses = false;
                        _disable_pulses = false;
                        EnablePulse();
                        continue;

                    }
                    if (_disable_pulses == true)
                    {
                        _disable_pulses = false;
                        _enable_pulses = false;
                        DisablePulse();
                        continue;
                    }

                    // The flag is cleared after the request is sent, whatever the result;
                    // DoNetConfig reports success or failure through its events.
                    if (_config_net == true)
                    {
                        if (_netcfg_use_dhcp == true)
                        {
                            SetNetConfig();
                        }
                        else
                        {
                            SetNetConfig(_netcfg_ipaddr, _netcfg_netmask, _netcfg_gw);
                        }
                        _config_net = false;
                        continue;
                    }

                    // Nothing was pending; a 10 ms pause keeps the loop from spinning.
                    Thread.Sleep(10);

                }
                // The thread was let go by Disconnect, so it ends quietly with no reset event.
                if (Thread.CurrentThread != CommsWorkerThread)
                {
                    return;
                }
                Console.WriteLine("CommsWorker: Failed, resetting");
                Event.RaiseEvent(Event.Values.AdapterComms_RESET, "Reset");
            }
        }
        #endregion

        #region do-once workers

        /// <summary>
        /// Each step runs only if the ones before it succeeded: reset, identity (which also fails
        /// on a too-old SCPI version), port count, port setup, part number, release, stored network
        /// config (which never fails) and current network state. The progress values sent with
        /// AdapterConfig_INFO are 15 and 16, then 30 to 100 across the ports, then 17 to 20.
        /// </summary>
        private bool ConfigAdapter()
        {
            Event.RaiseEvent(Event.Values.AdapterConfig_START, "TODO");
            return (Reset() && GetID() && GetPortCount() && SetupPorts() && GetPartNumber() && GetRelease() && GetNetConfig() && GetAdapterChangableInfo(false));
        }

        /// <summary>
        /// Reads the current network state and, from MinSCPIInstancesVersion on, the instance
        /// count; on older firmware the instance read is skipped and counts as success. do_event is
        /// false during initial configuration and true for requests from RefreshAdapterInfo, which
        /// get the changed or failed event.
        /// </summary>
        private bool GetAdapterChangableInfo(bool do_event)
        {
            Event.RaiseEvent(Event.Values.AdapterConfig_INFO, "20, Retrieving network status");
            if (GetNetStatus())
            {
                if(SCPIVersion < Constants.MinSCPIInstancesVersion || GetSCPIInstances())
                {
                    if (do_event)
                    {
                        Event.RaiseEvent(Event.Values.AdapterInfo_CHANGED, "TODO");
                    }
                    return true;
                }
            }

            if(do_event)
            {
                Event.RaiseEvent(Event.Values.AdapterInfo_FAILED, "TODO");
            }
            return false;
        }

        /// <summary>
        /// Sends a reset to the adapter and reports whether the request succeeded; it is the first
        /// step of configuration.
        /// </summary>
        private bool Reset()
        {
        SCPI.ResetRequest rstr = new SCPI.ResetRequest(_con);

            rstr.Do();
            return rstr.Succeeded;

        }

        /// <summary>
        /// 200 ms is used while polling drives during scans and event reads; 1000 ms is the normal
        /// value, restored afterwards and set for drive upgrades and config block reads.
        /// </summary>
        const int _fast_coap_tmout_ms = 200;
        const int _dflt_coap_tmout_ms = 1000;

        /// <summary>
        /// Firmware older than MinSCPICoapTmoutVerson has no timeout setting; then nothing is sent
        /// and true is returned, so callers behave the same on old and new firmware.
        /// </summary>
        private bool SetCoAPTimeout(int tmout_ms)
        {
            if (SCPIVersion >= Constants.MinSCPICoapTmoutVerson)
            {
                SCPI.SetCoAPTmoutRequest coapreq = new SCPI.SetCoAPTmoutRequest(_con, tmout_ms);
                coapreq.Do();
                return coapreq.Succeeded;
            }
            return true;
        }

        /// <summary>
        /// On firmware without the setting, reports the 1000 ms default with true; when the query
        /// fails, reports the same default with false, so callers can tell a real reading from a
        /// fallback.
        /// </summary>
        private bool GetCoAPTimeout(out int tmout_ms)
        {
            if (SCPIVersion >= Constants.MinSCPICoapTmoutVerson)
            {
                SCPI.GetCoAPTmoutRequest coapreq = new SCPI.GetCoAPTmoutRequest(_con);
                SCPI.GetCoAPTmoutRequestResult coapres = (SCPI.GetCoAPTmoutRequestResult)coapreq.Do();
                if (coapreq.Succeeded)
                {
                    coapres.Print();
                    tmout_ms = coapres.TmoutMs;
                    return true;
                }
                tmout_ms = _dflt_coap_tmout_ms;
                return false;
            }
            tmout_ms = _dflt_coap_tmout_ms;
            return true;
        }

        /// <summary>
        /// Stores the identity and version whenever the query succeeds, then returns false if the
        /// version is below the minimum; the worker uses the stored version to decide whether to
        /// keep the link for an upgrade.
        /// </summary>
        private bool GetID()
        {
            Event.RaiseEvent(Event.Values.AdapterConfig_INFO, "15,Retrieving adapter ID..");
            SCPI.IDRequest idr = new SCPI.IDRequest(_con);

            SCPI.IDRequestResult idres = (SCPI.IDRequestResult)idr.Do();
            if (idr.Succeeded)
            {
                idres.Print();
                Manufacturer = idres.Manufacturer;
                Model = idres.Model;
                Serial = idres.SerialNumber;
                SCPIVersion = idres.Version;
                return SCPIVersion >= Constants.MinSCPIVersion;
            }
            return false;
        }

        /// <summary>
        /// Stores the instance count only on success; on failure the property keeps its last value.
        /// </summary>
        private bool GetSCPIInstances()
        {
            SCPI.GetSCPIInstancesRequest sr = new SCPI.GetSCPIInstancesRequest(_con);
            SCPI.SCPIInstancesRequestResult sres = (SCPI.SCPIInstancesRequestResult)sr.Do();
            if (sr.Succeeded)
            {
                sres.Print();
                SCPIInstances = sres.Instances;
                return true;
            }
            return false;
        }

        private bool GetNetConfig()
        {
            Event.RaiseEvent(Event.Values.AdapterConfig_INFO, "19, Retrieving network configuration");
            SCPI.GetNetConfigRequest cnetr = new SCPI.GetNetConfigRequest(_con);

            SCPI.GetNetConfigRequestResult cnetres = (SCPI.GetNetConfigRequestResult)cnetr.Do();
            if (cnetr.Succeeded)
            {
                NetCfgIPAddress = cnetres.ipaddr;
                NetCfgNetMask = cnetres.netmask;
                NetCfgDefGateway = cnetres.gw;
                NetCfgUseDHCP = cnetres.DHCP;
                cnetres.Print();

            }
            else
            {
                Console.WriteLine("GetNetInfo failed");
                IPAddress none = new IPAddress(0);
                NetCfgIPAddress = none;
                NetCfgNetMask = none;
                NetCfgDefGateway = none;
                NetCfgUseDHCP = false;
            }

            return true;
        }

        /// <summary>
        /// The Actual addresses are replaced only when the request succeeds; the result is the
        /// request's own success.
        /// </summary>
        private bool GetNetStatus()
        {
            SCPI.GetNetStatusRequest cnsreq = new SCPI.GetNetStatusRequest(_con);

            SCPI.GetNetStatusRequestResult cnsres = (SCPI.GetNetStatusRequestResult)cnsreq.Do();
            if (cnsreq.Succeeded)
            {
                ActualIPAddress = cnsres.ipaddr;
                ActualNetMask = cnsres.netmask;
                ActualDefGateway = cnsres.gw;
                cnsres.Print();

            }
            else
            {
                Console.WriteLine("GetNetStatus failed");
            }
            return cnsreq.Succeeded;
        }
        /// <summary>
        /// DHCP request: the request is built without addresses.
        /// </summary>
        private bool SetNetConfig()
        {
            SCPI.Request cnreq = new SCPI.SetNetConfigRequest(_con);
            return DoNetConfig(cnreq);
        }
        private bool SetNetConfig(IPAddress ipaddr, IPAddress netmask, IPAddress gw)
        {
            SCPI.Request cnreq = new SCPI.SetNetConfigRequest(_con, ipaddr, netmask, gw);
            return DoNetConfig(cnreq);
        }

        /// <summary>
        /// Runs the request and, on success, copies the requested DHCP flag into NetCfgUseDHCP and,
        /// for a static setting, the three requested addresses; with DHCP the old NetCfg addresses
        /// stay in place. ConfigNetwork refuses new values while _config_net is set, so the _netcfg
        /// fields still hold the values being sent.
        /// </summary>
        private bool DoNetConfig(SCPI.Request req)
        {
            req.Do();
            if (req.Succeeded)
            {
                NetCfgUseDHCP = _netcfg_use_dhcp;
                if (!NetCfgUseDHCP)
                {
                    NetCfgIPAddress = _netcfg_ipaddr;
                    NetCfgNetMask = _netcfg_netmask;
                    NetCfgDefGateway = _netcfg_gw;
                }
                Event.RaiseEvent(Event.Values.AdapterNetConfig_OK, "TODO");
                Console.WriteLine("GetNetConfig ok");

            }
            else
            {
                Event.RaiseEvent(Event.Values.AdapterNetConfig_FAILED, "TODO");
                Console.WriteLine("GetNetConfig failed");
            }
            return req.Succeeded;
        }

        /// <summary>
        /// PortCount is changed only when the query succeeds.
        /// </summary>
        private bool GetPortCount()
        {
            Event.RaiseEvent(Event.Values.AdapterConfig_INFO, "16,Retrieving port count..");
            SCPI.PortCountRequest pr = new SCPI.PortCountRequest(_con);
            SCPI.PortCountRequestResult pres = (SCPI.PortCountRequestResult)pr.Do();
            if (pr.Succeeded)
            {
                pres.Print();
                PortCount = pres.Count;
                return true;
            }
            return false;
        }
        private bool GetPartNumber()
        {
            Event.RaiseEvent(Event.Values.AdapterConfig_INFO, "17,Retrieving part number..");
            SCPI.GetPIAPartNoRequest pr = new SCPI.GetPIAPartNoRequest(_con);
            SCPI.GetPIAPartNoRequestResult pres = (SCPI.GetPIAPartNoRequestResult)pr.Do();
            if (pr.Succeeded)
            {
                pres.Print();
                PartNumber = pres.PartNumber;
                return true;
            }
            return false;
        }
        private bool GetRelease()
        {
            Event.RaiseEvent(Event.Values.AdapterConfig_INFO, "18,Retrieving release..");
            SCPI.GetPIAReleaseRequest gr = new SCPI.GetPIAReleaseRequest(_con);
            SCPI.GetPIAReleaseRequestResult gres = (SCPI.GetPIAReleaseRequestResult)gr.Do();
            if (gr.Succeeded)
            {
                gres.Print();
                Release = gres.Release;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Creates one Port per index with the protocol and pair mode taken from the current
        /// compatibility and gateway settings, and adds it only after the adapter accepts all three
        /// settings; the first failure stops the loop. Progress is 30 + (2 + 2i) · 35 / PortCount:
        /// with 2 ports, port 0 reports 65 and port 1 reports 100, and the last port always reaches
        /// 100.
        /// </summary>
        private bool SetupPorts()
        {
            //initialise ports..
            for (int i = 0; i < PortCount; ++i)
            {
                Port p = new Port(i, (CompatibilityMode ? Port.Protocol.COAP : Port.Protocol.HDLC), Port.EndpointType.Client, (GatewayMode ? Port.PairCfg.Gateway : Port.PairCfg.Single));
                Event.RaiseEvent(Event.Values.AdapterConfig_INFO, string.Format(new System.Globalization.CultureInfo("en-US"), "{0:N0},Setting up port {1}", 30.0 + (2 + i * 2) * (35.0 / PortCount), i));

                if (!SetupPort(p))
                {
                    return false;
                }
                _ports.Add(p);
            }
            return true;
        }

        /// <summary>
        /// Sends the protocol, endpoint type and pair configuration in that order and stops at the
        /// first refusal, so a port can be left with only some of its settings applied.
        /// </summary>
        private bool SetupPort(Port port)
        {
            SCPI.SetPortProtoRequest prp = new SCPI.SetPortProtoRequest(_con, port.ID, port.Proto);
            prp.Do();
            if (!prp.Succeeded)
            {
                return false;
            }

            SCPI.SetPortETypeRequest pet = new SCPI.SetPortETypeRequest(_con, port.ID, port.EType);
            pet.Do();
            if (!pet.Succeeded)
            {
                return false;
            }

            SCPI.SetPortPCfgRequest ppc = new SCPI.SetPortPCfgRequest(_con, port.ID, port.PCfg);
            ppc.Do();
            if (!ppc.Succeeded)
            {
                return false;
            }

            return true;
        }


        /// <summary>
        /// Default overload: 3 retries and 2000 ms per request, reusing the event interval constant
        /// as the timeout.
        /// </summary>
        private bool GetDeviceInfoOnly(GateDrive gd, int idx)
        {
            return GetDeviceInfoOnly(gd, idx, 3, _refresh_ev_interval_ms);
        }
        /// <summary>
        /// Light read used by scans to identify a drive: device info, from which the scan later
        /// takes the index, port, HDLC and IPv6 addresses and serial number, and then the system
        /// mode. Returns false at the first failed request, leaving gd partly filled.
        /// </summary>
        private bool GetDeviceInfoOnly(GateDrive gd, int idx, int retries, int tmout_ms)
        {
            SCPI.Request dir;
            dir = new SCPI.DeviceInfoRequest(_con, idx, retries, tmout_ms);
	    SCPI.RequestResult dires;
	    dires = dir.Do();
            if (!dir.Succeeded)
            {
                return false;
            }
		
            gd.SetDeviceInfo((SCPI.DeviceInfoRequestResult)dires);

	    SCPI.GetSystemModeRequest gsm = new SCPI.GetSystemModeRequest(_con, idx, retries, tmout_ms);
	    dires = gsm.Do();
            if (!gsm.Succeeded)
            {
                return false;
            }
		
            gd.SetSystemMode(((SCPI.GetSystemModeRequestResult)dires).Mode);
            return true;

        }
        /// <summary>
        /// Returns false without sending any request when the index is past the end of the drive
        /// list.
        /// </summary>
        private bool GetDeviceInfo(int idx, bool InhibitEvents)
        {
            return idx < _gatedrives.Count && GetDeviceInfo(_gatedrives[idx], idx, InhibitEvents);
        }
        private bool GetDeviceInfo(GateDrive gd, int idx, bool InhibitEvents)
        {
            return GetDeviceInfo(gd, idx, InhibitEvents, 3, _refresh_ev_interval_ms);
        }
        /// <summary>
        /// Full read of one drive; each step needs the one before, and the first failed request
        /// returns false. Progress events from 4 up to 100 are raised only when InhibitEvents is
        /// false, and scans pass true. The steps depend on the system mode: a drive in its
        /// bootloader reports boot cause and image validity, while a drive running its application
        /// reports clock, event summary, life cycle count, NALP mode and ADC hold time.
        /// </summary>
        private bool GetDeviceInfo(GateDrive gd, int idx, bool InhibitEvents, int retries, int tmout_ms)
        {

            if (!InhibitEvents)
                Event.RaiseEvent(Event.Values.DeviceInfo_INFO, "4, Requesting Device Info..");
            SCPI.Request gdir = new SCPI.DeviceInfoRequest(_con, idx, retries, tmout_ms);
	    SCPI.RequestResult gdires;
	    gdires = gdir.Do();
            if (!gdir.Succeeded)
            {
                return false;
            }
		
            gd.SetDeviceInfo((SCPI.DeviceInfoRequestResult)gdires);

            if (!InhibitEvents)
                Event.RaiseEvent(Event.Values.DeviceInfo_INFO, "13, Requesting System Mode...");
            gdir = new SCPI.GetSystemModeRequest(_con, idx, retries, tmout_ms);
	    gdires = gdir.Do();
            if (!gdir.Succeeded)
            {
                return false;
            }
		
            gd.SetSystemMode(((SCPI.GetSystemModeRequestResult)gdires).Mode);

	    gdir = new SCPI.GetWellKnownCoreRequest(_con, idx, retries, tmout_ms);
	    gdires = gdir.Do();
            if (!gdir.Succeeded)
            {
                return false;
            }
		
            gd.WellKnownCore = ((SCPI.GetWellKnownCoreRequestResult)gdires).WellKnownCore;

            // In the bootloader, UnlockGD is called before the image validity read, and its
            // failure fails the whole read. Outside it, the RTC read only checks that the drive
            // answers; its value is not kept, and the application counts as valid.
            if (gd.InBootloader)
            {
                if (!InhibitEvents)
                    Event.RaiseEvent(Event.Values.DeviceInfo_INFO, "22, Requesting Bootloader Cause...");
                gdir = new SCPI.GetBootCauseRequest(_con, idx, retries, tmout_ms);
	        gdires = gdir.Do();
                if (!gdir.Succeeded)
                {
                    return false;
                }
		
                gd.SetBootCause(((SCPI.GetBootCauseRequestResult)gdires).Cause);

                if (!InhibitEvents)
                    Event.RaiseEvent(Event.Values.DeviceInfo_INFO, "31, Requesting Application Validity...");
		//unlock
                if (!LanviVel.CoAP.UnlockGD(_con, idx))
                {
                    return false;
                }
		
                gdir = new SCPI.GetImageValidRequest(_con, idx, 1, retries, tmout_ms);
	        gdires = gdir.Do();
                if (!gdir.Succeeded)
                {
                    return false;
                }
		
                gd.SetAppValid(((SCPI.GetCoapBooleanRequestResult)gdires).Value);

            }
            else
            {
                gdir = new SCPI.GetRTCRequest(_con, idx, retries, tmout_ms);
	        gdires = gdir.Do();
                if (!gdir.Succeeded)
                {
                    return false;
                }
		
                gd.SetBootCause(LanviVel.CoAP.BootCause.None);
                gd.SetAppValid(true);
            }

            if (gd.HasValidApp)
            {
                if (!InhibitEvents)
                    Event.RaiseEvent(Event.Values.DeviceInfo_INFO, "40, Requesting Application Part Number...");
                gdir = new SCPI.DeviceAppPartNumberRequest(_con, idx, retries, tmout_ms);
	        gdires = gdir.Do();
                if (!gdir.Succeeded)
                {
                    return false;
                }
		
                gd.AppPartNumber = ((SCPI.DevicePartNumberRequestResult)gdires).PartNumber;
            }
            else
            {
                gd.AppPartNumber = "No Application Present";
            }
            if (!gd.InBootloader)
            {
                // Event summaries are read only if the resource database lists an event_summary
                // entry; a failed summary read clears HasEventSummary instead of failing the whole
                // read.
                gd.HasEventSummary = gd.ResourceDB.Miscs.FirstOrDefault(r => r.Name == "event_summary") != null;
                if (gd.HasEventSummary)
                {
                    if (!InhibitEvents)
                        Event.RaiseEvent(Event.Values.DeviceInfo_INFO, "49, Requesting Event Summary...");
                    gdir = new SCPI.GetEvSummaryRequest(_con, idx, retries, tmout_ms);
		    gdires = gdir.Do();
		    gd.HasEventSummary = gdir.Succeeded;
                    if (gd.HasEventSummary)
                    {
                        gd.SetEvents((SCPI.GetEvSummaryRequestResult)gdires);
                    }

                }

                if (!InhibitEvents)
                    Event.RaiseEvent(Event.Values.DeviceInfo_INFO, "58, Retrieving Life Cycle Count...");
                gdir = new SCPI.GetLifeCycleCountRequest(_con, idx, retries, tmout_ms);
	        gdires = gdir.Do();
                if (!gdir.Succeeded)
                {
                    return false;
                }
		
                gd.SetLifeCycleCount(((SCPI.GetCoapUinteger64RequestResult)gdires).Value);

                if (!InhibitEvents)
                    Event.RaiseEvent(Event.Values.DeviceInfo_INFO, "60, Retrieving Nalp Mode...");
                LanviVel.CoAP.NalpMode nm;
                if (!GetNalpMode(gd, out nm))
                {
                    return false;
                }
		
                // The requested NALP mode and, below, the new ADC hold time are set equal to the
                // values read, so SyncGDNalpModes and SyncGDADCs see no pending change until they
                // are edited.
                gd.NalpMode = nm;
                gd.RequestedNalpMode = gd.NalpMode;

                //now read ADC hold time
                if (!InhibitEvents)
                    Event.RaiseEvent(Event.Values.DeviceInfo_INFO, "63, Retrieving Sampling Point...");
                int hold_time;
                if (!GetAdcHoldTime(gd, out hold_time))
                {
                    return false;
                }
		
                gd.AdcHoldTime = hold_time;
                gd.NewAdcHoldTime = gd.AdcHoldTime;

            }

            if (!InhibitEvents)
                Event.RaiseEvent(Event.Values.DeviceInfo_INFO, "67, Requesting Bootloader Part Number...");
            gdir = new SCPI.DeviceBldPartNumberRequest(_con, idx, retries, tmout_ms);
	    gdires = gdir.Do();
            if (!gdir.Succeeded)
            {
                return false;
            }
		
            gd.BldPartNumber = ((SCPI.DevicePartNumberRequestResult)gdires).PartNumber;

            if (!gd.InBootloader)
            {
                if (!InhibitEvents)
                    Event.RaiseEvent(Event.Values.DeviceInfo_INFO, "76, Requesting PLD Part Number...");
                gdir = new SCPI.DevicePldPartNumberRequest(_con, idx, retries, tmout_ms);
	        gdires = gdir.Do();
                if (!gdir.Succeeded)
                {
                    return false;
                }
		
                gd.PldPartNumber = ((SCPI.DevicePartNumberRequestResult)gdires).PartNumber;
            }
            else
            {
                gd.PldPartNumber = "Unavailable in Bootloader mode";
            }

            if (!InhibitEvents)
                Event.RaiseEvent(Event.Values.DeviceInfo_INFO, "85, Requesting Product Code...");
            // The newer product code request is tried first and the legacy request only if it
            // fails; both give a part-number result.
            gdir = new SCPI.DeviceProductCodeRequest(_con, idx, retries, tmout_ms);
	    gdires = gdir.Do();

	    if (!gdir.Succeeded)
            {
                gdir = new SCPI.DeviceLegacyProductCodeRequest(_con, idx, retries, tmout_ms);
                gdires = gdir.Do();
            }
	    
	    if (!gdir.Succeeded)
            {
                return false;
            }
		
            gd.ProductCode = ((SCPI.DevicePartNumberRequestResult)gdires).PartNumber;

            // Reset counters and the NTC table are read only when the resource database lists
            // them; without an ntc_cfg/nelems setting, NtcLut is set to null.
            if (gd.ResourceDB.Syss.FirstOrDefault(r => r.Name == "reset_counters") != null)
            {
                if (!InhibitEvents)
                    Event.RaiseEvent(Event.Values.DeviceInfo_INFO, "94, Retrieving Reset Counters...");
                gdir = new SCPI.GetResetCountsRequest(_con, idx, retries, tmout_ms);
		gdires = gdir.Do();
                if (!gdir.Succeeded)
                {
                    return false;
                }
		
                SCPI.GetResetCountsRequestResult rc = (SCPI.GetResetCountsRequestResult)gdires;
                gd.SetResetCounters(rc.Counters.PowerOn, rc.Counters.Watchdog, rc.Counters.Software, rc.Counters.LowPower, rc.Counters.Repeated, rc.Counters.Last);
            }

            if (gd.ResourceDB.Settings.FirstOrDefault(r => r.FullPath == "/settings/ntc_cfg/nelems") != null)
            {
                // Element count, resistances and temperatures are read as three requests, and the
                // NTCLUT is built from all three.
                gdir = new SCPI.GetNTCLUTNElemsRequest(_con, idx, retries, tmout_ms);
		gdires = gdir.Do();
                if (!gdir.Succeeded)
                {
                    return false;
                }
		
                int nelems = ((SCPI.GetCoapIntegerRequestResult)gdires).Value;

                gdir = new SCPI.GetNTCLUTNResistancesRequest(_con, idx, retries, tmout_ms);
		gdires = gdir.Do();
                if (!gdir.Succeeded)
                {
                    return false;
                }
		
                int[] res = ((SCPI.GetCoapIntegerArrayRequestResult)gdires).Values;

                gdir = new SCPI.GetNTCLUTNTempsRequest(_con, idx, retries, tmout_ms);
		gdires = gdir.Do();
                if (!gdir.Succeeded)
                {
                    return false;
                }
		
                int[] temps = ((SCPI.GetCoapIntegerArrayRequestResult)gdires).Values;

                gd.NtcLut = new NTCLUT(res, temps, nelems);
                gd.NtcLut.Print();
            }
            else
            {
                gd.NtcLut = null;
            }

            if (!InhibitEvents)
                Event.RaiseEvent(Event.Values.DeviceInfo_INFO, "100, Device Info Retrieval Complete.");

            return true;
        }

        public const double cpld_clk = 50e6;

        /// <summary>
        /// Enumerates the drives on the adapter and rebuilds the drive list under the lock, so
        /// GateDrives callers wait until the new list is complete. For each index a light read
        /// identifies the drive. A drive whose IPv6 address matches an old one keeps the old
        /// object, unless it changed bootloader state, had firmware written or changed supported
        /// state; a full read then builds a new object. Drives that fail the light read, the config
        /// block request or the clock write are left out. Returns false only when enumeration or
        /// the count query fails.
        /// </summary>
        private bool ScanDevices()
        {
            Event.RaiseEvent(Event.Values.Scan_START, "Scan start");

            Event.RaiseEvent(Event.Values.Scan_INFO, "25,Starting device enumeration");
            SCPI.EnumerateDevicesRequest devenum = new SCPI.EnumerateDevicesRequest(_con);

            devenum.Do();
            if (devenum.Succeeded)
            {
                Event.RaiseEvent(Event.Values.Scan_INFO, "27,Querying number of devices");
                SCPI.Request ncdevr;
                SCPI.RequestResult ncdevres;
                ncdevr = new SCPI.DeviceCountRequest(_con);
                ncdevres = ncdevr.Do();
                if (ncdevr.Succeeded)
                {
                    List<GateDrive> old_gatedrives;
                    DeviceCount = ((SCPI.DeviceCountRequestResult)ncdevres).Count;
                    GateDriveConfig gdcfg;

                    lock (_gatedrives_lock)
                    {
                        old_gatedrives = _gatedrives;

                        _gatedrives = new List<GateDrive>();

                        Event.RaiseEvent(Event.Values.Scan_INFO, "30,Polling gate drives");
                        // Polling uses the 200 ms adapter timeout. It is set back to 1000 ms after
                        // the loop, and also before each config block read, after which it stays
                        // at 1000 ms for the rest of the loop.
                        SetCoAPTimeout(_fast_coap_tmout_ms);
                        // The retry count of the requests
                        // below: 0 while auto-scan is active, 1 otherwise. The auto-scan state is
                        // read from PIAdapter.Instance, not from this object.
                        int retries = PIAdapter.Instance.AutoScanActive() ? 0 : 1;

                        for (int i = 0; i < DeviceCount; ++i)
                        {
                            GateDrive gd = new GateDrive();
                            // Progress is 30 + (1 + 2i) · 35 / DeviceCount for the info read and
                            // uses (2 + 2i) for the config read: with 5 drives, drive 0 reports 37
                            // then 44, and drive 4 reports 93 then 100.
                            Event.RaiseEvent(Event.Values.Scan_INFO, String.Format(new System.Globalization.CultureInfo("en-US"), "{0:N0},Getting device info for gate drive {1}", 30.0 + (1 + i * 2) * (35.0 / DeviceCount), i));
                            // A drive that fails this light read is left out of the new list.
                            if (GetDeviceInfoOnly(gd, i, retries, _dflt_coap_tmout_ms))
                            {
                                // Drives are matched by IPv6 address, so a drive that moved to
                                // another port or index is still recognised, and its addressing is
                                // updated from the new read.
                                GateDrive found = old_gatedrives.Find(g => g.IPv6Address == gd.IPv6Address);
                                if (found != null)
                                {
                                    Console.WriteLine("Found existing gate drive: " + gd.IPv6Address);
                                    Console.WriteLine("Old port = " + found.PortNumber);
                                    Console.WriteLine("Old index = " + found.Index);
                                    Console.WriteLine("New port = " + gd.PortNumber);
                                    Console.WriteLine("New index = " + gd.Index);
                                    found.SetDeviceInfo(gd.Index, gd.PortNumber, gd.HDLCAddress, gd.IPv6Address, gd.SerialNumber);
                                    // Without refresh, the resistor and name files are not
                                    // reloaded; missing tables get defaults and any unread UFM
                                    // files are read.
                                    InitGDFromFS(found, false);

                                    // The light read gives no PLD part number, so support is
                                    // judged from the one held by the old object; a drive in the
                                    // bootloader is never marked unsupported here.
                                    gd.Unsupported = (!gd.InBootloader && !GateDriveConfigFactory.GetConfig(found.PldPartNumber, out gdcfg));

                                    // A bootloader change, a firmware write or a drive becoming
                                    // supported again all go on to a full read into the new
                                    // object. A drive that has just become unsupported is added as
                                    // the bare new object carrying the old PLD part number. An
                                    // unchanged drive keeps its old object with all its settings.
                                    if (gd.InBootloader != found.InBootloader)
                                    {
                                        Console.WriteLine("gone into or out of bootloader");
                                    }
                                    else if (found.FirmwareUpdated)
                                    {
                                        found.FirmwareUpdated = false;
                                        Console.WriteLine("Firmware update - read full info!");
                                    }
                                    else if (gd.Unsupported && !found.Unsupported)
                                    {
                                        Console.WriteLine("Gate drive has become unsupported!");
                                        gd.PldPartNumber = found.PldPartNumber;
                                        gd.HasNoPhysicalConfig = true;
                                        Event.RaiseEvent(Event.Values.Scan_UNSUPPORTED, gd.PldPartNumber);
                                        _gatedrives.Add(gd);
                                        continue;
                                    }
                                    else if (!gd.Unsupported && found.Unsupported)
                                    {
                                        Console.WriteLine("Unsupported gate drive has become supported!");
                                    }
                                    else
                                    {
                                        _gatedrives.Add(found);
                                        continue;
                                    }
                                }
                                else
                                {
                                    Console.WriteLine("Found new gate drive");
                                }
                                //do a full scan on the gate drive
                                if (GetDeviceInfo(gd, i, true, retries, _dflt_coap_tmout_ms))
                                {
                                    // In the bootloader no tables are read from the drive: tables
                                    // from an old object that was also in the bootloader are kept,
                                    // otherwise five 16-entry default tables are made and Scan_BLD
                                    // is raised.
                                    if (gd.InBootloader)
                                    {
                                        if (found != null && found.InBootloader)
                                        {
                                            gd.rg_on = found.rg_on;
                                            gd.rg_off = found.rg_off;
                                            gd.rg_soft_off = found.rg_soft_off;
                                            gd.gate_emitter_caps = found.gate_emitter_caps;
                                            gd.high_vce_rg_off = found.high_vce_rg_off;
                                        }
                                        else
                                        {
                                            Event.RaiseEvent(Event.Values.Scan_BLD, "serial number " + gd.SerialNumber + ", (port " + gd.PortNumber + ")");
                                            gd.rg_on = DefaultRg("ohms", 16);
                                            gd.rg_off = DefaultRg("ohms", 16);
                                            gd.rg_soft_off = DefaultRg("ohms", 16);
                                            gd.gate_emitter_caps = DefaultRg("nF", 16);
                                            gd.high_vce_rg_off = DefaultRg("ohms", 16);
                                        }
                                    }
                                    else
                                    {
                                        Event.RaiseEvent(Event.Values.Scan_INFO, String.Format(new System.Globalization.CultureInfo("en-US"), "{0:N0},Reading configuration data from gate drive {1}", 30.0 + (2 + i * 2) * (35.0 / DeviceCount), i));
                                        //Get the UFMFS, fetch the config file and
                                        gd.HasNoPhysicalConfig = true;

                                        // A PLD part number with no known configuration marks the
                                        // drive unsupported; it is kept in the list without a
                                        // config.
                                        if (!GateDriveConfigFactory.GetConfig(gd.PldPartNumber, out gdcfg))
                                        {
                                            Event.RaiseEvent(Event.Values.Scan_UNSUPPORTED, gd.PldPartNumber);
                                            gd.Unsupported = true;
                                            _gatedrives.Add(gd);
                                            continue;
                                        }
                                        // The file system object uses the connection from
                                        // PIAdapter.Instance and drive index i.
                                        UFMFS new_fs = new UFMFS(PIAdapter.Instance.GetConnection(), i);

                                        // The UFM file system is scanned, and its SwitchingConfig
                                        // file, when present and readable, is parsed into gdcfg;
                                        // HasNoPhysicalConfig stays true unless both getting the
                                        // content and parsing it succeed.
                                        if (new_fs.Scan(retries, 300))
                                        {
                                            gd.SetFS(new_fs);
                                            //then go looking for a config file in the UFMFS..
                                            UFMFile f = new_fs.Files.FirstOrDefault(x => x.Type == FSFileType.SwitchingConfig);
                                            if (f != null && new_fs.Read(f, retries, 300))
                                            {
                                                byte[] f_buffer;

                                                gd.HasNoPhysicalConfig = !f.GetContent(out f_buffer) || !gdcfg.FromByteArray(f_buffer);
                                                Console.WriteLine("Cfg file exists and read attempt " + (gd.HasNoPhysicalConfig ? "failed" : "succeeded"));
                                            }
                                            else
                                            {
                                                Console.WriteLine("switching config not found!");
                                            }
                                        }

                                        // Fallback when the file system gave no config: the config
                                        // block is read through the adapter with the 1000 ms
                                        // timeout and 1100 ms per request. If that request fails,
                                        // the drive is skipped entirely; if it succeeds but does
                                        // not parse, the drive is kept and Scan_NOCFG is raised.
                                        if (gd.HasNoPhysicalConfig)
                                        {
                                            SetCoAPTimeout(_dflt_coap_tmout_ms);
                                            SCPI.Request gdcfgr = new SCPI.ReadDeviceCfgRequest(_con, i, retries, 1100);
                                            SCPI.RequestResult gdcfgres = gdcfgr.Do();
                                            //aggressively retried in the scpi command..
                                            if (gdcfgr.Succeeded)
                                            {
                                                gd.HasNoPhysicalConfig = !gdcfg.FromSCPIBlockString(((SCPI.ReadDeviceCfgRequestResult)gdcfgres).ConfigBlock);
                                            }
                                            else
                                            {
                                                continue;
                                            }
                                            if (gd.HasNoPhysicalConfig)
                                            {
                                                Event.RaiseEvent(Event.Values.Scan_NOCFG, "serial number " + gd.SerialNumber + ", (port " + gd.PortNumber + ")");
                                                Console.WriteLine("Invalid config found in gatedrive " + i);
                                            }
                                        }

                                        // gdcfg is set even when no config was read into it, so
                                        // the drive gets the object GetConfig gave for its part
                                        // number. A false from InitGDFromFS means a table, name or
                                        // unread file could not be loaded, and the drive is still
                                        // kept.
                                        gd.SetConfig(gdcfg);
                                        if (!InitGDFromFS(gd, true))
                                        {
                                            Event.RaiseEvent(Event.Values.Scan_CorruptUFM, "serial number " + gd.SerialNumber + ", (port " + gd.PortNumber + ")");
                                        }
                                    }

                                    // Cleared so that SyncGDCfgs does not write the config just
                                    // read straight back to the drive.
                                    gd.ConfigUpdated = false;
                                    Console.WriteLine("Setting RTC.......");
                                    // The clock write also serves as a final check: a drive that
                                    // refuses it is not added.
                                    if (SyncRTC(gd)) //test writing and reading RTC
                                    {
                                        _gatedrives.Add(gd);
                                    }
                                }
                            }
                        }


                        SetCoAPTimeout(_dflt_coap_tmout_ms);
                    }
                    // DeviceCount now counts the drives kept, not the drives enumerated.
                    DeviceCount = _gatedrives.Count();
                    Event.RaiseEvent(Event.Values.Scan_INFO, "100, Scan completed");
		            Event.RaiseEvent(Event.Values.Scan_OK, "Scan completed");
                    return true;
                }
            }

            Event.RaiseEvent(Event.Values.Scan_FAIL, "Scan failed");
            return false;
        }

        /// <summary>
        /// Acts only on supported drives outside the bootloader. With refresh and a file system,
        /// loads the five resistor or capacitor tables and the friendly name from their files,
        /// storing null for any missing one. Each table whose parameter the config has is then
        /// defaulted if null and used to set that parameter's Min and Max, and finally any unread
        /// files are read. Returns false if any load or that read failed, but still does the
        /// remaining steps.
        /// </summary>
        public bool InitGDFromFS(GateDrive gd, bool refresh)
        {
            bool ret = true;
            if (!gd.Unsupported && !gd.InBootloader)
            {
                bool has_rg_on = gd.Config.Params.Any(x => x.Name == "rg_on");
                bool has_rg_off = gd.Config.Params.Any(x => x.Name == "rg_off");
                bool has_rg_soft_off = gd.Config.Params.Any(x => x.Name == "rg_soft_off");
                bool has_gate_emitter_caps = gd.Config.Params.Any(x => x.Name == "gate_emitter_caps");
                bool has_high_vce_rg_off = gd.Config.Params.Any(x => x.Name == "high_vce_rg_off");

                if (refresh && gd.FS != null)
                {
                    ResistorSettings r;
                    if (!LoadRS(gd, has_rg_on, "rg_on", FSFileType.RgOnValues, out r))
                        ret = false;
                    gd.rg_on = r;
                    if (!LoadRS(gd, has_rg_off, "rg_off", FSFileType.RgOffValues, out r))
                        ret = false;
                    gd.rg_off = r;
                    if (!LoadRS(gd, has_rg_soft_off, "rg_soft_off", FSFileType.RgSoftOffValues, out r))
                        ret = false;
                    gd.rg_soft_off = r;
                    if (!LoadRS(gd, has_gate_emitter_caps, "gate_emitter_caps", FSFileType.CgeValues, out r))
                        ret = false;
                    gd.gate_emitter_caps = r;
                    if (!LoadRS(gd, has_high_vce_rg_off, "high_vce_rg_off", FSFileType.HighVceRgOffValues, out r))
                        ret = false;
                    gd.high_vce_rg_off = r;

		    string n;
                    if (!LoadFN(gd.FS, out n))
                        ret = false;
                    gd.FriendlyName = n;
                }
                gd.rg_on = SetupRS(gd, has_rg_on, "rg_on", gd.rg_on);
                gd.rg_off = SetupRS(gd, has_rg_off, "rg_off", gd.rg_off);
                gd.rg_soft_off = SetupRS(gd, has_rg_soft_off, "rg_soft_off", gd.rg_soft_off);
                gd.gate_emitter_caps = SetupRS(gd, has_gate_emitter_caps, "gate_emitter_caps", gd.gate_emitter_caps);
                gd.high_vce_rg_off = SetupRS(gd, has_high_vce_rg_off, "high_vce_rg_off", gd.high_vce_rg_off);

                if (gd.FS != null && !gd.FS.ReadUnread(1, 300))
                    ret = false;
            }

            return ret;
        }

        /// <summary>
        /// A parameter absent from the config, or no matching file, gives true with rs null, so
        /// SetupRS makes a default. A failed read gives false with rs null, and content that does
        /// not parse gives false with rs null after a warning. Only a parsed file gives true with a
        /// table in the parameter's units.
        /// </summary>
        private bool LoadRS(GateDrive gd, bool present, string name, FSFileType ft, out ResistorSettings rs)
        {
            UFMFS fs;
            fs = gd.FS;
            rs = null;
            if (present)
            {
                ConfigParameter p = gd.Config.Params.First(x => x.Name == name);
                UFMFile f = fs.Files.FirstOrDefault(x => x.Type == ft);
                if (f != null)
                {
                    if (fs.Read(f, 1, 300))
                    {
                        rs = new ResistorSettings(p.Units);
                        byte[] contents;
                        if (f.GetContent(out contents) && rs.FromBinaryArray(contents))
                        {
                            return true;
                        }
                        rs = null;
                        Console.WriteLine("Warning, capacitor values found for " + ft + " but file is corrupt..");
                    }
                    return false;
                }
            }
            return true;
        }
        /// <summary>
        /// No name file gives true with a null name, a failed read gives false, and otherwise the
        /// content is decoded as UTF-8.
        /// </summary>
        private bool LoadFN(UFMFS fs, out string name)
        {
            name = null;
            UFMFile f = fs.Files.FirstOrDefault(x => x.Type == FSFileType.FriendlyName);
            if (f != null)
            {
                byte[] contents;
                if (fs.Read(f, 1, 300) && f.GetContent(out contents))
                {
                    name = System.Text.Encoding.UTF8.GetString(contents);
                    return true;
                }
                return false;
            }
            return true;
        }

        /// <summary>
        /// A missing or invalid table is cleared on the drive instead of being written.
        /// </summary>
        private bool UpdateNTCLUT(GateDrive gd)
        {
            if (gd.NtcLut == null || !gd.NtcLut.Valid)
            {
                return InvalidateNTCLUT(gd);
            }
            return WriteNTCLUT(gd);
        }

        /// <summary>
        /// Writes an element count of 0 and then asks for a refresh; both requests must succeed.
        /// </summary>
        private bool InvalidateNTCLUT(GateDrive gd)
        {
            SCPI.PutNTCLUTNElemsRequest pNElems = new SCPI.PutNTCLUTNElemsRequest(_con, Convert.ToInt32(gd.Index), 0);
            pNElems.Do();
            if (pNElems.Succeeded)
            {
                SCPI.PutNTCLUTRefreshRequest rLUT = new SCPI.PutNTCLUTRefreshRequest(_con, Convert.ToInt32(gd.Index));
                rLUT.Do();
                if (rLUT.Succeeded)
                {
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Writes the count, resistances and temperatures in that order and then asks for a
        /// refresh; the first refused request returns false.
        /// </summary>
        private bool WriteNTCLUT(GateDrive gd)
        {
            NTCLUT ntclut = gd.NtcLut;
            SCPI.PutNTCLUTNElemsRequest pNElems = new SCPI.PutNTCLUTNElemsRequest(_con, Convert.ToInt32(gd.Index), ntclut.NElems);
            pNElems.Do();
            if (pNElems.Succeeded)
            {
                SCPI.PutNTCLUTResistances pRes = new SCPI.PutNTCLUTResistances(_con, Convert.ToInt32(gd.Index), ntclut.Resistances);
                pRes.Do();
                if (pRes.Succeeded)
                {
                    SCPI.PutNTCLUTTemps pTemps = new SCPI.PutNTCLUTTemps(_con, Convert.ToInt32(gd.Index), ntclut.Temps);
                    pTemps.Do();
                    if (pTemps.Succeeded)
                    {
                        SCPI.PutNTCLUTRefreshRequest rLUT = new SCPI.PutNTCLUTRefreshRequest(_con, Convert.ToInt32(gd.Index));
                        rLUT.Do();
                        if (rLUT.Succeeded)
                        {
                            return true;
                        }
                    }
                }
            }
            return false;
        }


        /// <summary>
        /// A drive with no file system gets a new one that holds its current config as a
        /// SwitchingConfig file, and the name is then saved into it.
        /// </summary>
        private bool UpdateFN(GateDrive gd)
        {
            if (gd.FS == null)
            {
                Console.WriteLine("Writing new FS!");
                UFMFS new_fs = new UFMFS(PIAdapter.Instance.GetConnection(), gd.Index);
                byte[] file = gd.Config.ToByteArray();
                new_fs.AddFile(0, file.Length, FSFileType.SwitchingConfig, file);
                gd.SetFS(new_fs);
            }

            return SaveFN(gd.FS, gd.FriendlyName);
        }

        /// <summary>
        /// Removes every friendly-name file, repeating until none is found, then adds one with the
        /// UTF-8 bytes of the name; a null name only removes. The file system is then synced, and a
        /// failed add or sync returns false.
        /// </summary>
        private bool SaveFN(UFMFS fs, string name)
        {
            UFMFile f;
            do
            {
                f = fs.Files.FirstOrDefault(x => x.Type == FSFileType.FriendlyName);
                if (f != null)
                {
                    fs.RemoveFile(f);
                }
            } while (f != null);
            if (name != null)
            {
                byte[] file;
                file = System.Text.Encoding.UTF8.GetBytes(name);
                if (!fs.AddFile(file.Length, FSFileType.FriendlyName, file))
                {
                    return false;
                }
            }
            return fs.Sync(1, 300);
        }

        /// <summary>
        /// For a parameter the config has, a missing table becomes a default with 2^NumBits entries
        /// (NumBits 4 gives 16), and the parameter's Min and Max are taken from the table.
        /// </summary>
        private ResistorSettings SetupRS(GateDrive gd, bool present, string name, ResistorSettings rs)
        {
            if (present)
            {
                ConfigParameter p = gd.Config.Params.First(x => x.Name == name);
                if (rs == null)
                {
                    Console.WriteLine("Defaulting " + name);
                    rs = DefaultRg(p.Units, (int)Math.Pow(2, p.NumBits));
                }
                p.Min = rs.Min();
                p.Max = rs.Max();
            }

            return rs;
        }

        /// <summary>
        /// descr is passed to ResistorSettings as its units string, such as "ohms" or "nF".
        /// </summary>
        private ResistorSettings DefaultRg(string descr, int num_entries)
        {
            ResistorSettings r = new ResistorSettings(descr);
            r.FromDefault(num_entries);
            return r;
        }

        #endregion

        /// <summary>
        /// Syncs each file system with a pending sync request; the first failure returns false and
        /// ends the pass loop.
        /// </summary>
        private bool SyncGDFSs()
        {
            foreach (GateDrive gd in _gatedrives)
            {
		if (gd.FS != null && gd.FS.IsSyncRequested())
                {
                    Console.WriteLine("Syncing FS on gate drive " + gd.SerialNumber);
                    if (!gd.FS.Sync(1, 300))
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Stops at the first drive that refuses the clock write.
        /// </summary>
        private bool SyncRTCs()
        {
            foreach (GateDrive gd in _gatedrives)
            {
                if(!SyncRTC(gd))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Writes this computer's local time to the drive's RTC.
        /// </summary>
        private bool SyncRTC(GateDrive gd)
        {
            SCPI.PutRTCRequest prtc = new SCPI.PutRTCRequest(_con, Convert.ToInt32(gd.Index), DateTime.Now);
            prtc.Do();
            if (!prtc.Succeeded)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Writes the NALP mode where the requested mode differs, and the NALP disable where that
        /// differs and the drive lists a nalp_disable setting. For a drive without the setting, the
        /// request is recorded as applied without a write, so it is not tried again on every pass.
        /// A refused write returns false and ends the pass loop.
        /// </summary>
        private bool SyncGDNalpModes()
        {
            foreach (GateDrive gd in _gatedrives)
            {
                if (gd.NalpMode != gd.RequestedNalpMode)
                {
                    Console.WriteLine("Syncing Nalp Mode on gate drive " + gd.SerialNumber + " to " + gd.RequestedNalpMode);
                    if (SetNalpMode(gd, gd.RequestedNalpMode))
                    {

                        gd.NalpMode = gd.RequestedNalpMode;
                    }
                    else
                    {
                        return false;
                    }

                }
                if (gd.NalpDisabled != gd.RequestedNalpDisabled)
                {
                    if (gd.ResourceDB.Settings.FirstOrDefault(r => r.Name == "nalp_disable") != null)
                    {
                        Console.WriteLine("Syncing Nalp disable on gate drive " + gd.SerialNumber + " to " +
                        gd.RequestedNalpDisabled.ToString());
                        if (!SetNalpDisable(gd, gd.RequestedNalpDisabled))
                        {

                            return false;
                        }
                    }
                    else
                    {
                        Console.WriteLine("Ignore nalp " + (gd.RequestedNalpDisabled ? "disable" : "enable") + " on gate drive " + gd.Name);
                    }
                    gd.NalpDisabled = gd.RequestedNalpDisabled;
                }
            }

            return true;
        }

        /// <summary>
        /// Handles at most one dump request and one load request per drive. Each file name is
        /// cleared before the work, so a failed dump or load is not repeated on the next pass;
        /// either failure raises its event and returns false, ending the pass loop.
        /// </summary>
        private bool DoFSDumps()
        {
            foreach (GateDrive gd in _gatedrives)
            {
                if (gd.FSDumpFN != null)//Dump the UFM to stored file..
                {
                    string dump_fn = gd.FSDumpFN;
                    byte[] contents;

                    gd.FSDumpFN = null;
                    //ensure we have a valid UFM base class..
                    if (gd.FS == null)
                    {
                        Console.WriteLine("Creating new FS!");
                        UFMFS new_fs = new UFMFS(PIAdapter.Instance.GetConnection(), gd.Index);
                        gd.SetFS(new_fs);
                    }
                    // A failed dump, or a failed file write because access is denied or on an I/O
                    // error, raises GDUFMDump_FAIL.
                    if (!gd.FS.DumpUFM(0, 8192, 1, 900, out contents, true))
                    {
                        Event.RaiseEvent(Event.Values.GDUFMDump_FAIL, dump_fn);
                        return false;
                    }
                    try
                    {
                        File.WriteAllBytes(dump_fn, contents);
                        Event.RaiseEvent(Event.Values.GDUFMDump_OK, dump_fn);
                    }
                    catch (Exception e) when (e is UnauthorizedAccessException || e is IOException)
                    {
                        Event.RaiseEvent(Event.Values.GDUFMDump_FAIL, dump_fn);
                        return false;
                    }
                }
                if (gd.FSLoadDumpFN != null)//Load the UFM from stored file..
                {
                    string load_fn = gd.FSLoadDumpFN;
                    gd.FSLoadDumpFN = null;

                    //ensure we have a valid UFM base class..
                    if (gd.FS == null)
                    {
                        Console.WriteLine("Creating new FS!");
                        UFMFS new_fs = new UFMFS(PIAdapter.Instance.GetConnection(), gd.Index);
                        gd.SetFS(new_fs);
                    }
                    // After writing, the PLD is refreshed, and FirmwareUpdated makes the next scan
                    // do a full read of this drive. A file that cannot be opened or read fails
                    // the load like any other refused file.
                    bool written;
                    try
                    {
                        written = gd.FS.WriteUFMDump(load_fn, 0, 8192, 1, 900);
                    }
                    catch (FileAccessException)
                    {
                        written = false;
                    }
                    if (written)
                    {
                        SCPI.PLDRefreshRequest prr = new SCPI.PLDRefreshRequest(Insight.PIAdapter.Instance.GetConnection(), gd.Index);
                        prr.Do();
                        if (!prr.Succeeded)
                        {
                            Event.RaiseEvent(Event.Values.GDUFMWriteDump_FAIL, load_fn);
                            return false;
                        }

                        gd.FirmwareUpdated = true;

                        Event.RaiseEvent(Event.Values.GDUFMWriteDump_OK, load_fn);
                    }
                    else
                    {
                        Event.RaiseEvent(Event.Values.GDUFMWriteDump_FAIL, load_fn);
                        return false;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Drives whose requested ADC hold time differs are collected under the lock and written
        /// afterwards. Progress rises by 100 / count and is reported before each write, so 3 drives
        /// show 0, 33 and 66. A refused write raises SyncADCHold_FAILED and returns true, so the
        /// pass loop continues; that drive and the ones after it keep their pending value and are
        /// tried again on the next pass.
        /// </summary>
        private bool SyncGDADCs()
        {
            int tally = 0;
            int prog_incr;
            int num_gds = 0;
            //find devices requiring sync

            List<GateDrive> todo;
            lock (_gatedrives_lock)
            {
                todo = new List<GateDrive>();
                foreach (GateDrive d in _gatedrives)
                {
                    if (d.AdcHoldTime != d.NewAdcHoldTime)
                    {
                        Console.WriteLine("ADC sync pending for gd index " + d.Index);
                        todo.Add(d);
                        ++num_gds;
                    }
                }
            }

            if (todo.Count == 0)
            {
                return true;
            }

            prog_incr = 100 / (num_gds);

            foreach (GateDrive d in todo)
            {
                Event.RaiseEvent(Event.Values.SyncADCHold_INFO, tally + ",Syncing sample point on gate drive " + d.PortNumber);
                tally += prog_incr;
                SCPI.PutAdcHoldOffRequest pho = new SCPI.PutAdcHoldOffRequest(_con, Convert.ToInt32(d.Index), d.NewAdcHoldTime);
                pho.Do();
                if (!pho.Succeeded)
                {
                    Console.WriteLine("reset events failed!");
                    Event.RaiseEvent(Event.Values.SyncADCHold_FAILED, "Events reset were aborted");
                    return true;
                }
                d.AdcHoldTime = d.NewAdcHoldTime;
            }
            Console.WriteLine("sync adc hold time ok!");
            Event.RaiseEvent(Event.Values.SyncADCHold_OK, "Events were reset successfully");

            return true;
        }

        /// <summary>
        /// Collects each drive's pending measurement resets under the lock. The progress step is
        /// 100 divided by the total count of resets across drives, so 4 resets give steps of 25. A
        /// refused reset raises EventReset_FAILED and returns true without ending the pass loop.
        /// </summary>
        private bool SyncGDCapParamResets()
        {
            int tally = 0;
            int prog_incr;
            int num_gds = 0;
            //find devices requiring reset

            Dictionary<GateDrive, List<CoAPResource>> todo;
            lock (_gatedrives_lock)
            {
                todo = new Dictionary<GateDrive, List<CoAPResource>>();


                foreach (GateDrive d in _gatedrives)
                {

                    List<CoAPResource> reset_list = d.LiveMeasurementsToReset.ToList();
                    if (reset_list.Count > 0)
                    {
                        Console.WriteLine(reset_list.Count + "Params reset pending for gd index " + d.Index);
                        todo[d] = reset_list;
                        num_gds += reset_list.Count;
                    }
                }
            }

            if (todo.Count == 0)
            {
                return true;
            }
            prog_incr = 100 / (num_gds);

            foreach (KeyValuePair<GateDrive, List<CoAPResource>> kvp in todo)
            {
                foreach (CoAPResource r in kvp.Value)
                {
                    Event.RaiseEvent(Event.Values.EventReset_INFO, tally + ",Resetting measurements " + r.FriendlyName);
                    tally += prog_incr;

                    SCPI.ResetCapParamRequest rcp = new SCPI.ResetCapParamRequest(_con, Convert.ToInt32(kvp.Key.Index), r.Name);
                    rcp.Do();
                    if (!rcp.Succeeded)
                    {
                        Console.WriteLine("reset params failed!");
                        Event.RaiseEvent(Event.Values.EventReset_FAILED, "Measurement resets were aborted");
                        return true;
                    }
                }
            }
            Console.WriteLine("reset params ok!");
            Event.RaiseEvent(Event.Values.EventReset_OK, "Measurements were reset successfully");
            return true;
        }

        /// <summary>
        /// The progress step is 100 divided by the number of pending resets that AreResetsPending
        /// reports across all drives. Each event's Reset flag is cleared before its request is
        /// sent, so a refused reset is not retried, and the failure returns true. Drives whose
        /// resets all went through are queued for an event summary read, so their summaries are
        /// read again.
        /// </summary>
        private bool SyncGDEvResets()
        {
            int tally = 0;
            int prog_incr;
            int num_gds = 0;
            int num_resets;

            //have to get a complete list to keep some locks..
            List<GateDrive> todo;
            lock (_gatedrives_lock)
            {
                todo = new List<GateDrive>();


                foreach (GateDrive d in _gatedrives)
                {

                    if (d.HasEventSummary && d.EventSummary.AreResetsPending(out num_resets))
                    {
                        Console.WriteLine("Events\t reset pending for gd index " + d.Index);
                        todo.Add(d);
                        num_gds += num_resets;
                    }
                }
            }
            if (todo.Count == 0)
            {
                return true;
            }

            prog_incr = 100 / (num_gds);

            foreach (GateDrive d in todo)
            {
                foreach (GateDriveEvent e in d.EventSummary.Events)
                {
                    if (e.Reset)
                    {
                        Event.RaiseEvent(Event.Values.EventReset_INFO, tally + ",Resetting events on gate drive on port " + d.PortNumber);
                        tally += prog_incr;

                        e.Reset = false;
                        SCPI.ResetEventRequest re = new SCPI.ResetEventRequest(_con, Convert.ToInt32(d.Index), e.Name);
                        re.Do();
                        if (!re.Succeeded)
                        {
                            Console.WriteLine("reset events failed!");
                            Event.RaiseEvent(Event.Values.EventReset_FAILED, "Events reset were aborted");
                            return true;
                        }
                    }
                }
                lock (_refresh_ev_list)
                {
                    if (!_refresh_ev_list.Contains(d))
                    {
                        _refresh_ev_list.Add(d);
                    }
                }
            }
            Console.WriteLine("reset events ok!");
            Event.RaiseEvent(Event.Values.EventReset_OK, "Events were reset successfully");
            return true;
        }

        /// <summary>
        /// Takes every drive outside the bootloader with ConfigUpdated set, clearing the flag under
        /// the lock. For each, the SwitchingConfig file is replaced with the config's bytes, the
        /// file system synced and the PLD refreshed; a failed sync or refresh raises
        /// CfgWrite_FAILED and returns false, which ends the pass loop and resets the connection.
        /// The step is 100 / (count + 1), so 3 drives report 25, 50 and 75 before the final OK.
        /// </summary>
        private bool SyncGDCfgs()
        {
            int tally = 0;
            int prog_incr;

            //have to get a complete list to keep some locks..
            List<GateDrive> todo = new List<GateDrive>();
            lock (_gatedrives_lock)
            {
                foreach (GateDrive g in _gatedrives)
                {
                    if (!g.InBootloader && g.ConfigUpdated)
                    {
                        Console.WriteLine("config update detected for idx " + g.Index + ", (port " + g.PortNumber + ")");
                        todo.Add(g);
                        g.ConfigUpdated = false;
                    }
                }
            }
            if (todo.Count == 0)
            {
                return true;
            }


            prog_incr = 100 / (todo.Count + 1);

            foreach (GateDrive gd in todo)
            {
                tally += prog_incr; Event.RaiseEvent(Event.Values.CfgWrite_INFO, tally + ",Writing configuration to gate drive on port " + gd.PortNumber);
                UFMFS fs;
                if (gd.FS != null)
                {
                    fs = gd.FS;
                }
                else
                {
                    Console.WriteLine("Creating new FS on UFM!");
                    fs = new UFMFS(PIAdapter.Instance.GetConnection(), System.Convert.ToInt32(gd.Index));
                    gd.SetFS(fs);
                }

                UFMFile f = fs.Files.FirstOrDefault(x => x.Type == FSFileType.SwitchingConfig);
                if (f != null)
                {
                    Console.WriteLine("Removing old configuration file");
                    fs.RemoveFile(f);
                }
                byte[] buffer = gd.Config.ToByteArray();

                fs.AddFile(0, buffer.Length, FSFileType.SwitchingConfig, buffer);

                if (!fs.Sync(1, 300))
                {
                    return CfgWriteFailed();
                }

                SCPI.PLDRefreshRequest prr = new SCPI.PLDRefreshRequest(Insight.PIAdapter.Instance.GetConnection(), gd.Index);
                prr.Do();
                if (!prr.Succeeded)
                {
                    return CfgWriteFailed();
                }
            }
            Console.WriteLine("config ok!");
            Event.RaiseEvent(Event.Values.CfgWrite_OK, "Configuration written successfully");
            return true;
        }

        /// <summary>
        /// Shared failure exit for SyncGDCfgs: raises CfgWrite_FAILED and returns false, so the
        /// worker ends the pass loop.
        /// </summary>
        private bool CfgWriteFailed()
        {
            Console.WriteLine("config failed");
            Event.RaiseEvent(Event.Values.CfgWrite_FAILED, "The connection will now be aborted");
            return false;
        }

        /// <summary>
        /// Same pattern as SyncGDCfgs for friendly names: the flags are cleared under the lock,
        /// each name is written through UpdateFN, and the first failure returns false.
        /// </summary>
        private bool SyncGDFNs()
        {
            int tally = 0;
            int prog_incr;

            //have to get a complete list to keep some locks..
            List<GateDrive> todo = new List<GateDrive>();
            lock (_gatedrives_lock)
            {
                foreach (GateDrive g in _gatedrives)
                {
                    if (!g.InBootloader && g.FriendlyNameUpdated)
                    {
                        Console.WriteLine("friendly name update detected for idx " + g.Index + ", (port " + g.PortNumber + ")");
                        todo.Add(g);
                        g.FriendlyNameUpdated = false;
                    }
                }
            }
            if (todo.Count == 0)
            {
                return true;
            }

            prog_incr = 100 / (todo.Count + 1);
            foreach (GateDrive gd in todo)
            {
                tally += prog_incr; Event.RaiseEvent(Event.Values.FNWrite_INFO, tally + ",Writing name \"" + gd.FriendlyName + "\" to gate drive on port " + gd.PortNumber);

                if (!UpdateFN(gd))
                {
                    Console.WriteLine("fn update failed");
                    Event.RaiseEvent(Event.Values.FNWrite_FAILED, "The connection will now be aborted");
                    return false;
                }
            }
            Console.WriteLine("fn update ok!");
            Event.RaiseEvent(Event.Values.FNWrite_OK, "Gate drive name has been written successfully");
            return true;
        }


        /// <summary>
        /// Same pattern for NTC tables: the flags are cleared under the lock, each table is written
        /// or cleared through UpdateNTCLUT, and the first failure returns false.
        /// </summary>
        private bool SyncGDNTCLUTs()
        {
            int tally = 0;
            int prog_incr;

            //have to get a complete list to keep some locks..
            List<GateDrive> todo = new List<GateDrive>();
            lock (_gatedrives_lock)
            {
                foreach (GateDrive g in _gatedrives)
                {
                    if (!g.InBootloader && g.NtcLutUpdated)
                    {
                        Console.WriteLine("NTC LUT update detected for idx " + g.Index + ", (port " + g.PortNumber + ")");
                        todo.Add(g);
                        g.NtcLutUpdated = false;
                    }
                }
            }
            if (todo.Count == 0)
            {
                return true;
            }

            prog_incr = 100 / (todo.Count + 1);
            foreach (GateDrive gd in todo)
            {
                tally += prog_incr;
                Event.RaiseEvent(Event.Values.NTCLUTWrite_INFO, tally + ",Writing NTC LUT to gate drive on port " + gd.PortNumber);
                if (!UpdateNTCLUT(gd))
                {
                    Console.WriteLine("ntc lut update failed");
                    Event.RaiseEvent(Event.Values.NTCLUTWrite_FAILED, "The connection will now be aborted");
                    return false;
                }
            }
            Console.WriteLine("ntc lut update ok!");
            Event.RaiseEvent(Event.Values.NTCLUTWrite_OK, "Gate drive NTC values have been written successfully");
            return true;
        }

        #region slow comms procedures
        //do-once workers
        private bool EnablePulse()
        {
            // With a mode other than Disabled, outputs are turned off first, the mode is set for
            // index 0 and outputs are turned on again; with Disabled nothing is sent and true is
            // returned.
            if (_pulse_mode != Config.Mode.Disabled)
            {
                DisablePulse();

                SCPI.SetPulseModeRequest pm = new SCPI.SetPulseModeRequest(_con, 0, _pulse_mode);
                pm.Do();
                if (!pm.Succeeded)
                {
                    return false;
                }
                                SCPI.SetPulseEnableRequest pe = new SCPI.SetPulseEnableRequest(_con, true);
                pe.Do();
                if (!pe.Succeeded)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Copies the queued indices and empties the queue under its lock, then does a full read
        /// with progress events for each. The first failure raises DeviceInfo_FAILED and returns
        /// false, and the indices after it in the copy are dropped.
        /// </summary>
        private bool SyncGDInfos()
        {
            List<int> todo;

            lock (_refresh_info_list)
            {
                if (_refresh_info_list.Count > 0)
                {
                    todo = new List<int>(_refresh_info_list);
                    _refresh_info_list.Clear();
                }
                else
                {
                    return true;
                }
            }
            foreach (int i in todo)
            {
                if (GetDeviceInfo(i, false))
                {
                    Event.RaiseEvent(Event.Values.DeviceInfo_CHANGED, "TODO");
                }
                else
                {
                    Event.RaiseEvent(Event.Values.DeviceInfo_FAILED, "TODO");
                    return false;
                }
            }
            return true;
        }


        /// <summary>
        /// Reads summaries for the queued drives with the 200 ms adapter timeout, no retries while
        /// auto-scan is on and 3 otherwise, and 300 ms per request. Every exit starts
        /// _refresh_events_sw again, so the next automatic refresh is counted from here. A failed
        /// read returns false at once, and the other drives in this batch are not read.
        /// </summary>
        private bool SyncEvSummaries()
        {
            SCPI.GetEvSummaryRequestResult ev_res;
            List<GateDrive> todo;
            lock (_refresh_ev_list)
            {
                if (_refresh_ev_list.Count > 0)
                {
                    todo = new List<GateDrive>(_refresh_ev_list);
                    _refresh_ev_list.Clear();
                }
                else
                {
                    _refresh_events_sw.Start();
                    return true;
                }
            }

            if (SetCoAPTimeout(_fast_coap_tmout_ms) == false)
            {
                return false;
            }

            int retries = PIAdapter.Instance.AutoScanActive() ? 0 : 3;
            foreach (GateDrive g in todo)
            {
                SCPI.GetEvSummaryRequest p = new SCPI.GetEvSummaryRequest(_con, Convert.ToInt32(g.Index), retries, 300);
                ev_res = (SCPI.GetEvSummaryRequestResult)p.Do();

                if (!p.Succeeded)
                {
                    _refresh_events_sw.Start();
                    return false;
                }
                g.SetEvents(ev_res);

            }
            SetCoAPTimeout(_dflt_coap_tmout_ms);

            Event.RaiseEvent(Event.Values.EventSummaries_UPDATED, "TODO");
            _refresh_events_sw.Start();
            return true;
        }

        /// <summary>
        /// Reads every live measurement of each queued drive with no retries and an 1100 ms
        /// timeout, looping over a ToList copy of LiveMeasurements. The first failure returns
        /// false, and the worker then asks for a rescan.
        /// </summary>
        private bool SyncParams()
        {
            SCPI.GetCoapCapParamsRequestResult params_res;
            List<GateDrive> todo;
            lock (_refresh_params_list)
            {
                if (_refresh_params_list.Count > 0)
                {
                    todo = new List<GateDrive>(_refresh_params_list);
                    _refresh_params_list.Clear();
                }
                else
                {
                    return true;
                }
            }

            int retries = 0;
            foreach (GateDrive g in todo)
            {
                foreach (CoAPResource res in g.LiveMeasurements.ToList())
                {
                    SCPI.GetCoapCapParamsRequest p = new SCPI.GetCoapCapParamsRequest(_con, res.Name, Convert.ToInt32(g.Index), retries, 1100);
                    params_res = (SCPI.GetCoapCapParamsRequestResult)p.Do();
                    if (!p.Succeeded)
                    {
                        return false;
                    }
                    g.UpdateLiveMeasurement(res, params_res.Params);
                }
            }

            Event.RaiseEvent(Event.Values.Measurements_UPDATED, "TODO");
            return true;
        }

        /// <summary>
        /// Turns the outputs off on the adapter; EnablePulse calls it before changing the mode.
        /// </summary>
        private bool DisablePulse()
        {
            SCPI.SetPulseEnableRequest pe = new SCPI.SetPulseEnableRequest(_con, false);
            pe.Do();
            return pe.Succeeded;
        }

        /// <summary>
        /// Sets the hold parameter to Width before writing the period for index 0; if the hold
        /// write fails, the period is not sent and the worker ends the pass loop.
        /// </summary>
        private bool ConfigurePulsePeriod()
        {
            SCPI.SetHoldParamRequest hp = new SCPI.SetHoldParamRequest(_con, LanviVel.PWM.Config.HoldParam.Width);
            hp.Do();
            if (!hp.Succeeded)
            {
                return false;
            }

            SCPI.SetPulsePeriodRequest pp = new SCPI.SetPulsePeriodRequest(_con, 0, _pulse_period_s);
            pp.Do();
            return pp.Succeeded;
        }

        private bool SetNalpMode(GateDrive gd, LanviVel.CoAP.NalpMode mode)
        {
            SCPI.PutNalpModeRequest p = new SCPI.PutNalpModeRequest(_con, Convert.ToInt32(gd.Index), mode);
            p.Do();
            return p.Succeeded;

        }

        /// <summary>
        /// On failure the mode is Unknown and false is returned, which makes GetDeviceInfo fail.
        /// </summary>
        private bool GetNalpMode(GateDrive gd, out LanviVel.CoAP.NalpMode mode)
        {
            SCPI.GetNalpModeRequest m = new SCPI.GetNalpModeRequest(_con, Convert.ToInt32(gd.Index));
            SCPI.GetNalpModeRequestResult gr = (SCPI.GetNalpModeRequestResult)m.Do();
            if (!m.Succeeded)
            {
                mode = LanviVel.CoAP.NalpMode.Unknown;
                return false;
            }

            mode = gr.Mode;
            return true;
        }

        private bool SetNalpDisable(GateDrive gd, bool disable)
        {
            SCPI.PutNalpDisableRequest p = new SCPI.PutNalpDisableRequest(_con, Convert.ToInt32(gd.Index), disable);
            p.Do();
            return p.Succeeded;

        }

        private bool GetNalpDisable(GateDrive gd, out bool disable)
        {
            SCPI.GetNalpDisableRequest m = new SCPI.GetNalpDisableRequest(_con, Convert.ToInt32(gd.Index));
            SCPI.GetCoapBooleanRequestResult gr = (SCPI.GetCoapBooleanRequestResult)m.Do();
            if (!m.Succeeded)
            {
                disable = false;
                return false;
            }

            disable = gr.Value;
            return true;
        }

        /// <summary>
        /// A hold time of -1 marks a failed read.
        /// </summary>
        private bool GetAdcHoldTime(GateDrive gd, out int hold_time)
        {
            SCPI.GetAdcHoldOffRequest m = new SCPI.GetAdcHoldOffRequest(_con, Convert.ToInt32(gd.Index));
            SCPI.GetCoapIntegerRequestResult gr = (SCPI.GetCoapIntegerRequestResult)m.Do();
            if (!m.Succeeded)
            {
                hold_time = -1;
                return false;
            }

            hold_time = gr.Value;
            return true;
        }

        private bool SetAdcHoldTime(GateDrive gd, int hold_time)
        {

            SCPI.PutAdcHoldOffRequest p = new SCPI.PutAdcHoldOffRequest(_con, Convert.ToInt32(gd.Index), hold_time);
            p.Do();
            return p.Succeeded;
        }

        /// <summary>
        /// Writes widths and offsets for the two channels of each pulse. A channel's values are
        /// sent only when Get_S raises its flag or the channel was zeroed earlier, and a channel
        /// that is no longer valid gets one zero-width write, remembered per port. Progress steps
        /// are 100 / (2 · pulse count), so 4 pulses give 12, 24, up to 96, then 100. The first
        /// refused request raises PulseCfg_FAIL and returns false.
        /// </summary>
        private bool ConfigurePulses()
        {
            bool local_disable;
            double io, offset;
            bool start_off_disabled;
            bool toggle_offs;
            int tally = 0;
            int prog_incr = 100 / (_pulses.Count * 2);


            Event.RaiseEvent(Event.Values.PulseCfg_INFO, String.Format("{0},Pulse configuration started", tally));

            foreach (Pulse p in _pulses)
            {
                // The start offset is added to both channel offsets, and its flag forces both
                // offsets to be written.
                offset = p.Get_S(Pulse.Param.StartOffset, out start_off_disabled);
                toggle_offs = false;

                if (p.Pulse1Valid())
                {
                    io = p.Get_S(Pulse.Param.OnTime1, out local_disable);
                    // toggle_offs records any flagged value on channel 1, because channel 2's
                    // offset is computed from channel 1's finish time and is rewritten along with
                    // it.
                    if (local_disable) toggle_offs = true;
                    if (local_disable || _pulse1_disabled[p.PortID()])
                    {
                        SCPI.SetPulseWidthRequest width = new SCPI.SetPulseWidthRequest(_con, p.PortID(), 0, io);
                        width.Do();
                        if (!width.Succeeded)
                        {
                            return PulseCfgFailed();
                        }
                    }
                    io = p.Get_S(Pulse.Param.Offset1, out local_disable);
                    if (local_disable) toggle_offs = true;
                    if (local_disable || start_off_disabled)
                    {

                        SCPI.SetPulseOffsetRequest off = new SCPI.SetPulseOffsetRequest(_con, p.PortID(), 0, io + offset);
                        off.Do();
                        if (!off.Succeeded)
                        {

                            return PulseCfgFailed();
                        }
                    }
                    _pulse1_disabled[p.PortID()] = false;
                }
                else
                {
                    if (!_pulse1_disabled[p.PortID()])
                    {
                        SCPI.SetPulseWidthRequest width = new SCPI.SetPulseWidthRequest(_con, p.PortID(), 0, 0);
                        width.Do();
                        if (!width.Succeeded)
                        {
                            return PulseCfgFailed();
                        }
                        _pulse1_disabled[p.PortID()] = true;
                    }
                }

                tally += prog_incr;
                Event.RaiseEvent(Event.Values.PulseCfg_INFO, String.Format("{0},Configuring pulses..", tally));

                if (p.Pulse2Valid())
                {
                    // Channel 2 is written only for Double pulses; a valid channel 2 on any other
                    // type sends nothing.
                    if (p.GetPulseType() == Pulse.Type.Double)
                    {
                        io = p.Get_S(Pulse.Param.OnTime2, out local_disable);
                        if (local_disable || _pulse2_disabled[p.PortID()])
                        {
                            SCPI.SetPulseWidthRequest width = new SCPI.SetPulseWidthRequest(_con, p.PortID(), 1, io);
                            width.Do();
                            if (!width.Succeeded)
                            {
                                return PulseCfgFailed();
                            }
                        }
                        io = p.Get_S(Pulse.Param.Offset2, out local_disable);
                        if (local_disable || start_off_disabled || toggle_offs)
                        {
                            // The offset is channel 2's own offset plus the start offset plus
                            // channel 1's finish time divided by 1E6; a finish time of 250 adds
                            // 0.00025.
                            SCPI.SetPulseOffsetRequest off = new SCPI.SetPulseOffsetRequest(_con, p.PortID(), 1, io + offset + p.pulse1_finish_time_us / 1E6);
                            off.Do();
                            if (!off.Succeeded)
                            {
                                return PulseCfgFailed();
                            }
                        }
                        _pulse2_disabled[p.PortID()] = false;

                    }
                }
                else
                {
                    if (!_pulse2_disabled[p.PortID()])
                    {
                        SCPI.SetPulseWidthRequest width = new SCPI.SetPulseWidthRequest(_con, p.PortID(), 1, 0);
                        width.Do();
                        if (!width.Succeeded)
                        {
                            return PulseCfgFailed();
                        }
                        _pulse2_disabled[p.PortID()] = true;
                    }
                }

                tally += prog_incr;
                Event.RaiseEvent(Event.Values.PulseCfg_INFO, String.Format("{0},Configuring pulses..", tally));
            }
            Event.RaiseEvent(Event.Values.PulseCfg_INFO, String.Format("{0},Configuring pulses complete", 100));
            Event.RaiseEvent(Event.Values.PulseCfg_OK, "TODO");
            return true;
        }

        /// <summary>
        /// Shared failure exit for ConfigurePulses: raises PulseCfg_FAIL and returns false.
        /// </summary>
        private bool PulseCfgFailed()
        {
            Event.RaiseEvent(Event.Values.PulseCfg_FAIL, "TODO");
            return false;
        }

        #endregion //slow comms procedures

        #region Upgrades

        /// <summary>
        /// Puts the adapter into its bootloader, runs the update and asks to leave the bootloader.
        /// Success is reported only when both the update and the exit work; otherwise the failure
        /// event is raised. The package path is cleared on every path, so a failed upgrade is not
        /// retried, and the connection may be in an unknown state afterwards.
        /// </summary>
        private bool Upgrade()
        {
            Event.RaiseEvent(Event.Values.AdapterUpdate_START, "The update has begun.");
            if (_con.EnterBLD())
            {
                AdapterUpdate au = new AdapterUpdate(_con, _adapter_upgrade_pkg_fn);
                bool res = au.Do();

                if (res)
                {
                    if (!_con.LeaveBLD(true))
                    {
                        Console.WriteLine("Warning, couldn't leave bootloader!");
                    }
                    else
                    {
                        _adapter_upgrade_pkg_fn = null;
                        Event.RaiseEvent(Event.Values.AdapterUpdate_OK, "The update has succeeded.");
                        return true;
                    }

                }
                else if (!_con.LeaveBLD(true))
                {//this command will fail if the connection has been killed..
                    Console.WriteLine("Warning, couldn't leave bootloader!");
                }
            }
            _adapter_upgrade_pkg_fn = null;
            Event.RaiseEvent(Event.Values.AdapterUpdate_FAIL, "The update has failed.");

            return false;
        }

        /// <summary>
        /// Upgrades the first queued drive with the 1000 ms default timeout. On success
        /// FirmwareUpdated is set, which makes the next scan do a full read of that drive. The
        /// queue is emptied either way, so UpgradeGD accepts a new request.
        /// </summary>
        private bool GDUpgrade()
        {
            SetCoAPTimeout(_dflt_coap_tmout_ms);
            Event.RaiseEvent(Event.Values.GDUpdate_START, "The update has begun.");

            GateDriveUpdate gdu = new GateDriveUpdate(_con, _gd_upgrade_list[0].Index, _gd_upgrade_pkg_fn);

            bool res = gdu.Do();
            if (res)
            {
                _gd_upgrade_list[0].FirmwareUpdated = true;
            }
            Event.RaiseEvent(res ? Event.Values.GDUpdate_OK : Event.Values.GDUpdate_FAIL, "The update has " + (res ? "succeeded." : "failed."));

            _gd_upgrade_list.Clear();

            return res;
        }

        #endregion
    }
}
