/*
 * Reads whether pulse output is on with "SOURce:PULSe?" and maps an "ON" or "OFF" reply to a
 * boolean.
 */
using System;
using LanviVel;


namespace SCPI
{
    public class GetPulseEnableRequest : Request
    {
        public GetPulseEnableRequest(Connection conn): base(conn)
        {
            _req = "SOURce:PULSe?";

            _req_st = RequestState.Initialised;
        }

        override protected RequestResult Decode()
        {
            if (this._rsp != null) {
                GetPulseEnableRequestResult res = new GetPulseEnableRequestResult ();
                // "ON" is tested first and the match is case-sensitive. "OFF" does not contain
                // "ON", so it reaches the second test. Any other non-null reply gives Failed.
                if(_rsp.Contains("ON"))
                {
                    res.Enabled = true;
                }
                else if(_rsp.Contains("OFF"))
                {
                    res.Enabled = false;
                }
                else
                {
                    _req_st = RequestState.Failed;
                    return null;
                }


                _req_st = RequestState.Completed;
                return res;
            }

            _req_st = RequestState.Failed;
            return null;
        }

    }
}
