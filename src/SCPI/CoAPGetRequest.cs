/*
 * Runs a CoAP GET through an SCPI command and joins a reply that may come in several blocks into
 * one "#h"-prefixed string, which a subclass then turns into a result. Do sends the command and
 * passes each reply to Decode. Decode splits the six comma-separated fields, appends the payload
 * to _block and sets the state to NeedNextBlock, Completed or a failure state. On NeedNextBlock,
 * Do rebuilds the command for the next block index and loops. Once the last block arrives, Decode
 * calls the subclass's ExtractFromBlock on the whole string.
 */
using System;
using System.Text.RegularExpressions;
using LanviVel;
using Google.Protobuf;

namespace SCPI
{
    /// <summary>
    /// The three constructors without block_idx fetch the whole resource by following blocks. The
    /// three with block_idx ask for a single block and stop after it.
    /// </summary>
    public abstract class CoAPGetRequest : Request
    {
        public CoAPGetRequest(Connection conn, int port_id, String resource, Accept accept) : base(conn, 10000)
        {
            // Example: port 3, "/sys/reset_counters" and ApplicationOctetSteam give "COAP:REQ:GET
            // 3,/sys/reset_counters,42". Port, resource and accept are also stored because Do
            // rebuilds the command for each further block.
            _req = String.Format("COAP:REQ:GET {0},{1},{2}", port_id, resource, (int)accept); 
            _req_st = RequestState.Initialised;
            _explicit_block_req = false;

            _port_id = port_id;
            _resource = resource;
            _accept = accept;
        }

        /// <summary>
        /// Passes 10000 in the position where the six-argument overload passes tmout_ms.
        /// </summary>
        public CoAPGetRequest(Connection conn, int port_id, String resource, Accept accept, int retries) : base(conn, retries, 10000)
        {
            _req = String.Format("COAP:REQ:GET {0},{1},{2}", port_id, resource, (int)accept);
            _req_st = RequestState.Initialised;
            _explicit_block_req = false;

            _port_id = port_id;
            _resource = resource;
            _accept = accept;
        }

        public CoAPGetRequest(Connection conn, int port_id, String resource, Accept accept, int retries, int tmout_ms) : base(conn, retries, tmout_ms)
        {
            _req = String.Format("COAP:REQ:GET {0},{1},{2}", port_id, resource, (int)accept);
            _req_st = RequestState.Initialised;

            _explicit_block_req = false;

            _port_id = port_id;
            _resource = resource;
            _accept = accept;
        }

        /// <summary>
        /// Asks for one block by index. Setting _explicit_block_req makes Decode finish after this
        /// block even if the reply says more follow.
        /// </summary>
        public CoAPGetRequest(Connection conn, int port_id, int block_idx, String resource, Accept accept) : base(conn, 2000)
        {
            _req = String.Format("COAP:REQ:GET:BLOCK {0},{1},{2}, {3}", port_id, block_idx, resource, (int)accept);
            _req_st = RequestState.Initialised;

            _explicit_block_req = true;
        }

        public CoAPGetRequest(Connection conn, int port_id, int block_idx, String resource, Accept accept, int retries) : base(conn, retries, 2000)
        {
            _req = String.Format("COAP:REQ:GET:BLOCK {0},{1},{2}, {3}", port_id, block_idx, resource, (int)accept);       
            _req_st = RequestState.Initialised;

            _explicit_block_req = true;
        }

        public CoAPGetRequest(Connection conn, int port_id, int block_idx, String resource, Accept accept, int retries, int tmout_ms) : base(conn, retries, tmout_ms)
        {
            _req = String.Format("COAP:REQ:GET:BLOCK {0},{1},{2}, {3}", port_id, block_idx, resource, (int)accept);
            _req_st = RequestState.Initialised;

            _explicit_block_req = true;
        }


