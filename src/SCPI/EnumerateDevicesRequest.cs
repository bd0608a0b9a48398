/*
 * Sends "API:DEV:ENUM" and hands it to the base class's DoPolledRequest with 10000, instead of
 * decoding a reply.
 */
using LanviVel;

namespace SCPI
{
    public class EnumerateDevicesRequest : Request
    {
        public EnumerateDevicesRequest(Connection conn): base(conn)
        {
            _req = "API:DEV:ENUM";
            _req_st = RequestState.Initialised;
        }
        public override SCPI.RequestResult Do()
        {

            return DoPolledRequest(10000);
            
        }

    }
}
