/*
 * Reads one pulse delay in seconds and parses the reply as a double.
 */
using System;
using System.Globalization;
using LanviVel;

namespace SCPI
{
    public class GetPulseOffsetRequest : Request
    {
        public GetPulseOffsetRequest(Connection conn, int port_id, int pulse_id): base(conn)
        {
            // A pulse_id of 1 selects the DOUBle:DELay query. Any other id selects the plain DELay
            // query. Example: port 2 with pulse 1 gives "SOURce:PULSe2:DOUBle:DELay?".
            if (pulse_id == 1)
                _req = String.Format("SOURce:PULSe{0}:DOUBle:DELay?", port_id);
            else
                _req = String.Format("SOURce:PULSe{0}:DELay?", port_id);

            _req_st = RequestState.Initialised;
        }

        override protected RequestResult Decode()
        {
            if (this._rsp != null) {
                GetPulseDelayRequestResult res = new GetPulseDelayRequestResult ();

                // Parses with en-US rules so that "." is the decimal separator whatever the local
                // culture. A parse failure gives Failed.
                if (Double.TryParse(this._rsp, NumberStyles.Number, CultureInfo.CreateSpecificCulture("en-US"), out Double delay_s))
                {
                    res.TimeS = delay_s;
                    _req_st = RequestState.Completed;
                    return res;
                }
            }                        

            _req_st = RequestState.Failed;
            return null;
        }

    }
}
