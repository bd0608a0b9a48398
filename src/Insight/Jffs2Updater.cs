/*
 * Updates the adapter's flash file system in two steps: it sends the file over YModem, then runs
 * the U-Boot command "run updatej". Success needs a reply containing "is now current device"
 * followed by a U-Boot prompt within 40 s. Only files whose SubTarget is Jffs2 are accepted.
 */
using System;
using System.Linq;
using LanviVel;

namespace Insight
{
    public class Jffs2Updater : Updater
    {
        public Jffs2Updater(SCPI.Connection conn, UpdateFile file) : base(conn, file) {}

        public override bool Do()
        {
            if(_file.SubTarget != FirmwareUpdate.SubTarget.Jffs2)
            {
                return false;
            }
            YModemTransfer xfer = new YModemTransfer(_conn, _file.Name, Event.Values.AdapterUpdate_INFO);

            if (!xfer.Do())
            {
                return false;
            }

            Event.RaiseEvent(Event.Values.AdapterUpdate_INFO, "90, Programming flash file system..");

            if (!ProgFS())
            {
                return false;
            }

            return true;
        }

        private bool ProgFS()
        {
            _conn.SendCmd("run updatej");
            String resp = _conn.ReceiveResp(true);
            // A null reply, such as no response at all, is treated the same as an unexpected
            // reply.
            if (resp == null || !resp.Contains("is now current device"))
            {
                Console.WriteLine("Unexpected response to updatej 1: \"" + resp + "\"");
                return false;
            }

            // After script is complete, U-Boot gives us a prompt. Check that
            return CmdLine.WaitForUBootPrompt(_conn, 40000);
        }
    }
}
