/*
 * Drives one evaluation board over an SCPI connection from a background comms thread, and
 * TJEvalBoard hands out a single shared EvalBoard. Most public methods only set boolean request
 * flags, which the worker thread polls. CommsWorker waits for Connect, then configures the board:
 * reset, ID, fixed and live stats, and, once the board is present, rated current and FTP-backed
 * Configs. It then loops, sending heartbeats, handling rescans, starting or stopping streaming,
 * and running one pending request per pass while streaming. Any failure sends the worker back to
 * waiting for another Connect, and a kill request ends it.
 */
using System;
using System.IO;
using System.Net;
using System.Threading;
using System.Diagnostics;

namespace VELMENEX
{
    //Implementing a static class by alternate singleton pattern
    public sealed class TJEvalBoard
    {
        private TJEvalBoard() { }
        /// <summary>
        /// Every caller gets the same EvalBoard, created once by the static initializer below, so
        /// there is one board state and at most one comms thread per program.
        /// </summary>
        public static EvalBoard Instance
        {
            get {
                return _instance;
            }
        }

        private static readonly EvalBoard _instance = new EvalBoard();
    }

	/// <summary>
	/// Holds board identity, statistics and configuration read over SCPI, together with the flags
	/// shared with its comms thread. Most properties are written by the worker thread and read by
	/// callers on other threads.
	/// </summary>
	public class EvalBoard
	{
        // Public Members
        public string Manufacturer { get; private set; }
        public string Model { get; private set; }
        public string Serial { get; private set; }
        public double SCPIVersion { get; private set; }
        public string PartNumber { get; private set; }
        public string FTPRootPath { get; private set; }
        public int DeviceRatedCurrent { get; private set; }

        // Software revision information
        public Version TjEstVersion { get; private set; }
        public Version TjEstRtVersion { get; private set; }

        // Board datalogging/telemetry configuration
        public string MasterPath { get; private set; }
        /// <summary>
        /// SlaveCount and SlavePaths come together from the fixed stats reply.
        /// </summary>
        public int SlaveCount { get; private set; }
        public string[] SlavePaths { get; private set; }
        public bool IRLoggingEnabled { get; private set; }

        // Board power-up configurations etc.
        public Configs Configs { get; set; }

        // Live Stats
        public uint RegReadCount { get; private set; }
        public double MaxRTOSLatencyUs { get; private set; }
        public uint MinPLQueueElems { get; private set; }
        public uint PLRTOSFailures { get; private set; }
        public uint PLEnqueueFailCount { get; private set; }
        public string LogfileName { get; private set; }
        public uint LogFileSizeBytes { get; private set; }
        public uint LogFileMarkVal { get; private set; }
        public string LogState { get; private set; }
        public double IdleTimerS { get; private set; }
        public double LogDevFreeSpaceMbs { get; private set; }
        public uint RTLogQMinElemsFree { get; private set; }
        public uint SpiCRCErrorCount { get; private set; }
        public uint LogQMaxNelems { get; private set; }
        public string LogReplayFileName { get; private set; }
        public double LogReplayPerc { get; private set; }
        /// <summary>
        /// Updated from each live stats reply, both during configuration and while streaming.
        /// </summary>
        public IPAddress IpAddress { get; private set; }
        public double MasterFreeSpaceMbs { get; private set; }
        public double[] SlavesFreeSpaceMbs { get; private set; }
        public string LastUSBParseResult { get; private set; }
        public string RTOSState { get; private set; }


        // Model Cal stats
        public SCPI.ModelDevStats IlStats;
        /// <summary>
        /// These model statistics are public fields, overwritten on the worker thread each time a
        /// model stats packet is streamed.
        /// </summary>
        public SCPI.ModelDevStats DlStats;
        public SCPI.ModelDevStats IuStats;
        public SCPI.ModelDevStats DuStats;
        public UInt32 HiPriMaxUs;
        public UInt32 LoPriMaxUs;
        public UInt32 HiPriMaxAvgUs;
        public UInt32 LoPriMaxAvgUs;
        public UInt32 HiPriLastAvgUs;
        public UInt32 LoPriLastAvgUs;
        public UInt64 EnqueueFailCount;
        public UInt32 CalBufCount;
        public UInt32 CalIterCount;
        public Boolean CalDone;

		// PRIVATE
		private SCPI.Connection _con;

		public EvalBoard() 
		{
            // Starting at the invalid marker makes GetID's minimum-version check fail until a real
            // ID has been read.
            SCPIVersion = Constants.InvalidSCPIVersion;    // Set to invalid

            this._data_callback = null;
            this._stream_data = false;
            this._refresh_eval_board_info = false;
            this._attempt_connection = false;
            // Stays false until a live stats reply reports the USB status "Ok" and the RTOS state
            // "RTOS Running".
            this._ausb_present = false;

            this._trigger_model_cal = false;
            this._trigger_mark_log = false;
            this._set_vce_comp = false;
            this._factory_model_cal = false;
            this._boot_model_cal = false;
            this._enable_model_stats = false;
            this._config_model_stats = false;

            // Check registry to enable or disable heartbeat
            Insight.Registry.ReadKey(Constants.HeartBeatDisableKey, out string heartbeat);
            // The heartbeat stays on unless the registry key exists and equals the disable value;
            // a missing key reads as null and leaves it on.
            _do_heartbeat = heartbeat == null || heartbeat != Constants.HeartBeatDisableValue;
            Console.WriteLine("Heartbeat is " + (_do_heartbeat ? "enabled" : "disabled"));
        }

