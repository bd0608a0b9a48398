/*
 * Sends "SOURce:PULSe:HOLD DCYCLE" or "WIDTH" to choose the held pulse parameter, then runs
 * DoPolledRequest with 400.
 */
using System;
using LanviVel;

namespace SCPI
{
    public class SetHoldParamRequest : Request
    {
        public SetHoldParamRequest(Connection conn, LanviVel.PWM.Config.HoldParam param): base(conn, true)
        {
            String param_s;
            // Only DutyCycle maps to "DCYCLE". Any other value is sent as "WIDTH".
            if (param == LanviVel.PWM.Config.HoldParam.DutyCycle)
                param_s = "DCYCLE";
            else
                param_s = "WIDTH";

            _req = "SOURce:PULSe:HOLD " + param_s;

            _req_st = RequestState.Initialised;
        }

        public override SCPI.RequestResult Do()
        {            
            return DoPolledRequest (400);
        }
    }
}
