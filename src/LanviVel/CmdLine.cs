/*
 * Detects the host operating system and its bitness, waits on a serial connection for boot-loader
 * and Linux prompts, and packs or unpacks big-endian integers in byte arrays. GetPlatformDescr and
 * the Is* helpers call Host.GetPlatform afresh each time instead of caching the result. The
 * CmdLine waits share one pattern: each received byte is appended to a growing string as a
 * character, and the wait stops as soon as the marker text appears anywhere in that string.
 */
using System;

namespace LanviVel
{
  public static class Host
  {
    public enum Platform
    {
      Windows_32bit,
      Windows_64bit,
      Unix_32bit,
      Unix_64bit,
      MacOSX_32bit,
      MacOSX_64bit
    }

    public static Platform GetPlatform()
    {
      // The platform is compared as a raw int so that the value 128 can be matched next to the
      // named PlatformID members, and it is treated exactly like Unix.
      int platformId = (int) Environment.OSVersion.Platform;
      
      switch (platformId) {

      case (int) PlatformID.Unix:
          return Environment.Is64BitProcess ?
          Platform.Unix_64bit : Platform.Unix_32bit;

      case 128:
          return Environment.Is64BitProcess ?
            Platform.Unix_64bit : Platform.Unix_32bit;

      case (int) PlatformID.MacOSX:
          return Environment.Is64BitProcess ?
            Platform.MacOSX_64bit : Platform.MacOSX_32bit;

      // Any PlatformID not matched above falls here and is reported as Windows. Unlike the other
      // branches this uses Is64BitOperatingSystem, so a 32-bit process on 64-bit Windows yields
      // Windows_64bit.
      default:
          return Environment.Is64BitOperatingSystem ?
            Platform.Windows_64bit : Platform.Windows_32bit;
      }
    }

    public static String GetPlatformDescr()
    {
      switch (GetPlatform()) {
      case Platform.Windows_32bit: return "Windows (32-bit)";
      case Platform.Windows_64bit: return "Windows (64-bit)";
      case Platform.Unix_32bit: return "Unix (32-bit)";
      case Platform.Unix_64bit: return "Unix (64-bit)";
      case Platform.MacOSX_32bit: return "MacOSX (32-bit)";
      case Platform.MacOSX_64bit: return "MacOSX (64-bit)";
      default: return "Unknown Platform";
      }
    }

    public static bool IsUnix()
    {
      Platform p = GetPlatform();
      return ((p == Platform.Unix_64bit) || (p == Platform.Unix_32bit)); 
    }

    public static bool IsWindows()
    {
      Platform p = GetPlatform();
      return ((p == Platform.Windows_64bit) || (p == Platform.Windows_32bit)); 
    }

    public static bool IsMacOSX()
    {
      Platform p = GetPlatform();
      return ((p == Platform.MacOSX_64bit) || (p == Platform.MacOSX_32bit)); 
    }
  }

  public static class CmdLine
  {
    public static bool WaitForUBootPrompt(SCPI.Connection conn, int tmout_ms)
    {
      Byte c;
      String rx = "";

      // tmout_ms is passed to each ReceiveByte call, so this method sets no limit on the total
      // wait while bytes keep arriving. The loop ends on the prompt or when ReceiveByte returns
      // false, and in the second case everything received is logged.
      while (conn.ReceiveByte(out c, tmout_ms, true)) {
        
        rx += Convert.ToChar(c);

        if (rx.Contains ("Insight-Adapter>"))
          return true;
      }

      Console.WriteLine ("Didn't get U-boot prompt, rx is: \"" + rx + "\"");
      return false;
    }

    public static bool WaitForAutoBootPrompt(SCPI.Connection conn, int tmout_ms)
    {
      Byte c;
      String rx = "";

      while (conn.ReceiveByte(out c, tmout_ms, true)) {
        
        rx += Convert.ToChar(c);

        if (rx.Contains ("Hit any key to stop autoboot:"))
          return true;
      }

      Console.WriteLine ("Didn't get Autoboot prompt, rx is: \"" + rx + "\"");
      return false;
    }

		public static bool WaitForInitialLinuxPrompt (SCPI.Connection conn, int tmout_ms)
		{
			Byte c;
			String rx = "";

			while (conn.ReceiveByte (out c, tmout_ms, true)) {        
				rx += Convert.ToChar(c);

        /* We look fo ~ # here as that is a reliable way to determine if Linux has booted, this says
         * that the prompt is "~ # " */
        if (rx.Contains ("~ #"))
          return true;
      }

      Console.WriteLine ("Didn't get initial linux prompt, rx is: \"" + rx + "\"");
      return false;
    }
  }
  
  public static class UIntUtils
	{
		/* Massage bytes: convert series of 4 bytes, starting at src[idx] into an uint, assumed
		 * to be big endian format */
		public static UInt32 ReadUInt32Bytes (Byte[] src, int idx)
		{
			// Example: bytes 0x12, 0x34, 0x56, 0x78 at src[idx..idx+3] give 0x12345678. idx+3 must
			// lie inside src or the indexing throws.
			return ((UInt32) (((src[idx] << 24) & 0xff000000) |
															((src[idx+1] << 16) & 0x00ff0000) |
															((src[idx+2] << 8) & 0x0000ff00) |
															((src[idx+3]) & 0x000000ff)));
		}

		public static UInt16 ReadUInt16Bytes (Byte[] src, int idx)
		{
			return ((UInt16) (((src[idx] << 8) & 0xff00)
				| (src[idx+1] & 0x00ff)));
		}

		/* Write an uint, v, as a series of 4 bytes, starting at dst[idx], assumed big endian
		 * format */
		public static void WriteUInt32Bytes (Byte[] dst, int idx, UInt32 v)
		{
			// Inverse of ReadUInt32Bytes: 0x12345678 is stored as 0x12, 0x34, 0x56, 0x78, with the
			// most significant byte first.
			dst[idx]   = (Byte)((v >> 24) & 0xff);
			dst[idx+1] = (Byte)((v >> 16) & 0xff);
			dst[idx+2] = (Byte)((v >> 8) & 0xff);
			dst[idx+3] = (Byte)(v & 0xff);
		}
		
		public static void WriteUInt16Bytes (Byte[] dst, int idx, UInt16 v)
		{
			dst[idx]   = (Byte)((v >> 8) & 0xff);
			dst[idx+1] = (Byte)(v & 0xff);
		}
	}
}
