/*
 * Writes one pulse delay in seconds, formatted with en-US rules.
 */
using System;
using System.Globalization;
using LanviVel;

namespace SCPI
{
    public class SetPulseOffsetRequest : Request
    {
        public SetPulseOffsetRequest(Connection conn, int port_id, int pulse_id, double offset_s): base(conn, true)
        {
            // A pulse_id of 1 targets DOUBle:DELay. en-US formatting writes "." as the decimal
            // separator, so port 2, pulse 0 and 0.0005 give "SOURce:PULSe2:DELay 0.0005".
            if (pulse_id == 1)
                _req = String.Format (new CultureInfo("en-US"),"SOURce:PULSe{0}:DOUBle:DELay {1}", port_id, offset_s);
            else
                _req = String.Format (new CultureInfo("en-US"), "SOURce:PULSe{0}:DELay {1}", port_id, offset_s);

            _req_st = RequestState.Initialised;
        }

        public override SCPI.RequestResult Do()
        {            
            return DoPolledRequest (400);
        }
    }
}
