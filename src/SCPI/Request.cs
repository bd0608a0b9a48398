/*
 * Runs one SCPI exchange over a Connection. A subclass sets the command text and moves to
 * Initialised, then Do sends it, reads one reply line and passes it to Decode. Decode must set
 * Completed for the exchange to succeed. SCPI error lines, missing replies and unsuccessful
 * decodes are retried up to a per-request count. DoPolledRequest is a separate path that follows
 * the command with *OPC? and waits for a reply starting with 1. IDRequest parses the *IDN? reply,
 * and ResetRequest sends *RST without needing an answer.
 */
namespace SCPI
{
    using System;
    using Insight;
    using System.Text.RegularExpressions;

    /// <summary>
    /// A request runs from Initialised or from a finished state. Uninitialised and InProgress make
    /// Do and DoPolledRequest return null without sending.
    /// </summary>
    public abstract class Request
    {
        public enum RequestState
        {
            Uninitialised,
            Initialised,
            Completed,
            Failed,
            Failed_NoRetry,
            Failed_WaitMore,
            InProgress,
            NeedNextBlock,
        }
        protected RequestState _req_st;
        protected Connection _conn;
        protected String _req;
        protected String _rsp;
        /// <summary>
        /// _norsp makes a reply optional and inhibits its events. With _norspcheck also set, Do
        /// does not read at all.
        /// </summary>
        protected Boolean _norsp;
        protected Boolean _norspcheck;
        /// <summary>
        /// Values of zero or less, including the default -1, keep the connection's normal timeout.
        /// </summary>
        protected int _override_tmout_ms;
        private const int default_retries = 3;
        protected int _retries;
        /// <summary>
        /// Matches lines such as **ERROR: -113, "Undefined header": the marker, an optionally
        /// negative number, a comma and space, then quoted text.
        /// </summary>
        protected string error_pattern = @"^\*\*ERROR: [-]?\d+, "".+""";

        /// <summary>
        /// Every overload leaves the state Uninitialised and _req null. A subclass must set both
        /// before Do will send anything.
        /// </summary>
        public Request(Connection conn)
        {
            _conn = conn;
            _req_st = RequestState.Uninitialised;
            _req = null;
            _rsp = null;
            _norsp = false;
            _norspcheck = false;
            _override_tmout_ms = -1;
            _retries = default_retries;
        }

        public Request(Connection conn, bool norsp)
        {
            _conn = conn;
            _req_st = RequestState.Uninitialised;
            _req = null;
            _rsp = null;
            _norsp = norsp;
            _norspcheck = false;
            _override_tmout_ms = -1;
            _retries = default_retries;
        }

        public Request(Connection conn, bool norsp, bool norspcheck)
        {
            _conn = conn;
            _req_st = RequestState.Uninitialised;
            _req = null;
            _rsp = null;
            _norsp = norsp;
            _norspcheck = norspcheck;
            _override_tmout_ms = -1;
            _retries = default_retries;
        }


        public Request(Connection conn, int override_tmout_ms)
        {
            _conn = conn;
            _req_st = RequestState.Uninitialised;
            _req = null;
            _rsp = null;
            _norsp = false;
            _norspcheck = false;
            _override_tmout_ms = override_tmout_ms;
            _retries = default_retries;
        }

        public Request(Connection conn, int retries, int override_tmout_ms)
        {
            _conn = conn;
            _req_st = RequestState.Uninitialised;
            _req = null;
            _rsp = null;
            _norsp = false;
            _norspcheck = false;
            _override_tmout_ms = override_tmout_ms;
            _retries = retries;
        }

        public Request(Connection conn, bool norsp, int override_tmout_ms)
        {
            _conn = conn;
            _req_st = RequestState.Uninitialised;
            _req = null;
            _rsp = null;
            _norsp = norsp;
            _norspcheck = false;
            _override_tmout_ms = override_tmout_ms;
            _retries = default_retries;
        }

