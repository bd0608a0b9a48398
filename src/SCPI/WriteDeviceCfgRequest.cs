/*
 * Writes a configuration block to one port with "API:CFG:WRITE <port>, <block>". The block is
 * inserted as given, and DoPolledRequest runs with 5000.
 */
using System;
using LanviVel;

namespace SCPI
{
    public class WriteDeviceCfgRequest : Request
    {
        public WriteDeviceCfgRequest(Connection conn, int port_id, String config_block): base(conn)
        {
            _req = String.Format("API:CFG:WRITE {0}, {1}", port_id, config_block);
            _req_st = RequestState.Initialised;
        }

        public override SCPI.RequestResult Do()
        {
            return DoPolledRequest(5000);
        }
    }
}