		/// <summary>
		/// Returns false when no connection is set. Otherwise it makes sure a worker exists and, if
		/// the link is down, raises the flag the worker waits on. The return value is that
		/// pending-attempt flag, not the result of connecting, and the worker clears it as soon as
		/// it wakes.
		/// </summary>
		public bool Connect() 
		{
			if (_con == null) 
			{
				return false;
			}

			if (this.CommsWorkerThread == null) 
			{
				StartCommsWorker ();
			} 

			if (_con.IsDisconnected()) 
			{			
                _attempt_connection = true;	// Async event
            }

			return _attempt_connection;
		}

		/// <summary>
		/// Stops the worker first, by setting the kill flag and aborting the thread, then closes
		/// the link and clears the identity fields. Live stats, Configs and callbacks keep their
		/// values, and the method returns true in every case.
		/// </summary>
		public bool Disconnect() 
		{
            if (CommsWorkerThread != null && CommsWorkerThread.IsAlive)
            {
                _kill_comms_worker = true;
                CommsWorkerThread.Abort();
                CommsWorkerThread = null;
            }
 
			if (_con != null && _con.IsConnected()) 
			{
				_con.Disconnect ();
			}

            Manufacturer = null;
            Model = null;
            Serial = null;
            SCPIVersion = Constants.InvalidSCPIVersion;
            PartNumber = null;
            FTPRootPath = null;

            // Clearing both streaming flags means the next worker starts with streaming off until
            // StartDataStreamingRequest is called again.
            _data_is_streaming = false;
            _stream_data = false;
            
			return true;
		}

		public bool IsConnected() 
		{
			return _con != null && _con.IsConnected ();
		}

        /// <summary>
        /// Clearing the connection and kill flags before the thread starts makes the new worker
        /// wait for a fresh Connect call rather than act on an old request.
        /// </summary>
        private void StartCommsWorker() 
		{			
			CommsWorkerThread = new Thread (new ThreadStart (CommsWorker));
			_attempt_connection = false;
			_kill_comms_worker = false;
            CommsWorkerThread.Priority = ThreadPriority.AboveNormal;
            CommsWorkerThread.Start();
		}

		/// <summary>
		/// A null argument drops the current connection after Disconnect. With no connection or no
		/// worker, the new connection is adopted and a worker started. Otherwise the old connection
		/// and its worker are shut down before the new one is adopted. In every path the worker
		/// connects only after a later Connect call.
		/// </summary>
		public bool SetConnection(SCPI.Connection con) 
		{
			if (con == null) 
			{
				if (_con != null) 
				{
					Console.WriteLine("Clearing existing connection!");
					if (!Disconnect()) 
					{
						_con = null;
						return false;	
					}
					_con = null;
				}

				return true;
			}

			if (_con == null || CommsWorkerThread == null) 
			{
				_con = con;
				StartCommsWorker ();
				return true;
			} 

			Console.WriteLine ("Killing existing connection!");
			if (Disconnect ()) 
			{
				_con = con;

				StartCommsWorker ();
				return true;
			}

			Console.WriteLine("Couldn't start new connection!");

			return false;
		}

		public SCPI.Connection GetConnection() 
		{
			return _con;
		}

        // Flags a request to refresh the eval board information
        public void RefreshEvalBoardInfo() 
        {
            if (!_refresh_eval_board_info)
            {
                _refresh_eval_board_info = true;
            }
        }

        /// <summary>
        /// Refused while the worker reports an active stream. Otherwise it stores the callback and
        /// sets the requested state, and the worker starts the stream on its next pass with the
        /// board present. The callback runs on the worker thread.
        /// </summary>
        public bool StartDataStreamingRequest(DataStreamCallback data_callback)
        {
            if (!_data_is_streaming)
            {               
                this._stream_data = true;
                this._data_callback = data_callback;

                Console.WriteLine("Start data streaming request ok!");
                return true;
            }

            Console.WriteLine("Start data streaming request denied!");

            return false;
        }

        /// <summary>
        /// The IR callback is stored only when the base request was accepted; the one-argument
        /// overload leaves any earlier IR callback in place.
        /// </summary>
        public bool StartDataStreamingRequest(DataStreamCallback data_callback, IRStreamCallback ir_callback) 
        { 
			if(StartDataStreamingRequest(data_callback)) 
			{
                this._ir_callback = ir_callback;
                return true;
            }

            return false;			
		}

        /// <summary>
        /// The requested state is cleared only once the worker has actually started streaming, so a
        /// request whose stream has not yet started is not withdrawn by this call.
        /// </summary>
        public void StopDataStreamingRequest() 
        {
            if (_data_is_streaming)
            {
                this._stream_data = false;               
            }
        }