        public Request(Connection conn, bool norsp, int retries, int override_tmout_ms)
        {
            _conn = conn;
            _req_st = RequestState.Uninitialised;
            _req = null;
            _rsp = null;
            _norsp = norsp;
            _norspcheck = false;
            _override_tmout_ms = override_tmout_ms;
            _retries = retries;
        }

        /// <summary>
        /// A failed send, an error or missing reply, or a Decode that does not set Completed, uses
        /// one of _retries. Returns Decode's result only on Completed; otherwise it returns null
        /// and leaves the state Failed.
        /// </summary>
        public virtual RequestResult Do()
        {
            RequestResult req_result;
            // A local copy, so running the same request again starts with the full retry count.
            int retries = _retries;

            if ((_req_st == RequestState.InProgress) ||
                (_req_st == RequestState.Uninitialised))
            {
                return null;
            }

            _req_st = RequestState.InProgress;

            /* allow a couple of go's in case of errors */
            do
            {
                // If Decode set Failed_WaitMore, the next pass skips the send and reads another
                // line for the same command.
                if ((_req_st == RequestState.Failed_WaitMore) ||
                    (_conn.SendCmd(_req) == true))
                {

                    // Reads unless both _norsp and _norspcheck are set. With _norsp, events are
                    // inhibited and a null reply is accepted.
                    if ((!_norsp) || (!_norspcheck))
                    {
                        if (_override_tmout_ms > 0)
                        {
                            _rsp = _conn.ReceiveResp(_norsp, _override_tmout_ms);
                        }
                        else
                        {
                            _rsp = _conn.ReceiveResp(_norsp);
                        }

                        if (_rsp != null)
                        {
                            /* We do get the occasional bad response from the adapter, ussually a complaint
                               that a particular command isn't available for somcomponent reason. 
                               we want to retry in this case, because there are bits of state that we
                               rely on that haven't quite reached the user yet (e.g. the ready status of
                               a PLD. */

                            if (System.Text.RegularExpressions.Regex.IsMatch(_rsp, error_pattern))
                            {
                                Console.WriteLine("Received error response:" + _rsp + "in response to: " + _req);

                                /* probably retry our send here */
                                goto retry;
                            }

                            // An unexpected reply to a no-reply command is kept in _rsp and still
                            // passed to Decode.
                            if (_norsp)
                            {
                                Console.WriteLine("Warning! Received unexpected response:" + _rsp);
                            }
                        }
                        else if (!_norsp)
                        {
                            /* bad response, so keep looping*/
                            goto retry;
                        }
                    }

                    req_result = Decode();
                    // Any other state after Decode falls through to the retry check.
                    if (_req_st == RequestState.Completed)
                    {
                        return req_result;
                    }
                }
                // if we get this far, its a comms error, so retry
                retry:
                if ((retries <= 0) || (_req_st == RequestState.Failed_NoRetry))
                {
                    break;
                }
                // Reached only while retries remain and Decode did not set Failed_NoRetry. Each
                // pass spends one, so the default of 3 allows four attempts in all.
                Console.WriteLine("Retrying!");
                retries--;

            } while (true);

            _req_st = RequestState.Failed;
            return null;
        }

        /// <summary>
        /// The default accepts any reply, even none, by setting Completed. An override must set the
        /// state itself, since Do treats anything other than Completed as a failed attempt.
        /// </summary>
        virtual protected RequestResult Decode()
        {
            _req_st = RequestState.Completed;
            return null;
        }

        /// <summary>
        /// Finished counts only Completed and Failed. A request blocked while Uninitialised or
        /// InProgress is never Finished.
        /// </summary>
        public Boolean Succeeded { get { return (_req_st == RequestState.Completed); } }
        public Boolean Failed { get { return (_req_st == RequestState.Failed); } }
        public Boolean Finished { get { return (Succeeded || Failed); } }

