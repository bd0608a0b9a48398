/*
 * Unpacks a password-protected zip firmware package into a fresh temp folder, reads its
 * manifest.xml into a list of update files, and hands that list to a subclass that checks and
 * flashes them. Subclasses supply four hooks: ValidateFile checks each manifest entry as it is
 * parsed, ValidateUpdateFiles checks the whole list, ExecuteUpdate does the flashing, and
 * CreateUpdater builds the per-file Updater that DoUpdate runs. Release and Do share the same
 * path: ExtractPackage, then ProcessManifest, then CleanUp. Do also runs ExecuteUpdate and raises
 * progress events. Both paths delete the extracted files and the temp folder whatever the outcome.
 */
using System;
using System.Xml.Linq;
using System.Linq;
using System.IO;
using Ionic.Zip;
using System.Collections.Generic;

namespace Insight
{
    public abstract class FirmwareUpdate
    {
        /// <summary>
        /// Built from the manifest "format" text by GetFormat; text it does not recognise becomes
        /// Unknown and is still accepted.
        /// </summary>
        public enum Format
        {
            Binary,SRecord,Jedec,Unknown
        }

        public enum Type
        {
            Application, Bootloader, CPR, CombiAppBoot, Unknown
        }

        public enum Target
        {
            AP, EP, EP3, PP, NG, NG45, PIA1, Unknown
        }

        /// <summary>
        /// Unlike the other enums, an Unknown sub-target makes ProcessManifest reject the whole
        /// manifest.
        /// </summary>
        public enum SubTarget
        {
            STM32, CPLD, FPGA, Kernel, Jffs2, UBoot, Unknown
        };

        /*! Validate update file*/
        protected abstract bool ValidateFile(UpdateFile f);

        /*!
		 * \fn CreateUpdater
		 * \brief creates a new instance of the updater object particular to the subtarget (example: STM32)
		 * */
        protected abstract Updater CreateUpdater(UpdateFile file);

        /*! Validate update manifest*/
        protected abstract bool ValidateUpdateFiles();

        /*! Do the actual updating*/
        protected abstract bool ExecuteUpdate();


        // Members
        protected SCPI.Connection _conn;
        /// <summary>
        /// Filled by ProcessManifest in manifest order and read by the subclass hooks; it holds
        /// only entries that passed ValidateFile.
        /// </summary>
        protected List<UpdateFile> _update_files;

        /// <summary>
        /// Path of the zip package; its file name, without directory, is also part of the
        /// extraction password.
        /// </summary>
        private string _package_fn;
        /// <summary>
        /// Entry names as stored in the zip, relative to _file_path. CleanUp uses them to delete
        /// files, and ProcessManifest checks manifest names against them.
        /// </summary>
        private List<string> _extracted_files;
        /// <summary>
        /// Temp folder ending in a directory separator, so entry names are appended by plain string
        /// concatenation.
        /// </summary>
        private string _file_path;
        private string _release;
        /// <summary>
        /// Sum of Size over accepted update files, reset with the file list by each ProcessManifest.
        /// </summary>
        public long TotalSize;

        /// <summary>
        /// Only stores its arguments; nothing touches the disk until Release or Do.
        /// </summary>
        public FirmwareUpdate(SCPI.Connection conn, string package_fn)
        {
            _conn = conn;
            _package_fn = package_fn;
            _extracted_files = new List<string>();
            _update_files = new List<UpdateFile>();

            TotalSize = 0;
        }

        /// <summary>
        /// Extracts the package and parses the manifest without flashing anything, then always
        /// cleans up. If parsing stopped before the release element, the out value keeps whatever
        /// _release held before, which is null on a fresh object.
        /// </summary>
        public bool Release(out string release)
        {
            bool ret = ExtractPackage();
            if (ret)
            {
                ret = ProcessManifest();
            }
            CleanUp();

            release = _release;
            return ret;
        }

        // Update the firmware with the downloaded image
        public bool Do()
        {
            // Progress events start with a percentage; every exit path reports "100" with success
            // or failure after CleanUp has run.
            if (!ExtractPackage())
            {
                CleanUp();
                Event.RaiseEvent(Event.Values.Update_INFO, "100, Firmware update failed.");
                return false;
            }

            Event.RaiseEvent(Event.Values.Update_INFO, "15, Verifying package contents..");
            // Process manifest file and put all file(s) to update in a list
            if (ProcessManifest())
            {
                // Update all image files in the package
                if (ExecuteUpdate())
                {
                    CleanUp();

                    Event.RaiseEvent(Event.Values.Update_INFO, "100, Firmware update completed ok.");
                    return true;
                }
                
            }

            // Something failed, try to cleanup the temp dir if it is there
            CleanUp();

            Event.RaiseEvent(Event.Values.Update_INFO, "100, Firmware update failed.");
            return false;
        }

        /// <summary>
        /// Overload for callers that only need the result, not the Updater instance.
        /// </summary>
        protected bool DoUpdate(UpdateFile f)
        {
            Updater u;
            return DoUpdate(f, out u);
        }