        public override RequestResult Do()
        {
            // Add extra do functionality - i.e. loop over multiple blocks
            RequestResult ret_val;

            // Retry budget for the current block. It is reset whenever a new block is requested,
            // so with _retries = 2 each block gets up to three attempts.
            int rem_retries = _retries;
          
            // A request that is already running, or was never initialised, is refused with null
            // and not sent.
            if (this._req_st == RequestState.InProgress || this._req_st == RequestState.Uninitialised)
                return null;

            this._req_st = RequestState.InProgress;
            // The joined payload starts as "#h" and each block's data is appended to it.
            // block_before keeps the string as it was before the current block, so a retry can
            // roll back to it.
            _block = "#h";
            String block_before = _block;

            do
            { 
                if (_conn.SendCmd(_req))
                {
                    // A positive override timeout replaces the connection's default wait for this
                    // receive.
                    if (_override_tmout_ms > 0) {
                        _rsp = _conn.ReceiveResp(_norsp, _override_tmout_ms);
                    } else {
                        _rsp = _conn.ReceiveResp(_norsp);
                    }
                    // A reply matching error_pattern is logged and not decoded. The state stays
                    // InProgress, so control falls through to the retry step below.
                    if (_rsp != null && Regex.IsMatch(_rsp, error_pattern))
                    {
                        Console.WriteLine("Received error response:" + _rsp + "in response to: " + _req);
                        // considered to be an errored response
                    }
                    else if (_rsp != null || _norsp)
                    {
                        // This branch runs for any non-null reply, and for a null reply when
                        // _norsp is set. A non-null reply while _norsp is set is still decoded,
                        // but a warning is logged.
                        if (_rsp != null && _norsp)
                            Console.WriteLine("Warning! Received unexpected response:" + _rsp);

                        //further response targetted decoding
                        ret_val = Decode();

                        // Another block is needed, so this gets a fresh retry budget, a new
                        // rollback point and a command for _block_idx + 1. _block_idx is the index
                        // Decode read from this reply: if the reply carried block 0, the next
                        // command asks for block 1. The continue goes back to the top of the loop
                        // because its condition is always true.
                        if (_req_st == RequestState.NeedNextBlock)
                        {
                            rem_retries = _retries;
                            block_before = _block;
                            _req = String.Format("COAP:REQ:GET:BLOCK {0},{1},{2}, {3}", _port_id, _block_idx + 1, _resource, (int)_accept);
                            continue;
                        }
                        else if(_req_st == RequestState.Completed)
                        {
                            return ret_val;
                        }
                    }
                }

                // Control reaches here after a failed send, an error reply, a null reply without
                // _norsp, or a Decode that did not complete. Failed_NoRetry ends the loop at once.
                if ((rem_retries > 0) && (this._req_st != RequestState.Failed_NoRetry))
                {
                    Console.WriteLine("Retrying!");
                    // The same block is asked for again, so a payload already kept is dropped.
                    _block = block_before;
                    rem_retries -= 1;
                }
                else
                {
                    break;
                }

            } while (true);

            // Every way out of the loop other than a Completed decode ends here.
            this._req_st = RequestState.Failed;
            return null;
        }