        public string GetRawSCPICmd()
        {
            if (_req_st != RequestState.Uninitialised)
            {
                return _req;
            }
            return null;
        }
        public string GetRawSCPIRsp()
        {
            if (_rsp != null)
            {
                return _rsp;
            }
            return null;
        }

        /// <summary>
        /// Sends the command and then *OPC?, reading each reply with tmout_ms. A reply starting
        /// with 1 completes, while an error line or a timeout fails at once. Other lines are logged
        /// and read past, with up to six reads in all. Every path returns null, so callers check
        /// Succeeded.
        /// </summary>
        protected RequestResult DoPolledRequest(int tmout_ms)
        {
            int retries = 5;    // just some number of retries in case an adapter command is slow

            if ((_req_st == RequestState.InProgress) ||
                (_req_st == RequestState.Uninitialised))
            {
                return null;
            }

            _req_st = RequestState.InProgress;

            if (_conn.SendCmd(_req) != true)
            {
                _req_st = RequestState.Failed;
                return null;
            }

            if (_conn.SendCmd("*OPC?") != true)
            {
                Console.WriteLine("In DoPolledRequest(): send failed");
                _req_st = RequestState.Failed;
                return null;
            }

            do
            {
                _rsp = _conn.ReceiveResp(true, tmout_ms);
                if (_rsp != null)
                {
                    if (System.Text.RegularExpressions.Regex.IsMatch(_rsp, error_pattern))
                    {
                        Console.WriteLine("Received error response:" + _rsp + "in response to: " + _req);

                        /* immediately bail */
                        goto err;
                    }

                    if (_rsp.StartsWith("1"))
                    {
                        _req_st = RequestState.Completed;
                        goto fall_out;
                    }

                    /* otherwise continue, allowing timeout */
                    Console.WriteLine("In DoPolledRequest(): got unexpected response: \"" + _rsp + "\"");

                }
                else
                {
                    /* timeout, for now just issue a failure */
                    goto err;
                }
            } while (retries-- > 0);

            // Reached only after all six reads returned lines that neither matched an error nor
            // started with 1.
            Console.WriteLine("Giving up!");
            err:
            _req_st = RequestState.Failed;

            fall_out:
            return null;
        }
    }

    public class IDRequest : Request
    {
        public IDRequest(Connection conn)
            : base(conn, false)
        {
            _req = "*IDN?";
            _req_st = RequestState.Initialised;
        }

        /// <summary>
        /// Needs exactly four comma-separated fields: manufacturer, model, serial number and
        /// version. The version loses leading spaces and v characters and is parsed with en-US
        /// rules, so " v1.25" gives 1.25 on any machine culture. Any other shape sets Failed, which
        /// Do retries.
        /// </summary>
        override protected RequestResult Decode()
        {
            if (_rsp != null)
            {
                IDRequestResult res = new IDRequestResult();
                String[] resp_elements = _rsp.Split(',');
                if (resp_elements.Length == 4)
                {
                    res.Manufacturer = resp_elements[0].Trim();
                    res.Model = resp_elements[1].Trim();
                    res.SerialNumber = resp_elements[2].Trim();
                    Double version;
                    var success = double.TryParse(resp_elements[3].TrimStart(' ', 'v').TrimEnd(' '),
                                                  System.Globalization.NumberStyles.Number,
                                                  System.Globalization.CultureInfo.CreateSpecificCulture("en-US"), out version);
                    if (success)
                    {
                        res.Version = version;
                        _req_st = RequestState.Completed;
                        return res;
                    }

                }
            }
            _req_st = RequestState.Failed;
            return null;
        }
    }

    public class ResetRequest : Request
    {
        /// <summary>
        /// With norsp true, Do still tries one read with events inhibited, accepts silence, and
        /// completes through the base Decode.
        /// </summary>
        public ResetRequest(Connection conn)
            : base(conn, true)
        {
            _req = "*RST";
            _req_st = RequestState.Initialised;
        }
    }
}
