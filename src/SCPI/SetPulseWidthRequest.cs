/*
 * Writes one pulse width in seconds, formatted with en-US rules.
 */
using System;
using System.Globalization;
using LanviVel;

namespace SCPI
{
    public class SetPulseWidthRequest : Request
    {
        public SetPulseWidthRequest(Connection conn, int port_id, int pulse_id, double width_s): base(conn, true)
        {
            // A pulse_id of 1 targets DOUBle:WIDTh. Any other id targets the plain WIDTh setting.
            // Example: port 1, pulse 1 and 0.002 give "SOURce:PULSe1:DOUBle:WIDTh 0.002".
            if (pulse_id == 1)
                _req = String.Format (new CultureInfo("en-US"),"SOURce:PULSe{0}:DOUBle:WIDTh {1}", port_id, width_s);
            else
                _req = String.Format (new CultureInfo("en-US"),"SOURce:PULSe{0}:WIDTh {1}", port_id, width_s);

            _req_st = RequestState.Initialised;
        }

        public override SCPI.RequestResult Do()
        {            
            return DoPolledRequest (400);
        }
    }
}