        /// <summary>
        /// The worker acts on these model requests only while streaming. It handles one per pass,
        /// in this order: model cal, mark log, Vce compensation, factory cal, boot cal, model
        /// stats.
        /// </summary>
        public void TriggerModelCalRequest()
        {
            _trigger_model_cal = true;
        }

        public void MarkLogfileRequest()
        {
            _trigger_mark_log = true;
        }

        /// <summary>
        /// Configs must already be loaded, because the first step looks up the "Programmable Logic"
        /// config in it. The two values are written into the local config parameters as strings and
        /// kept in fields for the worker to send. If the config or either parameter is missing,
        /// nothing is sent.
        /// </summary>
        public void UpdateVceCompensation(int lower, int upper ) 
        {
            Config vCfg;

            if(!Configs.GetConfig("Programmable Logic", out vCfg)) 
            {
                Console.WriteLine("Couldnt get pl config?!");
                return;
            }


            var lower_params = vCfg.GetParam("Vce Compensation Lower");
            var upper_params = vCfg.GetParam("Vce Compensation Upper");

            if (lower_params != null && upper_params != null)
            {
                lower_params.SetValue(lower.ToString());
                upper_params.SetValue(upper.ToString());

                // Request config update to be synced with comms thread 
                _vce_comp_lower = lower;
                _vce_comp_upper = upper;
                _set_vce_comp = true;
            }
            else
            {
                Console.WriteLine("Couldn't get vce compensation params?!");
            }
        }

        public void FactoryModelCalRequest()
        {
            _factory_model_cal = true;
        }

        public void BootModelCalRequest()
        {
            _boot_model_cal = true;
        }

        /// <summary>
        /// The desired state and the pending flag are separate, so a request to disable is sent
        /// just like a request to enable.
        /// </summary>
        public void EnableModelStatsRequest(bool enable)
        {
            _enable_model_stats = enable;
            _config_model_stats = true;
        }

        /// <summary>
        /// Handled by the worker only while the board is present. The rescan stops streaming, syncs
        /// the filesystem, restarts the board application and waits for the board to come back.
        /// </summary>
        public void ReScan()
        {
            _do_rescan = true;
        }

        /// <summary>
        /// Uploads Configs over FTP and then asks the board to sync its filesystem. Because of the
        /// short-circuit, the sync is skipped when the upload fails. Both steps run on the caller's
        /// thread over the same connection the worker uses.
        /// </summary>
        public bool WriteConfigs()
        {
            if(Configs != null) 
            {
                return this.Configs.ToFTP() && this.SyncFilesystem();
            } else { return false; }            
        }

        // Async comms thread
        private Thread 			CommsWorkerThread;      
        private bool            _refresh_eval_board_info;
        private bool 			_attempt_connection;
		private bool 			_kill_comms_worker;
        /// <summary>
        /// _stream_data is the state callers ask for. _data_is_streaming is the actual state, set
        /// by the worker and cleared by Disconnect. Each worker pass compares the two to decide
        /// whether to start or stop the stream.
        /// </summary>
        private bool            _stream_data;
        private bool 			_data_is_streaming;
        private DataStreamCallback	_data_callback;
        private IRStreamCallback     _ir_callback; 

        private bool _ausb_present;      // Flags whether the actual board is actually present and alive (when valid USB statistics are being produced)

        // Requests for the modelling system       
        private bool _trigger_model_cal;
        private bool _trigger_mark_log;
        private bool _set_vce_comp;
        /// <summary>
        /// Staged here by UpdateVceCompensation for SetVceComp to send.
        /// </summary>
        private int  _vce_comp_lower;
        private int  _vce_comp_upper;
        private bool _factory_model_cal;
        private bool _boot_model_cal;
        private bool _enable_model_stats;
        private bool _config_model_stats;

        // Configuration requests
        private bool _do_rescan;

        // Heartbeat can be disabled via registry
        private bool _do_heartbeat;

