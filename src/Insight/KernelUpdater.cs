/*
 * Sends a kernel image to the adapter over YModem and then issues "run updatek". Success requires
 * the expected reply line and the UBoot prompt coming back within the given wait. Progress goes
 * out as AdapterUpdate_INFO events.
 */
using System;
using System.Linq;
using LanviVel;

namespace Insight
{
    public class KernelUpdater : Updater
    {
        public KernelUpdater(SCPI.Connection conn, UpdateFile file) : base(conn, file)
        {
        }
        public override bool Do()
        {
            // Files of any other sub-target are rejected before anything is sent.
            if (_file.SubTarget != FirmwareUpdate.SubTarget.Kernel)
                return false;

            //use ymodem to transfer file
            YModemTransfer ymodem = new YModemTransfer(_conn, _file.Name, Event.Values.AdapterUpdate_INFO);
            if (!ymodem.Do()) 
                return false;

            Event.RaiseEvent(Event.Values.AdapterUpdate_INFO, "90, Programming Kernel..");
            return ProgKernel();
        }

        private bool ProgKernel()
        {
            _conn.SendCmd("run updatek");
            string resp = _conn.ReceiveResp(true);
            if (resp == null || !resp.Contains("is now current device"))
            {
                Console.WriteLine("Unexpected response to updatek 1: \"" + resp + "\"");
                return false;
            }

            return CmdLine.WaitForUBootPrompt(_conn, 20000);
        }
    }
}
