/*
 * Reads one pulse width in seconds and parses the reply as a double.
 */
using System;
using System.Globalization;
using LanviVel;

namespace SCPI
{
    public class GetPulseWidthRequest : Request
    {
        public GetPulseWidthRequest(Connection conn, int port_id, int pulse_id): base(conn)
        {
            // A pulse_id of 1 selects the DOUBle:WIDTh query. Any other id selects the plain WIDTh
            // query. Example: port 1 with pulse 0 gives "SOURce:PULSe1:WIDTh?".
            if (pulse_id == 1)
                _req = String.Format("SOURce:PULSe{0}:DOUBle:WIDTh?", port_id);
            else
                _req = String.Format("SOURce:PULSe{0}:WIDTh?", port_id);

            _req_st = RequestState.Initialised;
        }

        override protected RequestResult Decode()
        {
            if (this._rsp != null) {
                GetPulseWidthRequestResult res = new GetPulseWidthRequestResult ();

                // Parsed with en-US rules so "." is the decimal separator. Failure gives Failed.
                if (Double.TryParse(this._rsp, NumberStyles.Number, CultureInfo.CreateSpecificCulture("en-US"), out Double width_s))
                {
                    res.TimeS = width_s;
                    _req_st = RequestState.Completed;
                    return res;
                }
            }                        

            _req_st = RequestState.Failed;
            return null;
        }

    }
}