        /// <summary>
        /// Returns false without running anything when the subclass gives no updater for the file;
        /// otherwise the result of Updater.Do.
        /// </summary>
        protected bool DoUpdate(UpdateFile f, out Updater u)
        {
            u = CreateUpdater(f);
            if (u == null)
                return false;

            return u.Do();
        }

        /// <summary>
        /// Returns false and stops at the first bad entry, wrong password or exception. Entries
        /// already written stay on disk for CleanUp to remove.
        /// </summary>
        private bool ExtractPackage()
        {
            try
            {
                using (ZipFile z = ZipFile.Read(_package_fn))
                {
                    // Password is a fixed prefix plus the package's file name, so the same content
                    // under another file name needs a different password.
                    var pwd = "PACKAGE_PASSWORD_SALT_PLACEHOLDER" + Path.GetFileName(_package_fn);

                    // Extract all files in the zip to temp directory
                    _file_path = GetRandomTmpDirectoryName();
                    // Each call gets a new random folder, so _file_path is replaced on every
                    // extraction.
                    Directory.CreateDirectory(_file_path);

                    foreach (ZipEntry e in z)
                    {
                        // Rejects entries whose path would resolve outside the temp folder, such
                        // as names containing "../".
                        if (!IsInsideFolder(_file_path, e.FileName))
                        {
                            Console.WriteLine("Invalid entry in package: " + e.FileName);
                            return false;
                        }

                        if (System.IO.File.Exists(_file_path + e.FileName))
                            File.Delete(_file_path + e.FileName);

                        try
                        {
                            e.ExtractWithPassword(_file_path, pwd);
                        }
                        catch (BadPasswordException ex)
                        {
                            Console.WriteLine("Invalid package password!: " + ex);
                            return false;
                        }
                        // Recorded only after extraction succeeds, so CleanUp and the manifest
                        // lookup never see a failed entry.
                        _extracted_files.Add(e.FileName);
                    }
                }
                return true;
            }
            catch (System.Exception e)
            {
                // Also catches ZipFile.Read failures, such as a missing or corrupt package.
                Console.WriteLine("Caught exception during ZipFile.Read: " + e);
                return false;
            }
        }

        /// <summary>
        /// Resolves the combined path and checks that it begins with the folder's full path.
        /// Example: folder "/tmp/abc/" with name "../x" resolves to "/tmp/x", which does not start
        /// with "/tmp/abc/", so the result is false.
        /// </summary>
        private static bool IsInsideFolder(string folder, string name)
        {
            var baseDir = Path.GetFullPath(folder);
            // The trailing separator stops a sibling such as "/tmp/abcd" from matching the prefix
            // "/tmp/abc".
            if (!baseDir.EndsWith(Path.DirectorySeparatorChar.ToString()))
                baseDir += Path.DirectorySeparatorChar;
            var full = Path.GetFullPath(Path.Combine(baseDir, name));
            return full.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase);
        }

        #pragma warning disable RCS1046
        public static string GetRandomTmpDirectoryName()
        {
            // Ends with a separator to match how _file_path is concatenated with entry names.
            return Path.Combine(Path.GetTempPath(), Path.GetRandomFileName()) + Path.DirectorySeparatorChar;
        }

        public static string GetRandomFileName()
        {
            return Path.GetRandomFileName();
        }
        #pragma warning restore RCS1046

        /// <summary>
        /// Deletes each recorded file, then removes the folder recursively, which also catches
        /// files that were never recorded.
        /// </summary>
        private void CleanUp()
        {
            foreach (string s in _extracted_files)
            {
                if (System.IO.File.Exists(_file_path + s))
                {
                    Console.WriteLine("Deleting: \"" + _file_path + s + "\"");
                    File.Delete(_file_path + s);
                }
            }
            // A failed extraction can leave a part-written file, or no folder at all.
            Console.WriteLine("Deleting directory: \"" + _file_path + "\"");
            if (Directory.Exists(_file_path))
                Directory.Delete(_file_path, true);
        }