        /// <summary>
        /// Each pass of the outer loop covers one connection lifetime: wait for Connect, connect,
        /// configure, then run the main loop until a failure or a kill request. comms_fail decides
        /// between resetting and returning. While the board is absent, the loop keeps polling its
        /// configuration; while it is present, it streams or checks liveness.
        /// </summary>
        private void CommsWorker()
        {
            // Counts streamed items so the UI gets a Receive_OK event every 201 items.
            uint do_events = 0;

            // stream_watch measures the time since the stream started or since the last streamed
            // item. swatch times the heartbeats and is started only once, not at each reconnect.
            Stopwatch stream_watch = new Stopwatch();
            Stopwatch swatch = new Stopwatch();
            swatch.Restart();

            while (true)
            {
                // Try a connection
                Console.WriteLine("CommsWorker: Reset");
                while (true)
                {
                    // Polls every 100 ms for the flag Connect sets; the kill flag is not checked
                    // here, so a worker waiting here ends only through the thread abort.
                    while (!_attempt_connection)
                    {
                        Thread.Sleep(100);
                    }

                    Console.WriteLine("CommsWorker: awoken");
                    // The flag is cleared before the attempt, so after a failed connect nothing
                    // more happens until Connect is called again.
                    _attempt_connection = false;

                    if (_con.Connect())
                    {
                        break;
                    }

                    Console.WriteLine("CommsWorker: Eeek - couldn't connect");
                }

                Console.WriteLine("CommsWorker: connected!");

                // True means the worker resets and waits for a new connection; false means it
                // exits.
                bool comms_fail = false;

                // Now configure the evaluation board 
                if (!ConfigEvalBoard(true))
                {
                    comms_fail = !_kill_comms_worker;    // Else we exit
                }
                // Update the RTC
                else if (!this.SetRTCTime())
                {
                    Console.WriteLine("Failed to set RTC!");
                    comms_fail = true;
                }
                else
                {
                    // All ok if we make it here!
                    if (_ausb_present)
                    {
                        // A present board reports success. Otherwise the USB status event carries
                        // the last USB parse result so the UI can show why the board is not ready.
                        Insight.Event.RaiseEvent(Insight.Event.Values.EvalBoardConfig_OK, "Evaluation board configured");
                    }
                    else
                    {
                        Insight.Event.RaiseEvent(Insight.Event.Values.EvalBoardUSB_STATUS, this.LastUSBParseResult);
                    }

                    // Main loop
                    bool board_configured = _ausb_present;

                    // The loop ends on a kill request or on any break taken after setting
                    // comms_fail.
                    while (!_kill_comms_worker)
                    {
                        // We've established connection. Check for comms issues
                        if (!_kill_comms_worker && this._do_heartbeat)
                        {
                            // Send a heartbeat every second
                            if (swatch.ElapsedMilliseconds > Constants.HeartBeatIntervalMs)
                            {
                                // The interval is checked once per loop pass, so the real spacing
                                // between heartbeats also depends on how long a pass takes.
                                swatch.Restart();

                                if (!this.SendHeartbeat())
                                {
                                    Console.WriteLine("Error, couldnt send heartbeat! Fail!");
                                    comms_fail = true;
                                    break;
                                }
                            }
                        }
                        
                        if (!_kill_comms_worker && _con.IsDisconnected())
                        {
                            Console.WriteLine("TJ board disconnected!");
                            comms_fail = true;
                            break;
                        }

                        // If comms are established we configure the evaluation board - start with getting USB status
                        if (!_kill_comms_worker && _ausb_present)
                        {
                            // This short sleep paces every pass while the board is present,
                            // including the polling for streamed items.
                            Thread.Sleep(10);
                         
                            // Board has become present - configure it
                            if (!board_configured)
                            {
                                // Without a reset, this re-reads ID and stats and, since the board
                                // is present, the rated current and Configs.
                                if (!ConfigEvalBoard(false))
                                {
                                    comms_fail = true;
                                    break;
                                }

                                Insight.Event.RaiseEvent(Insight.Event.Values.EvalBoardConfig_OK, "Evaluation board configured");                          
                                board_configured = true;
                            }

                            // Deal with rescan requests
                            if (_do_rescan)
                            {
                                // The flag is cleared first, so a ReScan call made during this
                                // rescan is handled on a later pass.
                                _do_rescan = false;

                                // Disable data streaming
                                Console.WriteLine("Disable data streaming..");
                                // _data_is_streaming keeps its value here, which lets the stream
                                // be restarted once the board returns.
                                if (!StopDataStreaming())
                                {
                                    Console.WriteLine("Warning - couldn't stop data streaming!");
                                }

                                // Sync filesystem
                                if (!SyncFilesystem())
                                {
                                    Console.WriteLine("Warning - couldn't sync file system!");
                                }

                                // Restart the board
                                if (!Restart())
                                {
                                    comms_fail = !_kill_comms_worker;
                                    break;
                                }

                                // We shall now poll _ausb_present until rescan is complete. The board will
                                // reconnect so we don't need to worry about that
                                _ausb_present = false;
         
                                // A lost link or a failed heartbeat ends the wait as a comms
                                // failure, a kill request as an exit.
                                while (!_ausb_present && !_kill_comms_worker)
                                {
                                    Console.WriteLine("polling board...");

                                    Insight.Event.RaiseEvent(Insight.Event.Values.EvalBoardRescan_POLL, "Waiting for configuration to be re-scanned...");
                                    // Each poll re-reads ID and live stats, and the live stats set
                                    // _ausb_present once the board reports "Ok" and "RTOS
                                    // Running". The polls are 250 ms apart.
                                    if (!ConfigEvalBoard(false) || (_do_heartbeat && !SendHeartbeat()))
                                    {
                                        comms_fail = !_kill_comms_worker;
                                        break;
                                    }
                                  
                                    Thread.Sleep(250);
                                }
                                // Leaves the main loop on a failure or a kill request; otherwise
                                // the board has returned.
                                if (comms_fail || _kill_comms_worker)
                                {
                                    break;
                                }

                                // Restart streaming
                                Console.WriteLine("board is back!");
                                if (this._data_is_streaming)
                                {
                                    Console.WriteLine("restarting streaming..!");
                                    this._data_is_streaming = StartDataStreaming();
                                    stream_watch.Restart();
                                    Console.WriteLine("streaming restart " + (this._data_is_streaming ? "success" : "FAILED") + "!");

                                    if (!this._data_is_streaming)
                                    {
                                        Insight.Event.RaiseEvent(Insight.Event.Values.EvalBoardRescan_FAIL, " re-starting data streaming failed. Please power cycle your board.");
                                        // This skips the Rescan_OK event. With _data_is_streaming
                                        // false and _stream_data still true, the not-streaming
                                        // branch tries StartDataStreaming again on a later pass.
                                        continue;
                                    }
                                }

                                Insight.Event.RaiseEvent(Insight.Event.Values.EvalBoardRescan_OK, "");
                            }

                            if (_data_is_streaming)
                            {
                                // Telemetry mode - also do any periodic requests.
                                if (!_stream_data)
                                {
                                    // If the stop fails, _data_is_streaming stays true and the
                                    // stop is retried on the next pass.
                                    _data_is_streaming = !StopDataStreaming();   
                                }
                                else if (_trigger_model_cal)
                                {
                                    // Reading streamed items waits until every pending request
                                    // flag is clear, because only one request runs per pass.
                                    if (!TriggerModelCal())
                                    {
                                        Console.WriteLine("Error - couldn't trigger model cal!");
                                    }

                                    // Each flag is cleared after the attempt whether it succeeded
                                    // or not, so a failed request is not retried on its own.
                                    _trigger_model_cal = false;
                                }
                                else if (_trigger_mark_log)
                                {
                                    if (!TriggerMarkLog())
                                    {
                                        Console.WriteLine("Error - couldn't trigger mark log!");
                                    }

                                    _trigger_mark_log = false;
                                }
                                else if (_set_vce_comp)
                                {
                                    if (!SetVceComp())
                                    {
                                        Console.WriteLine("Error - failed to set Vce compensation!");
                                    }

                                    _set_vce_comp = false;
                                }
                                else if (_factory_model_cal)
                                {
                                    if (!FactoryModelCal())
                                    {
                                        Console.WriteLine("Error - couldn't factory model cal!");
                                    }

                                    _factory_model_cal = false;
                                }
                                else if (_boot_model_cal)
                                {
                                    if (!BootModelCal())
                                    {
                                        Console.WriteLine("Error - couldn't boot model cal!");
                                    }

                                    _boot_model_cal = false;
                                }
                                else if (_config_model_stats)
                                {
                                    if (!EnableModelStats(_enable_model_stats))
                                    {
                                        Console.WriteLine("Error - couldn't configure model stats!");
                                    }


                                    _config_model_stats = false;
                                }
                                else
                                {
                                    // Check for new telemetry packages
                                    while (GetNextStreamedItem(out SCPI.RequestResult new_item))
                                    {
                                        // Reading stops once Do returns null, so one pass drains
                                        // every item that is available. Each item restarts the
                                        // stream timeout clock.
                                        stream_watch.Restart();

                                        if (new_item is SCPI.GetTJBLiveStatsRequestResult)
                                        {
                                            // Live stats also recompute presence from the same two
                                            // strings as GetLiveStats. Any other USB or RTOS
                                            // status sends the next pass into the board-absent
                                            // branch.
                                            this.UpdateLiveStats(new_item as SCPI.GetTJBLiveStatsRequestResult);

                                            // Update in case comms izzue
                                            _ausb_present = LastUSBParseResult == "Ok" && this.RTOSState == "RTOS Running";
                                        }
                                        else if (new_item is SCPI.GetTJBModelStatsRequestResult)
                                        {
                                            this.UpdateModelStats(new_item as SCPI.GetTJBModelStatsRequestResult);
                                        }
                                        else if (new_item is SCPI.TJBIRTempsRequestResult)
                                        {
                                            // IR packets are dropped when no IR callback was
                                            // registered.
                                            if (this._ir_callback != null)
                                            {
                                                // Caller needs to know TJ specific packet
                                                this._ir_callback(new_item as SCPI.TJBIRTempsRequestResult);
                                            }
                                        }
                                        else if (new_item is SCPI.GetNextDataStreamRequestResult)
                                        {
                                            // Caller needs all the eval data too
                                            this._data_callback(new_item as SCPI.GetNextDataStreamRequestResult);
                                        }

                                        // Update explorer periodically
                                        if (++do_events > 200)
                                        {
                                            // do_events is incremented before the test, so it
                                            // reaches 201 on the 201st item since the last reset,
                                            // fires the event and returns to 0.
                                            Insight.Event.RaiseEvent(Insight.Event.Values.Receive_OK, null);
                                            do_events = 0;
                                        }
                                    }
                                }

                                // A gap longer than StreamTmoutMs since the stream started or
                                // since the last item counts as a comms failure. The check runs on
                                // every streaming pass, including passes that handle a request.
                                if (stream_watch.ElapsedMilliseconds > Constants.StreamTmoutMs)
                                {
                                    Console.WriteLine("Stream timed out!");
                                    comms_fail = true;
                                    break;
                                }
                            }
                            else
                            {
                                if (this._stream_data)
                                {
                                    this._data_is_streaming = StartDataStreaming();
                                    // The item counter and the timeout clock restart when a start
                                    // is attempted. A failed start leaves _data_is_streaming
                                    // false, so the start is retried on the next pass.
                                    do_events = 0;
                                    stream_watch.Restart();
                                }
                                else
                                {
                                    // When the board is idle, GetID serves as a liveness check. A
                                    // reply reporting a version below the minimum also fails it
                                    // and ends the loop.
                                    if (!GetID())
                                    {
                                        Console.WriteLine("Comms have been lost!");
                                        comms_fail = !_kill_comms_worker;
                                        break;
                                    }
                                }
                            }
                        }  // End of if _ausb_present
                        else
                        {
                            // While the board is absent, each pass sleeps 100 ms, stops any
                            // unwanted stream, re-polls the configuration and reports USB status.
                            Thread.Sleep(100);

                            if (_kill_comms_worker)
                            {
                                break;
                            }

                            // Stop data stream if it is no longer requested
                            if (!_stream_data && _data_is_streaming)
                            {
                                _data_is_streaming = !this.StopDataStreaming();
                            }

                            // Update USB status string and Link IP address
                            if(!ConfigEvalBoard(false))
                            {
                                comms_fail = !_kill_comms_worker;
                                break;
                            }
               
                            // Clearing board_configured makes the board go through the full
                            // configuration pass in the present branch when it becomes present
                            // again.
                            Insight.Event.RaiseEvent(Insight.Event.Values.EvalBoardUSB_STATUS, this.LastUSBParseResult);
                            board_configured = false;
                        }
                    }
                }

                // comms_fail is false only when the loop ended because of a kill request, so the
                // worker reports the disconnect and the thread ends.
                if (!comms_fail)
                {
                    Console.WriteLine ("Exiting comms worker!");
                    Insight.Event.RaiseEvent (Insight.Event.Values.Disconnect_OK, "Reset");
                    return;
                }

                Console.WriteLine ("CommsWorker: Failed, resetting");
                // After the reset event, the outer loop goes back to waiting for the next Connect
                // call.
                Insight.Event.RaiseEvent (Insight.Event.Values.EvalBoardComms_RESET, "Reset");
            }
		}