        /// <summary>
        /// Reads a six-field reply: field 0 is the response code, field 2 the block index, field 3
        /// a more-blocks flag (1 means more, cancelled when field 4 is 0) and field 5 the payload.
        /// Int32.Parse throws on a non-numeric field and that exception is not caught here. Every
        /// path that returns no result ends in the switch at the bottom.
        /// </summary>
        override protected RequestResult Decode()
        {

            int response_code = -1;
            if (this._rsp != null)
            {
                String[] tokens = this._rsp.Split(new char[] { ',' });

                if (tokens.Length == 6)
                {
                    response_code = Int32.Parse(tokens[0].Trim());

                    Boolean more_flag = Int32.Parse(tokens[3].Trim()) == 1;

                    if (more_flag == true)
                    {
                        if (Int32.Parse(tokens[4].Trim()) == 0)
                            more_flag = false;
                    }

                    _block_idx = Int32.Parse(tokens[2].Trim());

                    if (response_code == 205)
                    {
                        try
                        {
                            // Remove(0, 2) drops the first two characters of the payload token, so
                            // "#hAB" appends "AB". _block therefore keeps a single "#h" at its
                            // front across all blocks.
                            _block += tokens[5].Trim().Remove(0, 2);

                            // Decoding finishes on the last block, or after any single block that
                            // was asked for explicitly. A null from ExtractFromBlock counts as a
                            // failure.
                            if (_explicit_block_req || !more_flag)
                            {
                                RequestResult ret_res = this.ExtractFromBlock();

                                _req_st = (ret_res != null) ? RequestState.Completed : RequestState.Failed;

                                return ret_res;

                            }
                            else
                            {
                                _req_st = RequestState.NeedNextBlock;
                                return null;
                            }

                        }
                        catch (Google.Protobuf.InvalidProtocolBufferException exc)
                        {
                            // A protobuf decode error leaves response_code at 205, so the switch
                            // below sets Failed and Do may retry.
                            Console.WriteLine("Error whilst decoding..: " + exc);
                        }
                    }
                    else
                    {
                        Console.WriteLine("GET request returned " + response_code.ToString());
                    }
                }
                else
                {
                    Console.WriteLine("GET request returned incorrect number of responses\nRequest: \"" + this._req + "\"\nResponse: \"" + this._rsp + "\"\n");
                }
            }

            // 404 and 406 stop all retries. A wrong field count, a null reply (the code stays -1)
            // or any other code gives Failed, which Do can retry.
            switch (response_code)
            {
                case 404:
                case 406:
                    _req_st = RequestState.Failed_NoRetry; // We received a response, so no point retrying.
                    break;
                default:
                    _req_st = RequestState.Failed;
                    break;
            }
            return null;
        }

        /// <summary>
        /// Turns the complete "#h"-prefixed _block into the subclass's result, or returns null to
        /// signal failure.
        /// </summary>
        abstract protected RequestResult ExtractFromBlock();

        protected bool _explicit_block_req;

        int _port_id;
        String _resource;
        Accept _accept;

        /// <summary>
        /// The block index that Decode last read from a reply. Do asks for the block after it.
        /// </summary>
        protected int _block_idx;
        protected String _block;


        /// <summary>
        /// The integer value is sent as the accept field of the command; for example,
        /// ApplicationJSON is sent as 50.
        /// </summary>
        public enum Accept : int
        {
            Plain = 0,
            ApplicationLink = 40,
            ApplicationXML = 41,
            ApplicationOctetSteam = 42,
            ApplicationExi = 47,
            ApplicationJSON = 50
        }
    }

    public class GetResetCountsRequest : CoAPGetRequest
    {
        public GetResetCountsRequest(Connection conn, int port_id): base(conn, port_id, "/sys/reset_counters", CoAPGetRequest.Accept.ApplicationOctetSteam)
        {
            
        }
        public GetResetCountsRequest(Connection conn, int port_id, int retries, int tmout_ms): base(conn, port_id, "/sys/reset_counters", CoAPGetRequest.Accept.ApplicationOctetSteam, retries, tmout_ms)
        {

        }

        override protected RequestResult ExtractFromBlock()
        {
            GetResetCountsRequestResult res = new GetResetCountsRequestResult();

            // Builds the counters from the whole joined string, including its "#h" prefix.
            res.Counters = new LanviVel.CoAPResetCounters(_block);

            return res;

        }
    }
    public class GetWellKnownCoreRequest : CoAPGetRequest
    {
        public GetWellKnownCoreRequest(Connection conn, int port_id): base(conn, port_id, "/.well-known/core", CoAPGetRequest.Accept.Plain)
        {
            
        }
        public GetWellKnownCoreRequest(Connection conn, int port_id, int retries, int tmout_ms): base(conn, port_id, "/.well-known/core", CoAPGetRequest.Accept.Plain, retries, tmout_ms)
        {

        }

        override protected RequestResult ExtractFromBlock()
        {
            // Converts the block to text with SCPIBlockToString, prints it to the console and
            // returns it as the result.
            GetWellKnownCoreRequestResult res = new GetWellKnownCoreRequestResult();

            res.WellKnownCore = LanviVel.CoAP.SCPIBlockToString (_block);
            Console.WriteLine (res.WellKnownCore);
            return res;

        }
    }
}
