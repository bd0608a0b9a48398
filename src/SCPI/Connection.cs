/*
 * Manages a text-console link to an adapter as a state machine. Connection holds the shared _state
 * and wraps abstract transport primitives in public calls that only reach the device in a
 * Connected_* state. ConsoleConnection builds those primitives on a line-based device. Its Connect
 * probes the device by writing "Hello!" and reading the reply, then starts SCPI, breaks into a
 * running program, or leaves the bootloader. EnterBLD and LeaveBLD reboot between the running
 * system and the bootloader while watching boot text. Progress goes out through Event.RaiseEvent,
 * with INFO texts that start with a progress number and a comma.
 */
namespace SCPI
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using LanviVel;
    using Insight;

    public class ConnectionException : Exception
    {
        public ConnectionException() : base() { }
        public ConnectionException(string message) : base(message) { }

    }

    /// <summary>
    /// Public methods test IsConnected before touching the transport. The Connecting_* states do
    /// not count as connected, so ordinary traffic is blocked while a connect or bootloader switch
    /// runs. Those sequences call the protected primitives directly.
    /// </summary>
    public abstract class Connection
    {

        /// <summary>
        /// Only the three Connected_* values let SendCmd, ReceiveResp, SendBytes and ReceiveByte
        /// reach the device.
        /// </summary>
        public enum State
        {
            Disconnected,
            Connecting_SCPI,
            Connected_SCPI,
            Connected_Console, // e.g. not SCPI
            Connecting_BLD,
            Connected_BLD
        }
        /// <summary>
        /// Written by Connect, Disconnect, EnterBLD and LeaveBLD, and reset by SendCmd and
        /// SendBytes when they find no link.
        /// </summary>
        protected Connection.State _state;
        protected string _device_name; // e.g. port name

        public abstract bool IsUSB();
        public abstract Boolean Connect();
        public abstract Boolean Disconnect();
        public abstract String Name();

        protected abstract Boolean SendLine(String cmd);
        /// <summary>
        /// In ConsoleConnection this returns the next unfiltered line or null, and InhibitEvents
        /// suppresses the Receive_* events.
        /// </summary>
        protected abstract String ReceiveLine(Boolean InhibitEvents);
        protected abstract Boolean SendRawBytes(Byte[] data);
        protected abstract Boolean ReceiveRawByte(out Byte b);
        /// <summary>
        /// Override and Restore bracket a read with a different timeout. Restore goes back to the
        /// connection's normal timeout, not to the previous override.
        /// </summary>
        protected abstract void OverrideReceiveTimeout(int tmout_ms);
        protected abstract void RestoreReceiveTimeout();

        public virtual Boolean IsConnected()
        {
            return (_state == State.Connected_SCPI ||
                _state == State.Connected_BLD ||
                _state == State.Connected_Console);
        }

        public Boolean IsConnectedSCPI()
        {
            return (_state == State.Connected_SCPI);
        }
        public Boolean IsConnectedBLD()
        {
            return (_state == State.Connected_BLD);
        }
        public Boolean IsConnectedConsole()
        {
            return (_state == State.Connected_Console);
        }

        /// <summary>
        /// Joins the runtime type name and the device name with no separator between them.
        /// </summary>
        public String Type()
        {
            return GetType()?.ToString() + _device_name;
        }

        /// <summary>
        /// True for Disconnected and also for Connecting_SCPI and Connecting_BLD, because
        /// IsConnected does not count those. The first test is already covered by the second.
        /// </summary>
        public Boolean IsDisconnected()
        {
            return (((_state == State.Disconnected) || (!IsConnected())) ? true : false);
        }

        public Connection()
        {
            _state = State.Disconnected;
        }

        protected void DoEvent(Event.Values ev, String error)
        {
            Event.RaiseEvent(ev, error);
        }

        /// <summary>
        /// With no link up, the state is forced back to Disconnected before Send_FAIL is raised.
        /// That frees Connect, which only starts from Disconnected.
        /// </summary>
        public Boolean SendCmd(String cmd)
        {
            if (IsConnected())
            {
                return SendLine(cmd);
            }
            else
            {
                _state = State.Disconnected;
                DoEvent(Event.Values.Send_FAIL, "Send: \"" + cmd + "\" FAIL - Not Connected!");
                return false;
            }
        }

        /// <summary>
        /// Returns null both when not connected and when the transport throws. The exception only
        /// goes to the console, so a caller sees a missing reply either way.
        /// </summary>
        public String ReceiveResp(Boolean InhibitEvents)
        {
            if (IsConnected())
            {
                try
                {
                    return ReceiveLine(InhibitEvents);
                }
                catch (Exception e)
                {
                    Console.WriteLine("Exception caught during ReceiveLine(): " + e);
                    /* fall out to returning null */
                }
            }
            return null;
        }

        /// <summary>
        /// Swaps in override_tmout_ms for this one read. The inner ReceiveResp catches its own
        /// exceptions, so the restore step also runs after a failed read.
        /// </summary>
        public String ReceiveResp(Boolean InhibitEvents, int override_tmout_ms)
        {
            if (IsConnected())
            {
                try
                {
                    OverrideReceiveTimeout(override_tmout_ms);
                    String line = ReceiveResp(InhibitEvents);
                    RestoreReceiveTimeout();
                    return line;
                }
                catch (Exception e)
                {
                    Console.WriteLine("Exception caught during ReceiveResp(): " + e);
                    /* fall out to returning null */
                }
            }
            return null;
        }

        /* These work to/from the adapter in binary. No SCPI parsing/processing. */
        public Boolean SendBytes(Byte[] data)
        {
            if (IsConnected())
            {
                return SendRawBytes(data);
            }
            else
            {
                _state = State.Disconnected;
                DoEvent(Event.Values.Send_FAIL, "Send: \"" + data.ToString() + "\" FAIL - Not Connected!");
                return false;
            }
        }

        /// <summary>
        /// Returns the transport's result as is. With no link, or after an exception, b is set to 0
        /// and false is returned, so a false result never carries a byte.
        /// </summary>
        public Boolean ReceiveByte(out Byte b, Boolean InhibitEvents)
        {
            Boolean ret = false;
            if (IsConnected())
            {
                try
                {
                    return ReceiveRawByte(out b);
                }
                catch (Exception e)
                {
                    Console.WriteLine("Exception caught during ReceiveRawByte(): " + e);
                    /* fall out to returning false */

                }
            }
            else
            {
                Console.WriteLine("Not connected");
            }
            b = 0;
            return ret;
        }

        /// <summary>
        /// Same as the two-argument form, but the read timeout is overridden for this single byte
        /// and then restored.
        /// </summary>
        public Boolean ReceiveByte(out Byte b, int override_tmout_ms, Boolean InhibitEvents)
        {
            Boolean ret = false;
            if (IsConnected())
            {
                try
                {
                    OverrideReceiveTimeout(override_tmout_ms);
                    ret = ReceiveRawByte(out b);
                    RestoreReceiveTimeout();
                    return ret;
                }
                catch (Exception e)
                {
                    Console.WriteLine("Exception caught during ReceiveRawByte() 2: " + e);
                    /* fall out to returning false */
                }
            }
            b = 0;
            return ret;
        }

        /* Optionally overriden by derivatives */
        public virtual Boolean BLDCapable()
        {
            // These defaults suit links without a bootloader path, and every one reports false.
            // Connect treats a false LeaveBLD as a failed recovery.
            return false;
        }
        public virtual Boolean IsVirtual()
        {
            return false;
        }
        public virtual Boolean EnterBLD()
        {
            return false;
        }
        public virtual Boolean LeaveBLD(Boolean in_upgrade)
        {
            return false;
        }

        /// <summary>
        /// Tests only the type family, so any Connection equals any other Connection. GetHashCode
        /// returns 0 for all of them, which keeps the two consistent.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == null)
                return false;
            if (!(obj is Connection))
                return false;
            return true;
        }

        public override int GetHashCode()
        {
            return 0;
        }
    }

    /// <summary>
    /// Implements the Connection primitives over a console device supplied by the Device* calls. It
    /// adds echo checking on sends and drops unsolicited status lines. It also provides the connect
    /// and bootloader sequences.
    /// </summary>
    public abstract class ConsoleConnection : Connection
    {

        protected abstract void OpenDevice();
        protected abstract void CloseDevice();
        protected abstract void SetDeviceReadTimeout(int tmout_ms);
        protected abstract void DeviceWriteLine(String cmd);
        protected abstract String DeviceReadLine();
        protected abstract String DeviceRead();
        protected abstract String DeviceName();
        protected abstract void DeviceWriteBytes(Byte[] data);
        protected abstract Boolean DeviceReadByte(out Byte data);

        /// <summary>
        /// Sent as a line to interrupt whatever program holds the console.
        /// </summary>
        protected String _ctrl_c = "" + '\x03'; /* ASCII Ctrl-C */
        protected String _cr = "" + '\r'; /* ASCII CR */

        /// <summary>
        /// Normal read timeout in milliseconds. Every temporary override is undone by setting this
        /// value again, and no code in this class assigns it.
        /// </summary>
        protected int _read_timeout_ms;
        /// <summary>
        /// Guards only the state check and the move to Connecting_SCPI, so two callers cannot both
        /// start a connect. The slow probing afterwards runs outside the lock.
        /// </summary>
        private object _connect_lock = new object();

        /// <summary>
        /// Prefixes of lines that ReceiveLine skips. A line is dropped if it starts with any entry,
        /// so a line beginning "write config ok" never reaches a caller.
        /// </summary>
        protected List<String> filtered_rsps = new List<string>() { "icp",
                                                                    "/bin/download: unsuccessful",
                                                                    "write config failed",
                                                                    "write config ok",
                                                                    "refreshed pld ok",
                                                                    "read config ok",
                                                                    "read config failed",
                                                                    "read event summary ok",
                                                                    "reset event ok",
                                                                    "coap request ok"};

        public ConsoleConnection() : base() { }

        /// <summary>
        /// Returns true when the link ends in Connected_SCPI. It also returns true early in two
        /// other cases, after raising Require_DfltFirmware. If no scpi program exists, the state is
        /// Connected_Console. If leaving the bootloader fails, the state stays Connected_BLD.
        /// </summary>
        public override Boolean Connect()
        {
            String err = null;
            Boolean refused = false, opened = false;
            lock (_connect_lock)
            {
                if (_state != State.Disconnected)
                {
                    // If the state is already Connected_SCPI, this path reports Connect_OK. From
                    // any other state it reports Connect_FAIL and leaves the state to the call
                    // that holds it.
                    refused = true;
                    goto error_close;
                }
                _state = State.Connecting_SCPI;       // prevent further connect attempts
            }
            DoEvent(Event.Values.Connect_INFO, "5,Opening device..");
            try
            {

                // An exception here counts as failure, and opened stays false so the shared exit
                // does not close a device that never opened.
                OpenDevice();
                opened = true;

            }
            catch (Exception e)
            {
                DoEvent(Event.Values.Connect_INFO, "100,System couldn't open device: " + e);
                err = "\nCouldn't open device " + DeviceName() + "\n\nPlease check adapter is connected and powered on";
                goto error_close;
            }

            // The probe reads below depend on the normal timeout to end when the adapter stays
            // silent.
            SetDeviceReadTimeout(_read_timeout_ms);

            String line;

            // Each pass reruns the startup check, then writes "Hello!" directly so this code reads
            // the echo rather than SendLine. A first reply that is null or lacks the echo leaves
            // the loop and is judged below. After the echo, a shell "can't execute" reply starts
            // scpi. A bootloader reply tries LeaveBLD and loops. Silence sends Ctrl-C and loops.
            // Any other line is taken as the SCPI reply.
            do
            {                 // loop until connected or failed
                /* Check for application startup and terminate if running */
                if (!CheckAdapterStartup())
                {
                    DoEvent(Event.Values.Connect_INFO, "100,Failed to kill existing app on Adapter");
                    err = "\nCouldn't shut down existing adapter application\n\nPlease reset your adapter and try again";
                    goto error_close;
                }

                /* send a command to see what we get */
                DeviceWriteLine("Hello!");
                // Events are not inhibited, so the probe traffic shows up as Receive_* events.
                line = ReceiveLine(false);

                if (line != null && line.Contains("Hello!"))
                { // echo back - telltale sign console versions
                    line = ReceiveLine(false); // eat CR/LF
                    if (line != null)
                    {
                        if (line.Contains("hush: can't execute 'Hello!': No such file or directory"))
                        { // no application running
                            DoEvent(Event.Values.Connect_INFO, "90,Starting SCPI");
                            // SendLine checks the echo of "scpi" itself, so the next read is the
                            // shell's answer if the program is missing.
                            SendLine("scpi");                   // so start SCPI..
                            line = ReceiveLine(false);

                            if (line != null && line.Contains("hush: can't execute 'scpi': No such file or directory"))
                            {
                                // Neither the older firmware or regular application  are installed.
                                _state = State.Connected_Console;
                                Event.RaiseEvent(Event.Values.Require_DfltFirmware, "The adapter firmware needs to be upgraded for use with this tool.");
                                DoEvent(Event.Values.Connect_INFO, "95, SCPI failed");
                                return true;
                            }

                            // A nonsense command makes a running SCPI answer with its Undefined
                            // header error. The check after the loop takes that as proof SCPI is
                            // up.
                            SendLine("wibble");                         // send something to clear errors
                            line = ReceiveLine(false);
                            break;

                        }
                        else if (line.Contains("Unknown command 'Hello!' - try 'help'"))
                        { // in bootloader! loader commands begin with a different character
                            // The bootloader answers "Unknown command" where the shell would say
                            // "can't execute", which is how the two are told apart.
                            DoEvent(Event.Values.Connect_INFO, "10, In bootloader, attempting to reset");
                            _state = State.Connected_BLD;
                            // A successful LeaveBLD leaves Connected_Console, and continue probes
                            // again from the freshly booted system.
                            if (LeaveBLD(false) == true)
                            {
                                continue;
                            }
                            Event.RaiseEvent(Event.Values.Require_DfltFirmware, "The adapter is not booting up properly. You can power cycle and tryto connect again, or you can program the default firmware to try torecover your device.");
                            return true; // force menu to show, probably just need to firmware to run SCPI from flash by default
                        }
                        else
                        {
                            break;                  // echo back means SCPI
                        }
                    }
                    else
                    {                           // null back means something running, but doesnt echo back
                        Console.WriteLine("Trying to kill a suspected running application!");
                        // Ctrl-C goes through SendLine, which first drains pending output and then
                        // checks its echo.
                        SendLine(_ctrl_c);           // either break out of running application
                        continue;                       // then start the loop over
                    }
                }
                else     // fall out
                {
                    break;
                }
            } while (true);

            // Only the SCPI error line for an undefined header counts as success, e.g. **ERROR:
            // -113, "Undefined header" sets Connected_SCPI. Any other line becomes part of the
            // failure message.
            if (line != null)
            {
                if (line.Contains("**ERROR: -113, \"Undefined header\""))
                { // scpi is running
                    DoEvent(Event.Values.Connect_INFO, "95, SCPI is running");
                    _state = State.Connected_SCPI;
                }
                else
                {
                    // some other error
                    err = "\nFailed to start SCPI with unknown error:\n\n\"" + line + "\"\n\nPlease reset your adapter and try again";
                    DoEvent(Event.Values.Connect_INFO, "100, Adapter failed to start SCPI");
                }
            }
            else
            {
                err = "\nCommunication with the adapter has stopped\n\nPlease reset your adapter and try again";
                DoEvent(Event.Values.Connect_INFO, "100, Adapter is uncommunicative");
            }

            // Shared exit for every path. Short of Connected_SCPI, the device is closed only if it
            // opened, and the state is reset unless this call was refused. Connect_FAIL is always
            // raised, with a default message when none was set.
            error_close:
            /* do some error management */
            if (_state == State.Connected_SCPI)
            {
                DoEvent(Event.Values.Connect_OK, "Connected to Adapter");
            }
            else
            {
                if (opened)
                    CloseDevice();
                if (!refused)
                    _state = State.Disconnected;
                if (err == null)
                    err = "\nCommunication with Adapter failed\n\nPlease reset your adapter and try again";
                DoEvent(Event.Values.Connect_FAIL, err);
            }
            return (_state == State.Connected_SCPI) ? true : false;
        }

        /// <summary>
        /// Sends Ctrl-C before closing so a program still running on the adapter is interrupted.
        /// From Disconnected or a Connecting_* state nothing is sent and Disconnect_FAIL is raised.
        /// </summary>
        public override Boolean Disconnect()
        {
            if (_state == State.Connected_SCPI || _state == State.Connected_BLD || _state == State.Connected_Console)
            {
                SendLine(_ctrl_c);
                CloseDevice();
                _state = State.Disconnected;
                DoEvent(Event.Values.Disconnect_OK, "Disconnected from Adapter OK");
                return true;
            }
            else
            {
                DoEvent(Event.Values.Disconnect_FAIL, "Adapter is not connected");
                return false;
            }
        }

        public override Boolean BLDCapable()
        {
            return true;
        }

        /* found this out ! ctrl-c stops autoboot, blank line brings prompt */
        public override bool EnterBLD()
        {
            // EnterBLD drains pending output, then sends Ctrl-C raw and requires a reply with a
            // line break and a " #" prompt. Next it sends reboot and waits for a known boot line.
            // It then requires the autoboot countdown text, sends CR, and requires the bootloader
            // prompt. An existing Connected_BLD returns true at once, and any state except
            // Connected_SCPI or Connected_Console fails.
            String s;
            Byte[] ctrlc = new Byte[] { 3 };
            State prev_state = _state;

            if (_state == State.Connected_BLD)
            {
                return true;
            }

            if (_state != State.Connected_SCPI && _state != State.Connected_Console)
            {
                Console.WriteLine("EnterBLD: Err 1");
                goto err;
            }
            // Connecting_BLD blocks public sends while the sequence runs, so only the protected
            // calls below reach the device.
            _state = State.Connecting_BLD;

            if ((s = ReceiveLine(true)) != null)
            {
                Console.WriteLine("Cleared startup stuff: \"" + s + "\"");
            }
            // Sent raw so no echo check is made. DeviceRead then takes whatever output is waiting
            // rather than a single line.
            SendRawBytes(ctrlc);
            s = DeviceRead();
            // The first check needs a line break, the second a shell prompt. Both fail the same
            // way, via err.
            if (s == null || (!s.Contains("\n") && !s.Contains("\r")))
            { /* sometimes the prompt is \n only, sometimes \r\n. it doesn't matter,
                  send an rtn anyway to make sure we have a response */
                Console.WriteLine("EnterBLD: Err 2");
                if (s != null)
                {
                    Console.WriteLine("Contents of rx were: \"" + s + "\"");
                    foreach (char c in s)
                    {
                        Console.WriteLine("Char was \"{0}\"", (Byte)c);
                    }
                }
                else
                {
                    Console.WriteLine("Recieved nothing!");
                }
                goto err;
            }
            else if (s == null || (!s.Contains(" #")))
            {
                Console.WriteLine("EnterBLD: Err 2.5");
                if (s != null)
                {
                    Console.WriteLine("Contents of rx were: \"" + s + "\"");
                }
                else
                {
                    Console.WriteLine("Recieved nothing!");
                }
                goto err;
            }
            // Goes through SendLine, so the echo of "reboot" must come back before the boot output
            // is scanned.
            SendLine("reboot");
            try
            {
                // Boot output can pause between lines, so each read waits up to 10 s until the
                // known boot line appears. A null read ends the scan as a failure.
                OverrideReceiveTimeout(10000);
                while ((s = ReceiveLine(true)) != null)
                {
                    if (s.Contains("Net:   LPC18XX_MAC"))
                    {
                        break;
                    }
                }
                if (s == null)
                {          /* scanned through until a known bootup string..*/
                    Console.WriteLine("EnterBLD: Err 3");
                    goto err;
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("EnterBLD: Exception: " + e.ToString());
                Console.WriteLine("EnterBLD: Err 4");
                goto err;
            }
            RestoreReceiveTimeout();

            /* This gives the device a bit of time to start, kind of overlapping with the reset as well */
            s = DeviceRead();
            // The countdown text must be present, because the CR below only helps while the
            // countdown runs.
            if (s == null || (!s.Contains("Hit any key to stop autoboot")))
            {
                Console.WriteLine("EnterBLD: Err 4.5");
                goto err;
            }
            // A single CR during the autoboot countdown stops it and brings up the bootloader
            // prompt.
            Byte[] cr = new Byte[1] { 0xD };
            DeviceWriteBytes(cr);
            s = DeviceRead();
            // Seeing the bootloader prompt is the only proof that the switch succeeded.
            if (s == null || !s.Contains("Insight-Adapter>"))
            {
                Console.WriteLine("EnterBLD: Err 5");
                if (s != null)
                {
                    Console.WriteLine("Contents of rx were: \"" + s + "\"");
                }
                else
                {
                    Console.WriteLine("Recieved nothing!");
                }
                goto err;
            }
            _state = State.Connected_BLD;
            return true;

            err:
            // A failed attempt goes back to the state it started from, so Disconnect can still
            // close the device.
            _state = prev_state;
            RestoreReceiveTimeout();
            return false;
        }

        /// <summary>
        /// Resets out of the bootloader and follows the boot log. It waits for the kernel start
        /// line, turns log lines into progress until a row of hash marks, then waits for the first
        /// shell prompt. With in_upgrade it raises UpdateBootup_* events and turns off adapter
        /// scanning, otherwise it reports progress as Connect_INFO. Success leaves
        /// Connected_Console.
        /// </summary>
        public override bool LeaveBLD(bool in_upgrade)
        {
            String s;
            String failure_msg = "";
            int retry_cnt = 0;

            if (in_upgrade)
            {
                Event.RaiseEvent(Event.Values.UpdateBootup_START, failure_msg);
                Event.RaiseEvent(Event.Values.UpdateBootup_INFO, "5, Checking state..");
            }

            // Only valid from Connected_BLD, so Connect sets that state before calling this.
            if (_state != State.Connected_BLD)
            {
                Console.WriteLine("LeaveBLD: Err 1");
                goto err;
            }

            if (in_upgrade)
            {
                Event.RaiseEvent(Event.Values.UpdateBootup_INFO,"10, Resetting..");
            }

            // Written directly because the bootloader echo is not checked here. The 10 s timeout
            // covers gaps in the boot output.
            DeviceWriteLine("reset");
            OverrideReceiveTimeout(10000);
            // ReceiveLine gives null when a read times out or fails.
            while ((s = ReceiveLine(true)) != null)
            {
                if (s.Contains("Starting kernel ..."))
                {
                    break; /* good */
                }
                else if (s.Contains("ERROR: can't get kernel image!"))
                {
                    Console.WriteLine("LeaveBLD: Err 3");
                    failure_msg = "Kernel image is corrupt.";
                    goto err;
                }
                else if (s == "")
                {
                    // Counts consecutive empty lines, and any non-empty line resets it. The
                    // eleventh empty line in a row returns false at once, bypassing the err block.
                    retry_cnt++;
                    if (retry_cnt > 10)
                    {
                        Console.WriteLine("Many empty responses recieved!");
                        return false;
                    }
                }
                else
                {
                    retry_cnt = 0;
                }
                Console.WriteLine("Rxed:" + s);
            }
            // A null here means a read timed out or failed before the kernel start line arrived.
            if (s == null)
            {
                Console.WriteLine("LeaveBLD: Err 4");
                failure_msg = "The adapter stopped responding.";
                goto err;
            }

            int line_count = 0;
            try
            {
                while ((s = DeviceReadLine()) != null)
                {
                    // line_count stops at 111, so progress runs from 10 up to 99. For example, 50
                    // lines give 10 + (int)(50/111*89) = 10 + 40 = 50.
                    if (line_count < 111) { line_count++; }

                    int boot_progress = 10 + (int)(((float)line_count / 111.0) * 89);

                    if (in_upgrade)
                    {
                        Event.RaiseEvent(Event.Values.UpdateBootup_INFO, string.Format("{0}, Adapter is booting up..", boot_progress));
                    }
                    else
                    {
                        Event.RaiseEvent(Event.Values.Connect_INFO, string.Format("{0},Adapter is booting up...", boot_progress));
                    }
                    // The row of hash marks ends the progress phase. If the read throws first, the
                    // catch reports a stalled boot.
                    if (s.Contains("#################################################################"))
                    {
                        break;
                    }
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("Stalled bootup!" + e);
                if (s != null)
                {
                    Console.WriteLine("last line received was: \"" + s + "\"");
                }
                failure_msg = "The adapter stopped responding during bootup";
                goto err;
            }
            if (!CmdLine.WaitForInitialLinuxPrompt(this, 1000))
            {
                Console.WriteLine("LeaveBLD: Err 5");
                failure_msg = "The adapter stopped responding.";
                goto err;
            }
            // Upgrades get their completion events only after the prompt has been seen.
            if (in_upgrade)
            {
                /* turn off stuff we dont need any more */
                PIAdapter.Instance.AutoScan(false);
                PIAdapter.Instance.AutoRefreshEvents(false);
                Event.RaiseEvent(Event.Values.UpdateBootup_INFO, "100, Boot complete.");
                Event.RaiseEvent(Event.Values.UpdateBootup_OK, failure_msg);
            }
            _state = State.Connected_Console;
            return true;
            
            err:
            if (in_upgrade)
            {
                Event.RaiseEvent(Event.Values.UpdateBootup_FAIL, failure_msg);
            }
            RestoreReceiveTimeout();
            return false;
        }

        public override Boolean IsUSB()
        {
            return true;
        }

        /// <summary>
        /// Before writing, leftover lines are drained with a 1 ms timeout so the next read is the
        /// echo, and more than 10 of them aborts with false. A send succeeds when the echoed line
        /// contains cmd, so prompt text around it is tolerated. A bad echo raises Send_FAIL and
        /// drains up to 51 more lines so they do not spoil the next command.
        /// </summary>
        protected override Boolean SendLine(String cmd)
        {

            /* clear out any responses we have left lying about */
            SetDeviceReadTimeout(1);
            String rsp;
            int x = 0;
            while ((rsp = ReceiveLine(true)) != null)
            {
                Console.WriteLine("Send: Consuming spurious string: \"" + rsp + "\"");
                if (++x > 10)
                {
                    return false;
                }
                /* just consume */
            }
            SetDeviceReadTimeout(_read_timeout_ms);

            DeviceWriteLine(cmd);
            rsp = ReceiveLine(true);
            // Contains rather than equality, so an echo with a prompt prefix still passes.
            if (rsp != null && rsp.Contains(cmd))
            {
                DoEvent(Event.Values.Send_OK, ">" + cmd);
                return true;
            }
            DoEvent(Event.Values.Send_FAIL, "Send: \"" + cmd + "\" FAIL, rx was: \"" + rsp + "\"");
            x = 0;
            while ((rsp = ReceiveLine(true)) != null)
            {
                Console.WriteLine("Send: Consumed spurious response after bad echo: \"" + rsp + "\"");
                if (++x > 50)
                {
                    break;
                }
            }
            return false;
        }

        /// <summary>
        /// Reads until a line is null or starts with none of the filtered prefixes. Device
        /// exceptions become Receive_TIMEOUT or Receive_FAIL events unless inhibited, followed by a
        /// null return.
        /// </summary>
        protected override String ReceiveLine(Boolean InhibitEvents)
        {
            String rcv = null;

            try
            {
                do
                {
                    // Cleared before each read, so a throwing read leaves null rather than a line
                    // that was filtered out.
                    rcv = null;
                    rcv = DeviceReadLine();
                } while (rcv != null && filtered_rsps.Any(s => rcv.StartsWith(s)));

                if (!InhibitEvents)
                {
                    DoEvent(Event.Values.Receive_OK, "<" + rcv.TrimEnd('\r', '\n'));
                }

            }
            catch (Exception e)
            {
                if (!InhibitEvents)
                {
                    if (e is TimeoutException)
                    {
                        DoEvent(Event.Values.Receive_TIMEOUT, "Receive TIMEOUT");
                    }
                    else
                    {
                        DoEvent(Event.Values.Receive_FAIL, "Receive FAILED with " + e);
                    }
                }
            }
            return rcv;
        }

        /* These are non-SCPI methods, ie they send binary data back and forth and bypass any SCPI parsing. */
        protected override Boolean SendRawBytes(Byte[] data)
        {
            // Always reports true, so a write failure shows up only as an exception from
            // DeviceWriteBytes.
            DeviceWriteBytes(data);
            return true;
        }

        protected override Boolean ReceiveRawByte(out Byte b)
        {
            return DeviceReadByte(out b);
        }

        public override String Name()
        {
            return "Console (" + DeviceName() + ")";
        }
        /// <summary>
        /// Returns false only when the adapter keeps printing lines well after Ctrl-C.
        /// </summary>
        private Boolean CheckAdapterStartup()
        {
            // Stays true unless three hundred lines arrive before the adapter goes quiet.
            Boolean carry_on = true;
            int count = 0;

            DoEvent(Event.Values.Connect_INFO, "5, Checking for startup");
            SendLine("Hello!");
            String line = ReceiveLine(false);

            /* send a command to see what we get, if we get a 'command not found',
               then the app is not running, otherwise we see the echo of the command,
               which means it is running. */
            if (line == null || (!line.Contains("hush: can't execute 'Hello!': No such file or directory") &&
                !line.Contains("**ERROR: -113, \"Undefined header\"")))
            {
                // Neither expected reply came, so the adapter is taken to be booting or running
                // something, and reading continues with a 5 s timeout until it goes quiet. Below
                // 140 received lines, progress maps to 20..79, e.g. 70 lines gives 70*60/140+20 =
                // 50. The 170th line triggers a Ctrl-C and the 300th gives up.
                OverrideReceiveTimeout(5000);
                while (((line = ReceiveLine(false)) != null) && (carry_on == true))
                {
                    count++;
                    switch (count)
                    {
                        case 170:
                            DoEvent(Event.Values.Connect_INFO, "60, Attempting to terminate shell process");
                            SendLine(_ctrl_c);
                            break;

                        case 300:
                            DoEvent(Event.Values.Connect_INFO, "100, Terminate shell process failed");
                            carry_on = false;
                            break;

                        default:
                            if (count < 140)
                            {
                                DoEvent(Event.Values.Connect_INFO, string.Format("{0},Adapter is booting up...", (count * 60) / 140 + 20));
                            }
                            break;
                    }
                }

                if (carry_on)
                {
                    DoEvent(Event.Values.Connect_INFO, "80, Adapter is booted");
                }
                else
                {
                    DoEvent(Event.Values.Connect_INFO, "100, Adapter stuck in application, please power cycle");
                }
            }
            // Runs on both paths. When no override was made, it just sets the normal timeout
            // again.
            RestoreReceiveTimeout();
            return carry_on;
        }

        /* Use this for long running commands that lack a prompt, e.g. coap requests */
        protected override void OverrideReceiveTimeout(int tmout_ms)
        {
            SetDeviceReadTimeout(tmout_ms);
        }
        protected override void RestoreReceiveTimeout()
        {
            SetDeviceReadTimeout(_read_timeout_ms);
        }
        /// <summary>
        /// Requires both objects to be ConsoleConnection, then defers to the base test, so any two
        /// console links compare equal.
        /// </summary>
        public override bool Equals(object obj)
        {
            Console.WriteLine("In console equals");
            if (obj == null)
                return false;
            if (!(obj is ConsoleConnection))
                return false;

            return base.Equals(obj);
        }

        /// <summary>
        /// The base hash is always 0, so the result is just _read_timeout_ms.
        /// </summary>
        public override int GetHashCode()
        {
            return base.GetHashCode() ^ _read_timeout_ms;
        }
    }
}