		/// <summary>
		/// Runs an optional reset, then ID, fixed stats and live stats, stopping at the first
		/// failure; the live stats set _ausb_present. Only a present board then gets its rated
		/// current and Configs read. The start event is raised on every call, including each rescan
		/// poll and each pass with the board absent.
		/// </summary>
		private bool ConfigEvalBoard(bool reset) 
		{			
			Insight.Event.RaiseEvent (Insight.Event.Values.EvalBoardConfig_START, "TODO");

			bool result = true;

            if (reset)
            {
                result = result && Reset();       // This will flush out the evaluation board upon initial connection
            }

            if (result)
            {             
                result = GetID() && GetFixedStats() && GetLiveStats();
            }
           
            if (result && _ausb_present)
            {
                result = GetDeviceRatedCurrent() && GetEvalBoardChangableInfo(false);
            }

			return result;
		}

		/// <summary>
		/// do_event only controls whether a failure event is raised, and ConfigEvalBoard passes
		/// false. A failure here does not affect the identity or stats already read.
		/// </summary>
		private bool GetEvalBoardChangableInfo(bool do_event) 
		{
			Insight.Event.RaiseEvent (Insight.Event.Values.EvalBoardConfig_INFO, "20, Retrieving network status");

			if (GetFTPRoot())
			{
				Insight.Event.RaiseEvent (Insight.Event.Values.EvalBoardConfig_INFO, "22, Retrieving configuration..");
				try{
					// The board address comes from the connection as a network connection. If the
					// cast yields null, Parse rejects the address, or building Configs throws, the
					// exception is caught, the method returns false and the earlier Configs stays.
					this.Configs = new Configs (IPAddress.Parse ((_con as SCPI.NetworkConnection).IPAddress), FTPRootPath);
					return true;
				}
				catch(Exception e)
				{
					Console.WriteLine ("Error whilst reading configuration!");
					Console.WriteLine("Caught exception: " + e);
				}
			}

			if (do_event)
			{
				Insight.Event.RaiseEvent (Insight.Event.Values.EvalBoardInfo_FAILED, "TODO");
			}
			return false;
		}


