/*
 * A single process-wide dispatcher carries status notifications from comms, update and GUI code to
 * every handler that has registered. Senders call the static RaiseEvent with a Values member and a
 * text string. The one instance then passes both to each registered handler synchronously, on the
 * caller's thread, in registration order. Handlers can only be added, and raising an event with
 * none registered does nothing.
 */
using System;

using LanviVel;

namespace Insight
{
    public sealed class Event
    {
        /// <summary>
        /// The private constructor and the static readonly field make _instance the only Event
        /// object; it is created when the class is first used.
        /// </summary>
        private Event() { }
        private static readonly Event _instance = new Event();

        /// <summary>
        /// Members take implicit values counting up from zero. Inserting a member therefore shifts
        /// the numeric value of every later one, and anything that stores or casts these values as
        /// integers sees the change.
        /// </summary>
        public enum Values
        {
            // Management values
            Die,

            // SCPI Events
            Connect_Born,
            Connect_OK,
            Connect_INFO,
            Connect_FAIL,

            Disconnect_OK,
            Disconnect_FAIL,

            Send_OK,
            Send_FAIL,

            Receive_OK,
            Receive_TIMEOUT,
            Receive_FAIL,

            // AdapterConfig Form
            AdapterConfig_START,
            AdapterConfig_OK,
            AdapterConfig_INFO,
            AdapterComms_RESET,
            AdapterNetConfig_OK,
            AdapterNetConfig_FAILED,
            AdapterInfo_CHANGED,
            AdapterInfo_FAILED,
            /// <summary>
            /// The kernel and FPGA updaters raise this with text that begins with a percentage, as
            /// in "90, Programming Kernel..".
            /// </summary>
            AdapterUpdate_INFO,

            AdapterInstances_WARN,

            AdapterCompatMode_START,
            AdapterCompatMode_END,

            AdapterGatewayMode_START,
            AdapterGatewayMode_END,

            // EvalBoardConfig Form
            EvalBoardConfig_START,
            EvalBoardConfig_OK,
            EvalBoardConfig_INFO,
            EvalBoardInfo_FAILED,
            EvalBoardComms_RESET,
            EvalBoardStats_UPDATED,
            EvalBoardModelStats_UPDATED,
            EvalBoardUSB_STATUS,
            EvalBoardRescan_OK,
            EvalBoardRescan_FAIL,
            EvalBoardRescan_POLL,
            EvalBoardSetup_CLOSED,

            // Popped form event gateway...
            ScatPlotDevice_ENTERED,
            ScatPlotConfig_CHANGED,
            ScatPlotPopped_END,
            ScatPlotDevicePlot_END,
            ScopePlot_RESIZED,
            ScopePlot_SINGLESHOT,
            ScopePlotPopped_END,
            IRDisplayPopped_END,
            LTPlotPopped_END,
            VceCompWindow_CLOSED,
            CommsTXImage_TMOUT,
            CommsRXImage_TMOUT,


            // Overrides
            AdvCfg_ACTIVE,
            AdvCfg_INACTIVE,

            // Scan steps
            Scan_START,
            Scan_OK,
            Scan_FAIL,
            Scan_INFO,
            Scan_NOCFG,
            Scan_CorruptUFM,
            Scan_BLD,
            Scan_UNSUPPORTED,

            // Configuration changes/reverts
            Cfg_CHANGED,
            Cfg_REVERTED,

            // Writing EEPROM
            CfgWrite_OK,
            CfgWrite_INFO,
            CfgWrite_FAILED,

            // Configuration change undo/redo stack actions
            CfgChanges_DO,
            CfgChanges_UNDO,
            CfgChanges_REDO,
            CfgIncorrect_EDIT,
            CfgFatal_Err,
            CfgDescrs_UPDATED,

            // Reading EEPROM data
            CfgData_START,
            CfgData_UPDATED,
            CfgData_FAILED,

            // Firing nASIC new FN value
            FNWrite_OK,
            FNWrite_INFO,
            FNWrite_FAILED,

