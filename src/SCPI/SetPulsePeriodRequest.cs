/*
 * Writes the pulse period in seconds, formatted with en-US rules so 0.01 is sent as "0.01", then
 * runs DoPolledRequest with 400.
 */
using System;
using System.Globalization;
using LanviVel;

namespace SCPI
{
    public class SetPulsePeriodRequest : Request
    {
        public SetPulsePeriodRequest(Connection conn, int port_id, double period_s): base(conn, true)
        {
            _req = String.Format (new CultureInfo("en-US"), "SOURce:PULSe:PERiod {0}", period_s);
            _req_st = RequestState.Initialised;
        }

        public override SCPI.RequestResult Do()
        {            
            return DoPolledRequest (400);
        }
    }
}