        // This return true if the etb has replied and we can communicate with it - note that restart events may cause
        // the config to flush
        private bool Reset() 
		{
            SCPI.ResetRequest req = new SCPI.ResetRequest (this._con);
            req.Do();
			return req.Succeeded;
		}

        private bool Restart()
        {
            // Used only by the rescan; the board then drops its link and is expected to report
            // itself present again.
            SCPI.AppRestartRequest req = new SCPI.AppRestartRequest(this._con);
            req.Do();
            return req.Succeeded;
        }

        private bool SendHeartbeat()
        {
            SCPI.AppHeartBeatRequest req = new SCPI.AppHeartBeatRequest(this._con);
            req.Do();

            return req.Succeeded;
        }

        private bool SetRTCTime()
        {
            // Current UTC time as seconds since the Unix epoch, narrowed from long to int for the
            // request.
            int utc = (int)DateTimeOffset.UtcNow.ToUnixTimeSeconds();

            SCPI.SetRTCRequest req = new SCPI.SetRTCRequest(this._con, utc);
            req.Do();

            return req.Succeeded;
        }

        private bool SyncFilesystem()
        {
            SCPI.FileSyncRequest req = new SCPI.FileSyncRequest(this._con);
            // The response text is only logged; the null-conditional copes with a result of
            // another type, and success comes from req.Succeeded.
            SCPI.FileSyncRequestResult rr = req.Do() as SCPI.FileSyncRequestResult;
            Console.WriteLine($"File sync response was {rr?.Response}");

            return req.Succeeded;
        }

