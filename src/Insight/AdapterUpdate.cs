/*
 * Runs an adapter firmware update package by sending its files to the device one at a time,
 * reporting byte-based progress through Update_INFO events. The file whose SubTarget is UBoot goes
 * first, and the others follow in list order. The base class supplies the file list, TotalSize and
 * DoUpdate. This class decides which files are accepted, requires at least one file with no
 * sub-target repeated, and picks the updater for each sub-target.
 */
using System;
using System.Linq;
using LanviVel;


namespace Insight
{
    public class AdapterUpdate : FirmwareUpdate
    {
        public AdapterUpdate(SCPI.Connection conn, string package_fn) : base(conn, package_fn)
        { }
        protected override bool ExecuteUpdate()
        {
            // These are running byte and file counters. The file number starts at 1 and is only
            // increased after the message is raised, so each message names the file about to be
            // sent.
            long NumBytesReceived = 0;
            int NumFileReceived = 1;

            //uboot update must be first
            UpdateFile ubootFile = _update_files.Find(x => x.SubTarget == SubTarget.UBoot);
            if (ubootFile != null)
            {
                // The message starts with two percentages: the share of TotalSize done before this
                // file and the share done after it. With TotalSize 1000 and a 200-byte first file
                // of 3, it reads "0, 20, Firmware update: Processing file 1 of 3..".
                Event.RaiseEvent(Event.Values.Update_INFO, string.Format("{0}, {1}, Firmware update: Processing file {2} of {3}..",
                                                                            (int)((float)NumBytesReceived / TotalSize * 100f), (int)((NumBytesReceived + (float)ubootFile.Size) / TotalSize * 100f),
                                                                                    NumFileReceived, _update_files.Count));

                NumBytesReceived += ubootFile.Size;
                NumFileReceived++;

                if (!DoUpdate(ubootFile))
                    return false;
            }



            // The remaining files keep their list order. The first DoUpdate that fails returns
            // false, and later files are not sent.
            foreach (UpdateFile f in _update_files.FindAll(x => x.SubTarget != SubTarget.UBoot))
            {
                Event.RaiseEvent(Event.Values.Update_INFO, string.Format("{0}, {1}, Firmware update: Processing file {2} of {3}..",
                                                                            (int)((float)NumBytesReceived / TotalSize * 100f), (int)((NumBytesReceived + (float)f.Size) / TotalSize * 100f),
                                                                                    NumFileReceived, _update_files.Count));

                NumBytesReceived += f.Size;
                NumFileReceived++;

                if (!DoUpdate(f))
                    return false;
            }

            return true;
        }

        protected override bool ValidateFile(UpdateFile f)
        {
            return TargetIsPIA(f.Target);
        }

        /// <summary>
        /// At least one file is required, and no SubTarget may appear twice. For example, Kernel,
        /// FPGA, Kernel groups Kernel twice and fails, and an empty list also fails.
        /// </summary>
        protected override bool ValidateUpdateFiles()
        {
            //must have at least 1 file
            if(_update_files.Count > 0)
                return _update_files.GroupBy(x => x.SubTarget).Where(x => x.Count() > 1).Select(x=> x.Key).ToList().Count == 0;
            else
                return false;
        }

        /// <summary>
        /// Any sub-target without a case here gets null rather than an updater.
        /// </summary>
        protected override Updater CreateUpdater(UpdateFile file)
        {
            switch (file.SubTarget)
            {
                case SubTarget.Kernel:
                    return new KernelUpdater(_conn, file);
                case SubTarget.FPGA:
                    return new FPGAUpdater(_conn, file);
                case SubTarget.UBoot:
                    return new UBootUpdater(_conn, file);
                case SubTarget.Jffs2:
                    return new Jffs2Updater(_conn, file);
                default:
                    return null;
            }
        }
            
    }
}
