using LanviVel;


namespace SCPI
{
    public class SetPulseEnableRequest : Request
    {
        public SetPulseEnableRequest(Connection conn, bool enable): base(conn, true)
        {
            // Sends "SOURce:PULSe ON" or "SOURce:PULSe OFF"; the state word is the command's
            // parameter.
            _req = "SOURce:PULSe "+ (enable ? "ON":"OFF");

            _req_st = RequestState.Initialised;
        }

        public override SCPI.RequestResult Do()
        {            
            return DoPolledRequest (400);
        }
    }
}