        /// <summary>
        /// Return true if the request succeeded and a valid SCPI version was reported - the ID fields are only
        /// updated when the request succeeds.
        /// </summary>
        private bool GetID() 
		{
			Insight.Event.RaiseEvent (Insight.Event.Values.EvalBoardConfig_INFO, "50,Retrieving eval board ID..");

            SCPI.IDRequest req = new SCPI.IDRequest(this._con);
            SCPI.IDRequestResult rr = req.Do() as SCPI.IDRequestResult;

			if (req.Succeeded) 
			{
                rr.Print();

				this.Manufacturer	= rr.Manufacturer;
				this.Model 			= rr.Model;
				this.Serial			= rr.SerialNumber;
				this.SCPIVersion 	= rr.Version;
                // A reply below MinSCPIVersion still overwrites the identity fields but returns
                // false, which the worker treats as lost comms.
                if(SCPIVersion >= Constants.MinSCPIVersion)
                {
                    return true;
                }
			}

            return false;
		}

        private bool TriggerModelCal() 
        {
            var req = new SCPI.TriggerModelCalibrationRequest(this._con);
            req.Do();

            return req.Succeeded;
        }

        private bool TriggerMarkLog()
        {
            var req = new SCPI.MarkLogfileRequest(this._con);
            req.Do();

            return req.Succeeded;
        }

        private bool SetVceComp()
        {
            var req = new SCPI.SetVceCompRequest(this._con, this._vce_comp_lower, this._vce_comp_upper);
            req.Do();

            return req.Succeeded;
        }

        private bool FactoryModelCal()
        {
            var req = new SCPI.FactoryModelCalibrationRequest(this._con);
            req.Do();

            return req.Succeeded;
        }

        private bool BootModelCal()
        {
            var req = new SCPI.BootModelCalibrationRequest(this._con);
            req.Do();

            return req.Succeeded;
        }

        private bool EnableModelStats(bool enable)
        {
            SCPI.Request req;

            // Both request types share the Request base, so one Do and Succeeded path serves
            // enabling and disabling.
            if(enable) { req = new SCPI.EnableModelStatsRequest(this._con); }
            else { req = new SCPI.DisableModelStatsRequest(this._con); }
            
            req.Do();
            return req.Succeeded;
        }

        private bool GetFixedStats()
        {
			Insight.Event.RaiseEvent (Insight.Event.Values.EvalBoardConfig_INFO, "80, Retrieving fixed stats..");

            SCPI.GetTJBFixedStatsRequest req = new SCPI.GetTJBFixedStatsRequest(this._con);
            SCPI.GetTJBFixedStatsRequestResult rr = req.Do() as SCPI.GetTJBFixedStatsRequestResult;

            if (req.Succeeded)
            {
                this.TjEstVersion = rr.TjEstVsn;
                this.TjEstRtVersion = rr.TjEstRtVsn;

                this.PartNumber = rr.PartNumber;
                this.MasterPath = rr.MasterPath;
                this.SlaveCount = rr.SlaveCount;
                this.SlavePaths = rr.SlavePaths;

                // Whether the board logs its IR sensors comes from the fixed stats.
                this.IRLoggingEnabled = rr.LogIRSensors;

                return true;
            } 
            else
            {
                return false;
            }       
        }

        private bool GetLiveStats()
        {
            Insight.Event.RaiseEvent(Insight.Event.Values.EvalBoardConfig_INFO, "82, Retrieving live stats..");

            SCPI.GetTJBLiveStatsRequest req = new SCPI.GetTJBLiveStatsRequest(this._con);
            SCPI.GetTJBLiveStatsRequestResult rr = req.Do() as SCPI.GetTJBLiveStatsRequestResult;

            if (req.Succeeded)
            {
                // Presence requires both strings to match exactly, the same test the streaming
                // loop applies to streamed live stats.
                this.UpdateLiveStats(rr);

                // Check status string and rtos status
                this._ausb_present = this.LastUSBParseResult == "Ok" && this.RTOSState == "RTOS Running";
                
                return true;
            }
            
            return false;
        }

