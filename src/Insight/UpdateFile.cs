/*
 * Describes one update file: its format, type, target, subtarget and path, together with whether
 * the file existed and its length in bytes. All values are set once in the constructor and never
 * change afterwards. Exists and Size are captured when the object is built, so later changes to
 * the file on disk are not reflected.
 */
using System;
using System.IO;

namespace Insight
{
    // Class the wraps an update file and provides some useful information 
    // such as it's type
    public class UpdateFile
    {
        public FirmwareUpdate.Format Format {get; private set;}
        public FirmwareUpdate.Type Type {get; private set;}
        public FirmwareUpdate.Target Target {get; private set;}
        public FirmwareUpdate.SubTarget SubTarget {get; private set;}

        public String Name {get; private set;}
        public bool Exists { get; private set; }
        public Int64 Size { get; private set; }

        public UpdateFile(FirmwareUpdate.Format format, FirmwareUpdate.Type type, FirmwareUpdate.Target target, 
                          FirmwareUpdate.SubTarget subtarget, String name)
        {
            Format = format;
            Type = type;
            Target = target;
            SubTarget = subtarget;
            Name = name;
            // Size is 0 when the file is missing at construction time.
            Exists = File.Exists(name);
            if (Exists)
            {
                FileInfo finfo = new FileInfo(name);
                Size = finfo.Length;
            }
            else
            {
                Size = 0;
            }
        }
    }
}
