/*
 * Sends an FPGA image to the adapter over YModem, then issues "run updatep" and follows the
 * console output until the UBoot prompt returns. Progress goes out as AdapterUpdate_INFO events.
 */
using System;
using System.Linq;
using LanviVel;

namespace Insight
{
    public class FPGAUpdater : Updater
    {
        public FPGAUpdater(SCPI.Connection conn, UpdateFile file) : base(conn, file)
        {
        }
        public override bool Do()
        {
            // Only files whose SubTarget is FPGA are handled; any other file returns false before
            // anything is sent.
            if (_file.SubTarget != FirmwareUpdate.SubTarget.FPGA)
                return false;

            //use ymodem to transfer file
            YModemTransfer ymodem = new YModemTransfer(_conn, _file.Name, Event.Values.AdapterUpdate_INFO);
            if (!ymodem.Do())
                return false;

            Event.RaiseEvent(Event.Values.AdapterUpdate_INFO, "90, Programming FPGA..");
            return ProgFPGA();
        }

        private bool ProgFPGA()
        {
            // Three replies are expected in this order, each checked by substring. A null or
            // non-matching reply is printed to the console and ends programming with false, and
            // the command is not retried.
            _conn.SendCmd("run updatep");
            string resp = _conn.ReceiveResp(true);

            if (resp == null || !resp.Contains("resetting fpga"))
            {
                Console.WriteLine("Unexpected response to updatep 1: \"" + resp + "\"");
                return false;
            }

            resp = _conn.ReceiveResp(true);
            if (resp == null || !resp.Contains("is now current device"))
            {
                Console.WriteLine("Unexpected response to updatep 2: \"" + resp + "\"");
                return false;
            }

            // The third reply is given a longer timeout argument of 60000, unlike the first two.
            resp = _conn.ReceiveResp(true, 60000);
            if (resp == null || !resp.Contains("releasing fpga reset"))
            {
                Console.WriteLine("Unexpected response to updatep 3: \"" + resp + "\"");
                return false;
            }

            //attempt to read back from SCPI console
            return CmdLine.WaitForUBootPrompt(_conn,1000);
        }
    }
}
