/*
 * Reads the CoAP timeout setting with "COAP:CFG:TMOUT?" and returns it as an integer number of
 * milliseconds. A null or non-integer reply sets Failed and returns null.
 */
using System;
using LanviVel;


namespace SCPI
{
    public class GetCoAPTmoutRequest : Request
    {
        public GetCoAPTmoutRequest(Connection conn): base(conn)
        {
            _req = "COAP:CFG:TMOUT?";

            _req_st = RequestState.Initialised;
        }

        override protected RequestResult Decode()
        {
            if (this._rsp != null) {
                GetCoAPTmoutRequestResult res = new GetCoAPTmoutRequestResult ();

                if(Int32.TryParse(this._rsp, out int tmout_ms))
                {
                    res.TmoutMs = tmout_ms;
                    _req_st = RequestState.Completed;
                    return res;
                }
            }

            _req_st = RequestState.Failed;
            return null;
        }

    }
}