        /// <summary>
        /// Returns true only if every file element has all five child elements, names an extracted
        /// entry, has a known sub-target and passes ValidateFile, and ValidateUpdateFiles then
        /// accepts the whole list.
        /// </summary>
        private bool ProcessManifest()
        {
            // Reset so that running Release and then Do does not double the list or TotalSize.
            _update_files.Clear();
            TotalSize = 0;
            // The manifest must sit at the archive root under exactly this name; a name with a
            // folder prefix does not match.
            if (_extracted_files.Find(x => x == "manifest.xml") == null)
            {
                Console.WriteLine("No manifest in package!");
                return ManifestDecodeFailed();
            }

            XDocument xmanifest;
            var manifest_fn = _file_path + "manifest.xml";
            Console.WriteLine("Attempting to open manifest from:" + manifest_fn);
            try
            {
                xmanifest = XDocument.Load(manifest_fn);
            }
            catch (FileNotFoundException e)
            {
                Console.WriteLine("Manifest file not found?!" + e);
                return ManifestDecodeFailed();
            }
            catch (System.Xml.XmlException e)
            {
                Console.WriteLine("Invalid XML! :" + e);
                return ManifestDecodeFailed();
            }

            var xrel = xmanifest.Element("pkg_manifest").Element("release");
            // A missing release element is allowed and reported as "unknown".
            _release = xrel != null ? xrel.Value : "unknown";

            Console.WriteLine("Release: " + _release);

            // Process file list
            foreach (var element in xmanifest.Descendants("file"))
            {
                XElement tmp;

                tmp = element.Element("name");
                // The name must equal a zip entry name exactly, including any folder prefix, so a
                // manifest cannot point at files outside the package.
                if (tmp == null || _extracted_files.Find(x => x == tmp.Value) == null)
                    return ManifestDecodeFailed();
                var file_name = tmp.Value;

                tmp = element.Element("format");
                if (tmp == null)
                    return ManifestDecodeFailed();
                // Unknown format, type or target values pass this point; ValidateFile decides
                // whether they are acceptable.
                var format = GetFormat(tmp.Value);

                tmp = element.Element("type");
                if (tmp == null)
                    return ManifestDecodeFailed();
                var type = GetType(tmp.Value);

                tmp = element.Element("target");
                if (tmp == null)
                    return ManifestDecodeFailed();
                var target = GetTarget(tmp.Value);

                tmp = element.Element("sub-target");
                if (tmp == null)
                    return ManifestDecodeFailed();
                var subtarget = GetSubTarget(tmp.Value);
                if (subtarget == SubTarget.Unknown)
                {
                    Console.WriteLine("Unknown file type: \"" + tmp.Value + "\"");
                    return ManifestDecodeFailed();
                }

                // Stores the full path inside the temp folder, which is only valid until CleanUp
                // runs.
                var _f = new UpdateFile(format, type, target, subtarget, _file_path + file_name);

                if (!ValidateFile(_f))
                    return ManifestDecodeFailed();

                Console.WriteLine("Adding update file \"" + _file_path + file_name + "\" type " + subtarget.ToString());
                _update_files.Add(_f);
                TotalSize += _f.Size;
            }

            // Runs only after every entry was accepted, for checks that span files, such as which
            // sub-targets must be present together.
            return ValidateUpdateFiles();
        }

        private bool ManifestDecodeFailed()
        {
            Console.WriteLine("Manifest decode failed!");
            return false;
        }

        /// <summary>
        /// Matches the first file with this sub-target; the out overload also returns that file, or
        /// null.
        /// </summary>
        private bool SubTargetPresent(SubTarget subtarget)
        {
            var f = _update_files.Find(x => x.SubTarget == subtarget);
            return f != null;
        }

        private bool SubTargetPresent(SubTarget subtarget, out UpdateFile file)
        {
            file = _update_files.Find(x => x.SubTarget == subtarget);
            return file != null;
        }

        /// <summary>
        /// Matching is case-sensitive: "Binary" maps to Unknown, not Binary.
        /// </summary>
        private Format GetFormat(string format)
        {
            switch (format)
            {
                case "binary":
                    return Format.Binary;

                case "srecord":
                    return Format.SRecord;

                case "jedec":
                    return Format.Jedec;

                default:
                    return Format.Unknown;
            }
        }

        private Type GetType(string type)
        {
            switch (type)
            {
                case "application":
                    return Type.Application;

                case "bootloader":
                    return Type.Bootloader;

                case "cpr":
                    return Type.CPR;

                case "combi_appboot":
                    return Type.CombiAppBoot;

                default:
                    return Type.Unknown;
            }
        }

        private Target GetTarget(string target)
        {
            switch (target)
            {
                case "AP":
                    return Target.AP;

                case "EP":
                    return Target.EP;

                case "EP3":
                    return Target.EP3;

                case "PP":
                    return Target.PP;

                case "NG":
                    return Target.NG;

                case "NG45":
                    return Target.NG45;

                // Lower case here, while the other target names are upper case.
                case "pia1":
                    return Target.PIA1;

                default:
                    return Target.Unknown;
            }
        }

        /// <summary>
        /// True for the six listed targets; false for PIA1 and Unknown.
        /// </summary>
        protected bool TargetIsGD(Target t)
        {
            return (t == Target.AP ||
                    t == Target.EP ||
                    t == Target.EP3 ||
                    t == Target.PP ||
                    t == Target.NG ||
                    t == Target.NG45);

        }

        protected bool TargetIsPIA(Target t)
        {
            return (t == Target.PIA1);
        }

        /// <summary>
        /// Case-sensitive: the manifest must say "KERNEL", "JFFS2" or "UBOOT"; any other text gives
        /// Unknown, which rejects the manifest.
        /// </summary>
        private SubTarget GetSubTarget(string subtarget)
        {
            switch (subtarget)
            {
                case "STM32":
                    return SubTarget.STM32;

                case "CPLD":
                    return SubTarget.CPLD;

                case "FPGA":
                    return SubTarget.FPGA;

                case "KERNEL":
                    return SubTarget.Kernel;

                case "JFFS2":
                    return SubTarget.Jffs2;

                case "UBOOT":
                    return SubTarget.UBoot;

                default:
                    return SubTarget.Unknown;
            }
        }
    }
}
