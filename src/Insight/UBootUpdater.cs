/*
 * Replaces the adapter's U-Boot while keeping four network environment variables. Do first reads
 * serverip, gatewayip, netmask and ipaddr into env_vars, filling in defaults for undefined ones.
 * It then sends the image over YModem, runs "run updateb", and resets into the new U-Boot. Next it
 * erases a flash range, resets again, and finally sets each saved variable and saves. env_vars is
 * the only state carried between ReadEnv and WriteEnv, and every step stops the update on the
 * first failure.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LanviVel;

namespace Insight
{
    public class UBootUpdater : Updater
    {
        /// <summary>
        /// Filled by ReadEnv with Add, which throws on a repeated key, so ReadEnv may run only once
        /// per instance.
        /// </summary>
        private Dictionary<String, String>        env_vars;

        public UBootUpdater(SCPI.Connection conn, UpdateFile file) : base(conn, file)
        {
            env_vars = new Dictionary<String, String>();
        }

        public override bool Do()
        {
            if (_file.SubTarget != FirmwareUpdate.SubTarget.UBoot)
            {
                return false;
            }

            // The environment is read before anything changes, because it is erased later in Do.
            if (!ReadEnv())
            {
                return false;
            }

            YModemTransfer xfer = new YModemTransfer(_conn, _file.Name, Event.Values.AdapterUpdate_INFO);

            if (!xfer.Do())
            {
                return false;
            }

            Event.RaiseEvent(Event.Values.AdapterUpdate_INFO, "82, Programming U-boot..");

            if (!ProgUBoot())
            {
                return false;
            }

            Event.RaiseEvent(Event.Values.AdapterUpdate_INFO, "86, Launching U-boot..");

            // The first reset starts the newly written U-Boot before the erase; the second
            // restarts it after the erase, before the saved values are written back.
            if (!Reset())
            {
                return false;
            }

            Event.RaiseEvent(Event.Values.AdapterUpdate_INFO, "90, Erasing environment");
            if (!DeleteEnv())
            {
                return false;
            }

            Event.RaiseEvent(Event.Values.AdapterUpdate_INFO, "94, Resetting..");

            if (!Reset())
            {
                return false;
            }

            Event.RaiseEvent(Event.Values.AdapterUpdate_INFO, "97, Restoring Environment..");

            if (!WriteEnv())
            {
                return false;
            }
            

            return true;
        }

        private bool ProgUBoot()
        {
            _conn.SendCmd("run updateb");
            String resp = _conn.ReceiveResp(true);
            if (resp == null || !resp.Contains("is now current device"))
            {
                Console.WriteLine("Unexpected response to updatej 1: \"" + resp + "\"");
                return false;
            }

            // After script is complete, we return to Uboot and give us a prompt. Check that
            return CmdLine.WaitForUBootPrompt(_conn, 40000);
        }

        private bool ReadEnv()
        {
            bool got_gw = false;
            _conn.SendCmd("print serverip gatewayip netmask ipaddr");
            // Reads one reply line per requested variable. A "name=value" line is stored with CR
            // and LF stripped; a "not defined" error gives a default; anything else, including a
            // value containing '=', aborts.
            for (int i = 0; i < 4; i++)
            {
                String resp = _conn.ReceiveResp(true);
                if (resp == null)
                {
                    return false;
                }

                String[] vals = resp.Split('=');
                if (vals.Length == 2)
                {
                    env_vars.Add(vals[0], vals[1].Replace("\r", "").Replace("\n", ""));;
                }
                else if (resp.Contains("Error: \"serverip\" not defined"))
                {
                    Console.WriteLine("Default serverip..");
                    env_vars.Add("serverip", "172.16.30.168");
                }
                else if (resp.Contains("Error: \"gatewayip\" not defined"))
                {
                    Console.WriteLine("Defer default gatewayip..");
                    // The gateway default is derived from ipaddr, which is printed after
                    // gatewayip, so it is computed after the loop.
                    got_gw = true;
                }
                else if (resp.Contains("Error: \"netmask\" not defined"))
                {
                    Console.WriteLine("Default netmask..");
                    env_vars.Add("netmask", "255.255.0.0");
                }
                else if (resp.Contains("Error: \"ipaddr\" not defined"))
                {
                    Console.WriteLine("Default ipaddr..");
                    env_vars.Add("ipaddr", "172.16.30.100");
                }
                else
                {
                    Console.WriteLine("Unexpected response: \"" + resp + "\"");
                    return false;
                }
            }

            if (got_gw)
            {
                Console.WriteLine("Default gatewayip..");
                // Base GW on IP
                String ipaddr = env_vars["ipaddr"];
                String[] fields = ipaddr.Split('.');

                String gw;
                // Derives the gateway from the last octet of ipaddr: a.b.c.1 gives a.b.c.100, and
                // any other last octet such as a.b.c.7 gives a.b.c.1.
                if (fields[3] == "1")
                {
                    gw = String.Format("{0}.{1}.{2}.{3}", fields[0], fields[1], fields[2], "100");
                }
                else
                {
                    gw = String.Format("{0}.{1}.{2}.{3}", fields[0], fields[1], fields[2], "1");
                }
                Console.WriteLine("Based on ip address: " + ipaddr + ", defaulting gw to " + gw);
                env_vars.Add("gatewayip", gw);
            }
            Console.WriteLine(String.Join(", ", env_vars));

            return true;
        }

        private bool DeleteEnv()
        {
            _conn.SendCmd("sf probe 0:0; sf erase 0xfc0000 0x040000");
            String resp = _conn.ReceiveResp(true);
            // The erase command is judged by the "is now current device" text from sf probe, then
            // by a prompt within 5 s.
            if (resp == null || !resp.Contains("is now current device"))
            {
                Console.WriteLine("Unexpected response to delete env command: \"" + resp + "\"");
                return false;
            }

            return CmdLine.WaitForUBootPrompt(_conn, 5000);
        }

        private bool WriteEnv()
        {
            foreach(KeyValuePair<String, String> kvp in env_vars)
            {
                _conn.SendCmd(String.Format("set {0} {1}", kvp.Key, kvp.Value));
                // Each set must return a prompt within 500 ms; "save" then gets 5 s to write the
                // environment.
                if (!CmdLine.WaitForUBootPrompt(_conn, 500))
                {
                    return false;
                }
            }

            _conn.SendCmd("save");

            if (!CmdLine.WaitForUBootPrompt(_conn, 5000))
            {
                return false;
            }
            return true;
        }

        private bool Reset()
        {
            _conn.SendCmd("reset");
            String resp;
            // Reads lines with a 5 s timeout until one contains the network banner text; a timeout
            // ends the loop with null.
            while ((resp = _conn.ReceiveResp(true, 5000)) != null)
            {
                if (resp.Contains("Net:   LPC18XX_MAC"))
                {
                    break;
                }
            }

            if (resp == null)
            {
                Console.WriteLine("Reset: Err 1");
                return false;
            }

            if (!CmdLine.WaitForAutoBootPrompt(_conn, 2000))
            {
                Console.WriteLine("Reset: Err 2");
                return false;
            }

            // Sends a carriage return while the autoboot countdown runs, so U-Boot stops at its
            // prompt instead of booting.
            _conn.SendBytes(new Byte[] {0x0D});

            if (!CmdLine.WaitForUBootPrompt(_conn, 1000))
            {
                Console.WriteLine("Reset: Err 3");
                return false;
            }

            return true;
        }
    }
}