            NTCLUTWrite_OK,
            NTCLUTWrite_INFO,
            NTCLUTWrite_FAILED,

            // Clearing fault counters
            EventReset_INFO,
            EventReset_OK,
            EventReset_FAILED,

            // Reading fault counters
            EventSummaries_UPDATED,
            EventRefresh_START,

            // Live Measurments
            Measurements_STARTED,
            Measurements_UPDATED,
            Measurements_STOPPED,

            // Synch ADC HOLD 
            SyncADCHold_OK,
            SyncADCHold_FAILED,
            SyncADCHold_INFO,

            // Main treeview interaction
            Treeview_ROWACTIVE,
            Treeview_ROWSELECTED,
            Treeview_COMBOSTART,
            Treeview_COMBOSTOP,

            // Pulse testing statistics treeview interactions
            Pulse_tv0_ROWACTIVE,
            Pulse_tv0_ROWSELECTED,
            Pulse_tv1_ROWACTIVE,
            Pulse_tv1_ROWSELECTED,
            Pulse_tv2_ROWACTIVE,
            Pulse_tv2_ROWSELECTED,
            Pulse_tv3_ROWACTIVE,
            Pulse_tv3_ROWSELECTED,

            // Pulse testing configuraiton
            Pulse_Cfg_CHANGED,
            Pulse_Period_Valid,
            Pulse_Period_Invalid,
            PulseCfg_INFO,
            PulseCfg_OK,
            PulseCfg_FAIL,

            // Firmware update steps
            AdapterUpdate_START,
            AdapterUpdate_OK,
            AdapterUpdate_FAIL,

            GDUpdate_START,
            GDUpdate_OK,
            GDUpdate_FAIL,
            GDUpdate_RECOVERY_OK,
            GDUpdate_RECOVERY_FAIL,

            GDUFMDump_OK,
            GDUFMDump_FAIL,
            GDUFMDump_INFO,
            
            GDUFMWriteDump_OK,
            GDUFMWriteDump_FAIL,
            GDUFMWriteDump_INFO,
                       
            /// <summary>
            /// AdapterUpdate raises this with text of the form "start%, end%, message", covering
            /// the byte range of the file being sent.
            /// </summary>
            Update_INFO,
            
            // Boot code
            UpdateBootup_START,

            UpdateBootup_OK,
            UpdateBootup_FAIL,
            UpdateBootup_INFO,

            // Default app/firmware
            Require_DfltFirmware,
            Offer_DfltFirmware,

            // Gate drive device info
            DeviceInfo_INFO,
            DeviceInfo_CHANGED,
            DeviceInfo_FAILED,
            DeviceInfo_COMPLETE,

            // Gate drive firmware update
            DeviceUpdate_INFO,

            // None (used when passing no status message)
            None
        };

        // Delegate and event definitions
        public delegate void Handler(Values ev, string info);

        /// <summary>
        /// This multicast delegate holds every handler added through DoRegisterHandler. It stays
        /// null until the first handler is added.
        /// </summary>
        private event Handler _handlers;

        public static Event Instance
        {
            get
            {
                return _instance;
            }
        }

        public void DoRegisterHandler(Handler handler)
        {
            // Adding the same handler twice makes it run twice per event, and there is no matching
            // way to remove a handler.
            _handlers += handler;
        }

        private void DoEvent(Values ev, string error)
        {
            // The null check covers the case where nothing has registered yet. If a handler
            // throws, the exception reaches the RaiseEvent caller, and handlers later in the
            // invocation list are not run.
            if (_handlers != null)
                _handlers(ev, error);
        }

        /// <summary>
        /// The string is handed to handlers unchanged. Despite the parameter name, callers also
        /// pass progress and information text through it.
        /// </summary>
        public static void RaiseEvent(Values ev, string error)
        {
            _instance.DoEvent(ev, error);
        }

        /// <summary>
        /// This is the static form of DoRegisterHandler, applied to the single instance.
        /// </summary>
        public static void RegisterHandler(Event.Handler handler)
        {
            _instance.DoRegisterHandler(handler);
        }
    }
}
