/*
 * Updates gate-drive firmware over an SCPI connection on one port. GateDriveUpdate.ExecuteUpdate
 * runs the CPR file first and then the Application file, but the Application file runs only if CPR
 * succeeded. When a step fails and a backup exists, it restores the backed-up application. Each
 * file goes to a GDMicroUpdater subclass built by CreateUpdater, whose Do enters bootloader mode,
 * checks the image size, backs up a valid existing application to a temp directory, erases and
 * writes the new image in 128-byte blocks, then returns to the application and runs the subclass's
 * launch check. The backup path travels from GetBackupFilename back into ExecuteUpdate, so
 * CleanUp, which deletes it, runs only after any restore.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using LanviVel;

namespace Insight
{

    // Top-level updater for the gate drives. The firmware comes in parts (CPR and Application)
    // that are updated one by one. Since the CPR update could disrupt the app, a backup of the
    // app is taken first.
    //
    // If the update fails and a backup exists, the original application is restored.
    public class GateDriveUpdate : FirmwareUpdate
    {
        /// <summary>
        /// Port index passed to every updater this class creates, which uses it in each SCPI
        /// request.
        /// </summary>
        private int _port_id;
        /// <summary>
        /// Read by CreateUpdater when it builds a GDAppUpdater, so setting it only affects updaters
        /// created afterwards.
        /// </summary>
        private bool _recovery;

        public GateDriveUpdate(SCPI.Connection Connection, int port_id, String package_fn) : base(Connection, package_fn)
        {
            _port_id = port_id;
            _recovery = false;
        }

        protected override bool ExecuteUpdate()
        {
            int progress = 20;
            // Progress arithmetic: with one CPR and one Application file this is 80 / 2 = 40, so
            // the two file messages report 20 and 60.
            int progress_per_file = 80 / _update_files.Count;
            int n = 1;
            String cpr_backup_fn = null;

            bool cpr_failed = false;
            bool app_failed = false;
            bool recovery_failed = false;

            Updater cpr_updater = null;
            Updater app_updater = null;

            Target target = Target.Unknown;

            UpdateFile cpr_file = _update_files.Find(x => x.Type == Type.CPR);
            if (cpr_file != null)
            {
                Console.WriteLine("GDUPDATE: Starting CPR update..");
                Event.RaiseEvent(Event.Values.Update_INFO, String.Format("{0}, Firmware update: Processing file {1} of {2}..", progress, n, _update_files.Count));
                progress += progress_per_file;
                n += 1;

                // The out updater is cast to GDCprUpdater below because CreateUpdater builds that
                // type for CPR files; its backup name is read even when the update failed, since
                // that backup is what gets restored.
                cpr_failed = !DoUpdate(cpr_file, out cpr_updater);

                Console.WriteLine("GDUPDATE: cpr_failed = " + cpr_failed.ToString());

                cpr_backup_fn = ((GDCprUpdater)cpr_updater).GetBackupFilename();
                target = cpr_file.Target;
            }

            // A failed CPR skips the application step, which leaves the CPR backup (if any) in
            // place for the restore below.
            if (!cpr_failed)
            {
                UpdateFile app_file = _update_files.Find(x => x.Type == Type.Application);
                if (app_file != null)
                {
                    Console.WriteLine("GDUPDATE: Starting Application update..");
                    Event.RaiseEvent(Event.Values.Update_INFO, String.Format("{0}, Firmware update: Processing file {1} of {2}..", progress, n, _update_files.Count));
                    progress += progress_per_file;
                    n += 1;

                    app_failed = !DoUpdate(app_file, out app_updater);


                    Console.WriteLine("GDUPDATE: app_failed = " + app_failed.ToString());
                    // Backup choice: a CPR backup takes priority over the application backup.
                    // Either one is kept only when the application step failed, so a successful
                    // application update clears the name and no restore runs.
                    if (cpr_backup_fn == null)
                    {
                        cpr_backup_fn = app_failed ? ((GDAppUpdater)app_updater).GetBackupFilename() : null;
                    }
                    else // cpr backup always will take priority
                    {
                        cpr_backup_fn = app_failed ? cpr_backup_fn : null;
                    }
                    // The recovery file below reuses the target of the last file processed.
                    target = app_file.Target;
                }
            }


            // If it failed but we have a backup restore..
            if (cpr_backup_fn != null)
            {
                // Reached when CPR failed after taking a backup, or when the application step
                // failed and either updater left a backup.
                Console.WriteLine("GDUPDATE: Starting Application Restoration");
                // Set before DoUpdate so that CreateUpdater passes true to the new GDAppUpdater,
                // and its Descr reports a restore instead of a transfer.
                _recovery = true;

                // Adds half a step for the restore message; for example, if CPR fails with two
                // files, progress is 60 and the restore is reported at 80.
                progress += progress_per_file / 2;
                Event.RaiseEvent(Event.Values.Update_INFO, String.Format("{0}, Firmware update: Restoring original application...", progress));
                // Built with the same Format, SubTarget and Application type that ValidateFile
                // accepts, pointing at the backup image on disk.
                UpdateFile recovery = new UpdateFile(Format.Binary, Type.Application, target, SubTarget.STM32, cpr_backup_fn);
                Updater recovery_updater;
                recovery_failed = !DoUpdate(recovery, out recovery_updater);
                Event.RaiseEvent(recovery_failed ? Event.Values.GDUpdate_RECOVERY_FAIL : Event.Values.GDUpdate_RECOVERY_OK, "TODO");
                // The restore takes its own backup when the image is still valid.
                ((GDAppUpdater)recovery_updater).CleanUp();
            }

            // Each updater's CleanUp removes only its own backup, and only if one was read.
            if (cpr_updater != null)
            {
                ((GDCprUpdater)cpr_updater).CleanUp();
            }

            if (app_updater != null)
            {
                ((GDAppUpdater)app_updater).CleanUp();
            }
            
            // Uses non-short-circuit OR over the three flags. A failed step makes the result false
            // even when the restore succeeded, so callers cannot tell a recovered failure from an
            // unrecovered one by this value alone.
            return !(cpr_failed | app_failed | recovery_failed);
        }

        protected override bool ValidateFile(UpdateFile f)
        {
            // Accepts only binary STM32 images for a gate-drive target whose type is Application
            // or CPR.
            return TargetIsGD(f.Target) && f.Format == Format.Binary && f.SubTarget == SubTarget.STM32 && 
                                (f.Type == Type.Application || f.Type == FirmwareUpdate.Type.CPR);
        }

        protected override Updater CreateUpdater(UpdateFile file)
        {
            // Returns null for any other subtarget or type.
            if (file.SubTarget == SubTarget.STM32)
            {
                switch(file.Type)
                {
                    case Type.Application:
                        return new GDAppUpdater(_conn, _port_id, file, _recovery);
                    case Type.CPR:
                        return new GDCprUpdater(_conn, _port_id, file);
                }
            }
            return null;
        }

        protected override bool ValidateUpdateFiles()
        {
            if (_update_files.Count > 0)
            {
                // Groups files by Type and succeeds only if no type occurs twice. For example, two
                // Application files fail, and an empty list also fails.
                return _update_files.GroupBy(x => x.Type).Where(x => x.Count() > 1).Select(x => x.Key).ToList().Count == 0;
            }
            return false;
        }
    } // GateDriveUpdate

    public class GDAppUpdater : GDMicroUpdater
    {
        bool _recovery;

        /// <summary>
        /// Passes skipmodecheck false, so EnterApp re-reads the mode after switching and requires
        /// it to be out of bootloader.
        /// </summary>
        public GDAppUpdater(SCPI.Connection conn, int port_id, UpdateFile file, bool recovery) : base(conn, port_id, file, false)
        {
            _recovery = recovery;
        }

        protected override bool DidAppLaunchSucceed()
        {
            Event.RaiseEvent(Event.Values.DeviceUpdate_INFO, "95, Launching application..");
            CoAP.SystemMode mode;
            // The launch counts as successful when the mode can be read and is neither Reprog nor
            // ReprogLocked.
            return GetSystemMode(out mode) && IsModeApp(mode);
        }

        protected override String Descr()
        {
            // Set when GateDriveUpdate builds this updater for a restore, so the progress text
            // names the restore instead of the file.
            if (_recovery)
            {
                return "Restoring original application...";
            }
            return "Transfering application update file " + Path.GetFileName(_file.Name) + "...";
        }
    } // GDAppUpdater

    public class GDCprUpdater : GDMicroUpdater
    {
        /// <summary>
        /// Passes skipmodecheck true, so EnterApp returns right after the switch request. The
        /// drive's state is checked here in DidAppLaunchSucceed instead.
        /// </summary>
        public GDCprUpdater(SCPI.Connection conn, int port_id, UpdateFile file) : base(conn, port_id, file, true)
        {
        }

        protected override bool DidAppLaunchSucceed()
        {
            Console.WriteLine("Waiting for CPR to complete..");
            Event.RaiseEvent(Event.Values.DeviceUpdate_INFO, "95, Programming CPLD..");
            // Fixed wait before querying the drive: 13 s for NG and NG45 targets, 6 s for all
            // others.
            if (_file.Target == FirmwareUpdate.Target.NG || _file.Target == FirmwareUpdate.Target.NG45)
            {
                System.Threading.Thread.Sleep(13000);
            }
            else
            {
                System.Threading.Thread.Sleep(6000);
            }

            // A virtual adapter connection skips the mode and boot-cause queries and reports
            // success.
            if (PIAdapter.GetConnection().IsVirtual())
            {
                return true;
            }

            CoAP.SystemMode mode;
            CoAP.BootCause cause;
            int raw;
            // CPR success needs the drive to be in a bootloader mode, plus a boot cause of
            // CPRSucceeded or one of two accepted raw codes. If the boot cause can't be read, raw
            // is set to 0xff and the check fails.
            return GetSystemMode(out mode) && IsModeBLD(mode) && GetBootCause(out cause, out raw) && (cause == CoAP.BootCause.CPRSucceeded || raw == 0x02 || raw == 0x0a);
        }

        protected override String Descr()
        {
            return "Transfering CPLD update file " + Path.GetFileName(_file.Name) + "...";
        }
    } // GDCprUpdater

    // Updater for CPR or App that can run on existing drive
    public abstract class GDMicroUpdater : Updater
    {
        /// <summary>
        /// Backup location, split into a directory and a file name. It is null until ReadApp stores
        /// a backup, and is reset to null if the backup fails.
        /// </summary>
        private int     _port_id;
        private String  _backup_fn;
        private String  _backup_dn;
        /// <summary>
        /// When true, EnterApp returns right after the switch request without re-reading the mode.
        /// </summary>
        private bool    _skipmodecheck;

        /// <summary>
        /// Subclass hook run last in Do; its result decides whether the whole update succeeded.
        /// </summary>
        protected abstract bool DidAppLaunchSucceed();
        protected abstract String Descr();

        public GDMicroUpdater(SCPI.Connection conn, int port_id, UpdateFile file, bool skipmodecheck) : base(conn, file)
        {
            _port_id = port_id;
            _backup_fn = null;
            _skipmodecheck = skipmodecheck;
        }

        /// <summary>
        /// The order matters: enter the bootloader, check the existing image, read the new file,
        /// compare sizes, back up, then erase and write. Every check that can fail runs before
        /// WriteApp erases anything.
        /// </summary>
        public override bool Do()
        {
            Event.RaiseEvent(Event.Values.DeviceUpdate_INFO, "2, Entering bootloader mode...");
            if (!EnterBLD())
            {
                return false;
            }

            Event.RaiseEvent(Event.Values.DeviceUpdate_INFO, "4, Checking for existing application...");

            bool valid;
            // The return value tells whether the query succeeded; valid holds the drive's answer.
            if (!IsAppValid(out valid))
            {
                return false;
            }

            Byte[] new_app;
            int current_size;

            try
            {
                new_app = File.ReadAllBytes(_file.Name);
            }
            catch (Exception e)
            {
                Console.WriteLine("Exception occured: " + e.ToString());
                return false;
            }

            if (!AppSize(out current_size))
            {
                Console.WriteLine("Problem with size!");
                return false;
            }

            // The new file must match the image size the drive reports exactly. On a mismatch
            // nothing is erased, the drive is switched back to the application, and the update
            // still returns false.
            if (new_app.Length != current_size)
            {
                Console.WriteLine("Size mismatch (app size is " + current_size.ToString() + ", file size is " + new_app.Length.ToString());

                if (!EnterApp(false))
                {
                    Console.WriteLine("Uh oh, couldnt re-enter app!");
                }
                else
                {
                    Event.RaiseEvent(Event.Values.GDUpdate_RECOVERY_OK, "TODO");
                }

                return false;
            }

            // A backup is taken only of a valid existing image, so GetBackupFilename stays null
            // when the drive had no usable application.
            if (valid)
            {
                // The path is later formed by plain concatenation of these two names, so the
                // directory name must end with a separator.
                _backup_dn = FirmwareUpdate.GetRandomTmpDirectoryName();
                _backup_fn = FirmwareUpdate.GetRandomFileName();
                Directory.CreateDirectory(_backup_dn);

                // Read existing application into temp directory. Without a backup nothing is
                // erased, and there is nothing to restore.
                if (!ReadApp(_backup_dn + _backup_fn, "Backing up existing application..."))
                {
                    // ReadApp writes its output file only after every block is read, so after a
                    // failed read the directory is empty and can be deleted without recursion.
                    // Clearing the fields keeps GetBackupFilename and CleanUp from using a missing
                    // file.
                    Directory.Delete(_backup_dn);
                    _backup_dn = _backup_fn = null;
                    return false;
                }
            }

            // WriteApp erases before writing, so from here on a failure leaves the drive's image
            // erased or partly written. The backup, if any, is then the only way back.
            if (!WriteApp(_file.Name, Descr()))
            {
                return false;
            }

            Event.RaiseEvent(Event.Values.DeviceUpdate_INFO, "95, Launching application..");
            // Short-circuits: the subclass launch check runs only if the switch out of bootloader
            // succeeded.
            return EnterApp(_skipmodecheck) && DidAppLaunchSucceed();
        }

        public String GetBackupFilename()
        {
            // Null until a backup was stored; GateDriveUpdate uses null to mean nothing to
            // restore.
            if (_backup_dn == null)
            {
                return null;
            }

            return _backup_dn + _backup_fn;
        }

        public void CleanUp()
        {
            // Deletes the file first, because Directory.Delete without recursion needs an empty
            // directory.
            if (_backup_fn != null) // app was downloaded
            {
                File.Delete(_backup_dn + _backup_fn);
                Directory.Delete(_backup_dn);
            }
        }

        private bool EnterBLD()
        {
            CoAP.SystemMode mode;
            if (!GetSystemMode(out mode))
            {
                return false;
            }

            // Normal and ReprogLocked both count as locked here. The unlock result is only logged,
            // and the final mode check below decides success.
            if (IsModeLocked(mode))
            {
                Console.WriteLine("Gate drive is locked!");
                bool unlocked = UnlockGD();
                Console.WriteLine("UnlockGD " + (unlocked ? "Succeeded" : "Failed"));
            }

            // Tests the mode read before the unlock attempt.
            if (!IsModeBLD(mode))
            {
                bool bld = SwitchToBLD();
                Console.WriteLine("SwitchToBLD " + (bld ? "Succeeded" : "Failed"));
            }

            // Succeeds only if a fresh read shows exactly Reprog; ReprogLocked fails.
            return GetSystemMode(out mode) && mode == CoAP.SystemMode.Reprog;
        }

        private bool EnterApp(bool skip_final_mode_check)
        {
            CoAP.SystemMode mode;
            if (!GetSystemMode(out mode))
            {
                return false;
            }

            // Already outside the bootloader counts as success without sending a switch request.
            if (!IsModeBLD(mode))
            {
                return true;
            }

            bool valid;
            // Refuses to switch if the validity query fails or the image is marked invalid.
            if (!IsAppValid(out valid) || !valid)
            {
                Console.WriteLine("App is not valid!");
                return false;
            }

            Console.WriteLine("App is valid!");
            if (!SwitchToApp())
            {
                Console.WriteLine("Couldn't switch to app");
                return false;
            }

            if (skip_final_mode_check)
            {
                return true;
            }

            if (!GetSystemMode(out mode))
            {
                return false;
            }
            return IsModeApp(mode);
        }

        protected bool IsModeLocked(LanviVel.CoAP.SystemMode mode) { return (mode == LanviVel.CoAP.SystemMode.Normal || mode == LanviVel.CoAP.SystemMode.ReprogLocked); }
        protected bool IsModeBLD(LanviVel.CoAP.SystemMode mode) { return mode == LanviVel.CoAP.SystemMode.Reprog || mode == LanviVel.CoAP.SystemMode.ReprogLocked; }
        /// <summary>
        /// Any mode other than the two bootloader modes counts as application, including Unknown.
        /// Callers only test modes after GetSystemMode succeeds, so Unknown is never checked here.
        /// </summary>
        protected bool IsModeApp(LanviVel.CoAP.SystemMode mode) { return !IsModeBLD(mode); }
        protected bool GetSystemMode(out LanviVel.CoAP.SystemMode mode)
        {
            SCPI.GetSystemModeRequest req = new SCPI.GetSystemModeRequest(_conn, _port_id);
            SCPI.GetSystemModeRequestResult r = (SCPI.GetSystemModeRequestResult)req.Do();
            if (req.Succeeded)
            {
                mode = r.Mode;
                r.Print();
            }
            else
            {
                // Set to Unknown on failure so the out value is always assigned; callers must use
                // the return value.
                mode = CoAP.SystemMode.Unknown;
            }

            return req.Succeeded;
        }

        protected bool GetBootCause(out LanviVel.CoAP.BootCause cause, out int raw)
        {
            SCPI.GetBootCauseRequest req = new SCPI.GetBootCauseRequest(_conn, _port_id);
            SCPI.GetBootCauseRequestResult r = (SCPI.GetBootCauseRequestResult)req.Do();
            if (req.Succeeded)
            {
                cause = r.Cause;
                raw = r.RawValue;
                r.Print();
            }
            else
            {
                cause = CoAP.BootCause.Unknown;
                // Placeholder values on failure; callers rely on the return value rather than
                // these.
                raw = 0xff;
            }

            return req.Succeeded;
        }

        // Private
        private bool UnlockGD()
        {
            return CoAP.UnlockGD(_conn, _port_id);
        }

        private bool SwitchToBLD()
        {
            return SwitchSysMode(LanviVel.CoAP.SystemMode.Reprog);
        }

        private bool SwitchToApp()
        {
            return SwitchSysMode(LanviVel.CoAP.SystemMode.Normal);
        }

        private bool SwitchSysMode(LanviVel.CoAP.SystemMode mode)
        {
            SCPI.Request req = new SCPI.PutSystemModeRequest(_conn, _port_id, mode);
            req.Do();
            return req.Succeeded;
        }

        private bool IsAppValid(out bool is_valid)
        {
            SCPI.Request req = new SCPI.GetImageValidRequest(_conn, _port_id, CoAP.ImageType.Application);
            SCPI.GetCoapBooleanRequestResult r = (SCPI.GetCoapBooleanRequestResult)req.Do();
            // is_valid is false whenever the request fails, so a failed query never reads as a
            // valid image.
            is_valid = req.Succeeded ? r.Value : false;
            return req.Succeeded;
        }

        private bool AppSize(out int size)
        {
            SCPI.Request req = new SCPI.GetImageSizeRequest(_conn, _port_id, CoAP.ImageType.Application);
            SCPI.GetCoapIntegerRequestResult r = (SCPI.GetCoapIntegerRequestResult)req.Do();
            // Size is 0 on failure.
            size = req.Succeeded ? r.Value : 0;
            return req.Succeeded;
        }

        private bool ReadAppDataBlock(int idx, out Byte[] data)
        {
            // Reads one 128-byte block of the application image at block index idx.
            SCPI.Request req = new SCPI.GetImageDataRequest(_conn, _port_id, CoAP.ImageType.Application, idx, 128);
            SCPI.GetImageDataRequestResult r = (SCPI.GetImageDataRequestResult)req.Do();
            data = req.Succeeded ? r.Data : null;
            return req.Succeeded;
        }

        private bool WriteAppDataBlock(int idx, Byte[] data)
        {
            SCPI.Request req = new SCPI.PutImageDataRequest(_conn, _port_id, CoAP.ImageType.Application, data, idx);
            SCPI.PutCoAPRequestResult r = (SCPI.PutCoAPRequestResult)req.Do();
            // A write counts only if the request succeeded and the reply code is 204.
            return req.Succeeded && r.ReturnCode == 204;
        }

        private bool EraseApp()
        {
            SCPI.Request req;

            // Note on erase timeout: erase is not usually really all that long and should complete in
            // around 2-3s. However, if the user sends updates a lit bit at a time, there's a
            // corner case where it can take up to 20s or so. We also keep track of the large block
            // erase time at the adapter for estimating purposes
 
            int tmout = 1000; // default
            // Newer SCPI versions support changing the CoAP timeout: the current value is saved,
            // raised to 10000 ms for the erase, and restored afterwards. Older versions erase with
            // the adapter's existing timeout.
            if (PIAdapter.Instance.SCPIVersion >= Constants.MinSCPICoapTmoutVerson)
            { 
                // Save current timeout for restore
                req = new SCPI.GetCoAPTmoutRequest(_conn);
                SCPI.GetCoAPTmoutRequestResult r = (SCPI.GetCoAPTmoutRequestResult)req.Do();
                if (!req.Succeeded)
                {
                    return false;
                }
                // Saved so both the failure path and the success path can put it back.
                tmout = r.TmoutMs;

                // Bigger timeout.. just in case
                req = new SCPI.SetCoAPTmoutRequest(_conn, 10000);
                req.Do();
                if (!req.Succeeded)
                {
                    return false;
                }
            }

            // Execute
            req = new SCPI.EraseImageRequest(_conn, _port_id, CoAP.ImageType.Application, 0x3, 10000);
            req.Do();
            if (!req.Succeeded)
            {
                if (PIAdapter.Instance.SCPIVersion >= Constants.MinSCPICoapTmoutVerson)
                {
                    // Restores the timeout even though the erase failed; the restore result is
                    // ignored because the method already returns false.
                    new SCPI.SetCoAPTmoutRequest(_conn, tmout).Do();
                }
                return false;
            }

            if (PIAdapter.Instance.SCPIVersion >= Constants.MinSCPICoapTmoutVerson)
            {
                req = new SCPI.SetCoAPTmoutRequest(_conn, tmout);
                req.Do();
            }

            // On newer versions this is the restore request's result, so a failed restore makes
            // the erase report failure. On older versions it is the erase result.
            return req.Succeeded;
        }


        private bool ReadApp(String fn, String descr)
        {
            int size;
            Byte[] file_data;
            Console.WriteLine("ReadAppImage: Reading app into \"" + fn + "\"..");
            Event.RaiseEvent(Event.Values.DeviceUpdate_INFO, "5, " + descr);

            // A stale file from an earlier read is removed so a failed read leaves no old image
            // under this name.
            if (File.Exists(fn))
            {
                File.Delete(fn);
            }

            // Requires a size that is a whole number of 128-byte blocks; for example, 65536 gives
            // 512 blocks.
            if (!AppSize(out size) || size % 128 != 0)
            {   // We expect that the size will be divisible by 128
                Console.WriteLine("Problem with size!");
                return false;
            }
            Console.WriteLine("ReadAppImage: Image size is " + size.ToString());

            file_data = new Byte[size];
            int totalBlocks = size / 128 + (((size % 128) == 0) ? 0 : 1);

            System.Diagnostics.Stopwatch timer = new System.Diagnostics.Stopwatch();
            timer.Start();
            String tstr = "";
            long smoothTime = long.MaxValue;

            for (int i = 0; i < totalBlocks; i++)
            {
                // Every 10 blocks, the remaining time is estimated as elapsed ms divided by blocks
                // done, times blocks left. For example, 2000 ms after 10 of 512 blocks gives 200 ×
                // 502 = 100400 ms, shown as 01m:40s.
                if (i > 0 && i % 10 == 0)
                {   // Only update every so many times
                    long thisBlockEst = (long)((((float)timer.ElapsedMilliseconds) / ((float)i)) * (totalBlocks - i));
                    // Keeps the lower estimate unless the new one is more than 1500 ms above it,
                    // so small upward jitter does not move the display.
                    if (thisBlockEst < smoothTime)
                    {
                        smoothTime = thisBlockEst;
                    }
                    else if (thisBlockEst - smoothTime > 1500) // Average out this estimate by favorieng the lower number
                    {
                        smoothTime = thisBlockEst;
                    }
                    TimeSpan est = TimeSpan.FromMilliseconds(smoothTime);
                    tstr = String.Format("  Estimated Time Remaining: {0:D2}m:{1:D2}s", est.Minutes, est.Seconds);
                }
                // Progress runs from 10 toward 100 in proportion to blocks read.
                Event.RaiseEvent(Event.Values.DeviceUpdate_INFO, ((int)(10 + (((float)i / (float)totalBlocks) * 90))).ToString() + ", " + descr + tstr);

                Byte[] read_data;
                if (!ReadAppDataBlock(i, out read_data))
                {
                    return false;
                }
                // Places block i at byte offset i × 128 in the in-memory image.
                read_data.CopyTo(file_data, i * 128);
            }

            // The file is written only once the whole image has been read.
            File.WriteAllBytes(fn, file_data);

            return true;
        }

        private bool WriteApp(String fn, String descr)
        {
            Byte[]      file_data;
            int         current_size;

            Event.RaiseEvent(Event.Values.DeviceUpdate_INFO, "10, Erasing application area...");

            // The erase comes before the file read and size check, so a failure in those checks
            // still leaves an erased image.
            if (!EraseApp())
            {
                Console.WriteLine("App erase failed!");
                return false;
            }

            Console.WriteLine("App erased ok!");

            try
            {
                file_data = File.ReadAllBytes(fn);
            }
            catch (Exception e)
            {
                Console.WriteLine("Exception occured: " + e.ToString());
                return false;
            }

            if (!AppSize(out current_size))
            {
                Console.WriteLine("Problem with size!");
                return false;
            }
            // Re-checks that the file size matches the drive's image size, because the size is
            // queried again after the erase.
            if (file_data.Length != current_size)
            {
                Console.WriteLine("Size mismatch (app size is " + current_size.ToString() + ", file size is " + file_data.Length.ToString());
                return false;
            }

            // One buffer is reused for every block.
            Byte[] block = new Byte[128];

            System.Diagnostics.Stopwatch timer = new System.Diagnostics.Stopwatch();
            int totalBlocks = current_size / 128 + (((current_size % 128) == 0) ? 0 : 1);

            timer.Start();
            String tstr = "";
            long smoothTime = long.MaxValue;
            int left = current_size;

            // Writes current_size / 128 blocks; for example, 65536 bytes gives 512 writes,
            // numbered 0 to 511.
            for (int i = 0; i < current_size / 128; i++)
            {
                if (i > 0 && i % 10 == 0)
                {   // Only update every so many times
                    long thisBlockEst = (long)((((float)timer.ElapsedMilliseconds) / ((float)i)) * (totalBlocks - i));
                    if (thisBlockEst < smoothTime)
                    {
                        smoothTime = thisBlockEst;
                    }
                        else if (thisBlockEst - smoothTime > 1500) // Average out this estimate by favorieng the lower number
                    {
                        smoothTime = thisBlockEst;
                    }
                    TimeSpan est = TimeSpan.FromMilliseconds(smoothTime);
                    tstr = String.Format("  Estimated Time Remaining: {0:D2}m:{1:D2}s", est.Minutes, est.Seconds);
                }
                // Write progress runs from 20 toward 90.
                Event.RaiseEvent(Event.Values.DeviceUpdate_INFO, ((int)(20 + (((float)i / (float)totalBlocks) * 70))).ToString() + ", " + descr + tstr);
                
                // Prepare block.. ie, what's left
                int to_copy = left >= 128 ? 128 : left;
                left -= to_copy;
                Array.Copy(file_data, i * 128, block, 0, to_copy);

                // Stops at the first failed block, leaving the image partly written.
                if (!WriteAppDataBlock(i, block))
                {
                    Console.WriteLine("Data block " + i.ToString() + " write failed.");
                    return false;
                }
            }

            return true;
        }

    } // GDMicroUpdater
}
