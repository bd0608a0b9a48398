/*
 * Reads the pulse period in seconds with "SOURce:PULSe:PERiod?" and parses it as a double.
 */
using System;
using System.Globalization;
using LanviVel;

namespace SCPI
{
    public class GetPulsePeriodRequest : Request
    {
        public GetPulsePeriodRequest(Connection conn, int port_id): base(conn)
        {
            _req = String.Format("SOURce:PULSe:PERiod?");
            _req_st = RequestState.Initialised;
        }

        override protected RequestResult Decode()
        {
            if (this._rsp != null) {
                GetPulsePeriodRequestResult res = new GetPulsePeriodRequestResult ();

                // Uses en-US parsing so "0.001" reads as 0.001 seconds on any system culture. A
                // reply that does not parse gives Failed.
                if (Double.TryParse(this._rsp, NumberStyles.Number, CultureInfo.CreateSpecificCulture("en-US"), out Double period_s))
                {
                    res.TimeS = period_s;
                    _req_st = RequestState.Completed;
                    return res;
                }
            }                        

            _req_st = RequestState.Failed;
            return null;
        }

    }
}
