/*
 * Sets the pulse mode by sending a pulse count: "0", "1" or "INF".
 */
using System;
using LanviVel;

namespace SCPI
{
    public class SetPulseModeRequest : Request
    {
        public SetPulseModeRequest(Connection conn, int port_id, LanviVel.PWM.Config.Mode mode): base(conn, true)
        {
            String mode_str = null;

            // Disabled is sent as 0, Single_Shot as 1 and Continous as INF. A value outside these
            // three leaves mode_str null, which concatenates as an empty string.
            switch (mode) {

            case LanviVel.PWM.Config.Mode.Disabled:
                mode_str = "0";
                break;
            case LanviVel.PWM.Config.Mode.Single_Shot:
                mode_str = "1";
                break;
            case LanviVel.PWM.Config.Mode.Continous:
                mode_str = "INF";
                break;
            }
                                        
            _req = "SOURce:PULSe:COUNt " + mode_str;
            _req_st = RequestState.Initialised;
        }

        public override SCPI.RequestResult Do()
        {            
            return DoPolledRequest (400);
        }
    }
}
