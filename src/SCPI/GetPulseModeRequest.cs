/*
 * Reads the pulse count with "SOURce:PULSe:COUNt?" and maps it to a PWM mode.
 */
using System;
using LanviVel;


namespace SCPI
{
    public class GetPulseModeRequest : Request
    {
        public GetPulseModeRequest(Connection conn, int port_id): base(conn)
        {
            _req = String.Format("SOURce:PULSe:COUNt?");
            _req_st = RequestState.Initialised;
        }

        override protected RequestResult Decode()
        {
            if (this._rsp != null) {
                GetPulseModeRequestResult res = new GetPulseModeRequestResult ();

                // "9.9e+37" means Continous, and any reply containing "1" means Single_Shot. Every
                // other non-null reply means Disabled, so this decode fails only on a null reply.
                if(_rsp.Contains ("9.9e+37"))
                    res.Mode = LanviVel.PWM.Config.Mode.Continous;
                else if (_rsp.Contains ("1"))
                    res.Mode = LanviVel.PWM.Config.Mode.Single_Shot;
                else 
                    res.Mode = LanviVel.PWM.Config.Mode.Disabled;

                _req_st = RequestState.Completed;
                return res;
            }                        

            _req_st = RequestState.Failed;
            return null;
        }

    }
}