        /// <summary>
        /// Copies every live stat and raises the stats-updated event; when called from the worker,
        /// handlers run on the worker thread.
        /// </summary>
        private void UpdateLiveStats(SCPI.GetTJBLiveStatsRequestResult rr)
        {
            this.RegReadCount = rr.RegReadCount;
            this.MaxRTOSLatencyUs = rr.MaxRTOSLatencyUs;
            this.MinPLQueueElems = rr.MinPLQueueElems;
            this.PLRTOSFailures = rr.PLRTOSFailures;
            this.PLEnqueueFailCount = rr.PLEnqueueFailCount;
            this.LogfileName = rr.LogfileName;
            this.LogFileSizeBytes = rr.LogFileSizeBytes;
            this.LogFileMarkVal = rr.LogFileMarkVal;
            this.LogState = rr.LogState;
            this.IdleTimerS = rr.IdleTimerS;
            this.LogDevFreeSpaceMbs = rr.LogDevFreeSpaceMbs;
            this.RTLogQMinElemsFree = rr.RTLogQMinElemsFree;
            this.SpiCRCErrorCount = rr.SpiCRCErrorCount;
            this.LogQMaxNelems = rr.LogQMaxNelems;
            this.LogReplayFileName = rr.LogReplayFileName;
            this.LogReplayPerc = rr.LogReplayPerc;
            this.IpAddress = rr.IpAddress;
            this.MasterFreeSpaceMbs = rr.MasterFreeSpaceMbs;
            this.SlavesFreeSpaceMbs = rr.SlavesFreeSpaceMbs;
            this.LastUSBParseResult = rr.LastUSBParseResult;
            this.RTOSState = rr.RTOSState;

            Insight.Event.RaiseEvent(Insight.Event.Values.EvalBoardStats_UPDATED, "");
        }

        private void UpdateModelStats(SCPI.GetTJBModelStatsRequestResult rr)
        {
            // Update all TJ model cal stats
            this.IlStats = rr.IlStats.Copy();
            // Each stats block is stored through its result's Copy method.
            this.DlStats = rr.DlStats.Copy();
            this.IuStats = rr.IuStats.Copy();
            this.DuStats = rr.DuStats.Copy();

            this.HiPriMaxUs = rr.HiPriMaxUs;
            this.LoPriMaxUs = rr.LoPriMaxUs;
            this.HiPriMaxAvgUs = rr.HiPriMaxAvgUs;
            this.LoPriMaxAvgUs = rr.LoPriMaxAvgUs;
            this.HiPriLastAvgUs = rr.HiPriLastAvgUs;
            this.LoPriLastAvgUs = rr.LoPriLastAvgUs;
            this.EnqueueFailCount = rr.EnqueueFailCount;
            this.CalBufCount = rr.CalBufCount;
            this.CalIterCount = rr.CalIterCount;
            this.CalDone = rr.CalDone;

            Insight.Event.RaiseEvent(Insight.Event.Values.EvalBoardModelStats_UPDATED, "");
        }

        private bool GetFTPRoot()
        {
            Insight.Event.RaiseEvent(Insight.Event.Values.EvalBoardConfig_INFO, "85,Retrieving FTP root..");

            SCPI.GetTJBFTPRootRequest req = new SCPI.GetTJBFTPRootRequest(_con);
            SCPI.GetTJBFTPRootRequestResult rr = req.Do() as SCPI.GetTJBFTPRootRequestResult;

            if (req.Succeeded)
            {
                // Example: a reply of "\"/run/media/usb0\"" loses its leading quote and
                // "/run/media/" on the first Replace, giving "usb0\"", and the second Replace
                // strips the remaining quote, leaving "usb0".
                rr.Print();

                // FTP data being served from user facing directory. So get rid of the root/media/etc path.
                this.FTPRootPath = rr.FTPRootPath.Replace("\"/run/media/", "").Replace("\"", "");

                return true;
            }

            return false;
        }

        /// <summary>
        /// Only called for a present board, so DeviceRatedCurrent keeps its old value until the
        /// board is present.
        /// </summary>
        private bool GetDeviceRatedCurrent()
        {
            Insight.Event.RaiseEvent(Insight.Event.Values.EvalBoardConfig_INFO, "88: Retrieving device rated current...");

            
            SCPI.GetDeviceRatedCurrentRequest req = new SCPI.GetDeviceRatedCurrentRequest(_con);
            SCPI.GetDeviceRatedCurrentRequestResult rr = req.Do() as SCPI.GetDeviceRatedCurrentRequestResult;

            if (req.Succeeded)
            {
                rr.Print();
                this.DeviceRatedCurrent = rr.RatedCurrent;

                return true;
            }

            return false;
        }

        #region Data Streaming
        private bool StartDataStreaming()
        {
            SCPI.StartDataStreamRequest req = new SCPI.StartDataStreamRequest(this._con);
            req.Do();

            return req.Succeeded;
        }

        private bool StopDataStreaming()
        {
            SCPI.StopDataStreamRequest req = new SCPI.StopDataStreamRequest(this._con);
            req.Do();

            if (req.Succeeded)
            {
                // Note - this is necessary to a avoid 'exit streaming' race issue in the UC which could cause
                // follow up requests to become out of sequence
                new SCPI.SynchroniseRequest(this._con).Do();
            }

            // The result of the synchronise request is ignored; the return value reflects only the
            // stop request.
            return req.Succeeded;
        }

        // Default timeout
        private bool GetNextStreamedItem(out SCPI.RequestResult rr)
        {
            // A zero timeout is passed to the request.
            return GetNextStreamedItem(out rr, 0);
        }

        private bool GetNextStreamedItem(out SCPI.RequestResult rr, int tmout_ms)
        {
            SCPI.GetNextDataStreamRequest req = new SCPI.GetNextDataStreamRequest(this._con, tmout_ms);
            rr = req.Do();
            // Any non-null result counts as an item; the caller sorts items by their result type.
            return rr != null;
        }
        #endregion
    }
}
