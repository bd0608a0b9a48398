/* Simple wrapper class to allow loading of shared dynamic libraries (dll on Windows) dynamically at runtime
 * This will allow us to avoid complicated build instructions for various platforms, and doing it this way will
 * enable quick replacement of lib parts with platform-specific DLLs.
 */
using System;
using System.Runtime.InteropServices;
using System.Collections.Generic;

namespace LanviVel
{
  public static class DLLLoaderFactory
  {
    /// <summary>
    /// Picks the loader class from the host platform and opens the library that libs maps to it,
    /// returning null when libs has no entry for this platform. Mac OS X uses the same dlopen-based
    /// loader as Unix. A library that fails to open shows up as a DllNotFoundException from the
    /// loader constructor, not as null.
    /// </summary>
    public static DLLLoader CreateDLLLoader(Dictionary<Host.Platform, String> libs)
    {
      Host.Platform platform = Host.GetPlatform();

      Console.WriteLine("Platform is: " + platform.ToString());

      if (libs.ContainsKey(platform)) {

        switch (platform) {

        case Host.Platform.Windows_32bit:
        case Host.Platform.Windows_64bit:
          return new WindowsDLLLoader(libs[platform]);

        case Host.Platform.Unix_32bit:
        case Host.Platform.Unix_64bit:
        case Host.Platform.MacOSX_32bit:
        case Host.Platform.MacOSX_64bit:
          return new UnixDLLLoader(libs[platform]);
        }

      } else {
        Console.WriteLine("Eeep - couldn't find driver for Platform: " + platform.ToString());
      }
      
      return null;
    }
  }

  public abstract class DLLLoader
  {
    protected String _name;
    protected IntPtr _handle;

    public abstract IntPtr GetProcAddress(String name);
    protected abstract IntPtr OpenLibrary(String filename);
    protected abstract void FreeLibrary();

    /// <summary>
    /// The base constructor calls the derived OpenLibrary before the derived constructor body runs,
    /// so OpenLibrary must not rely on fields set there; _name is assigned only afterwards.
    /// </summary>
    public DLLLoader(String filename) {
      _handle = OpenLibrary(filename);
      if (_handle == IntPtr.Zero)
        throw new DllNotFoundException(filename);
    }
    
    /// <summary>
    /// The library is released only when the finalizer runs, and there is no explicit close, so the
    /// handle stays open for the object's whole lifetime.
    /// </summary>
    ~DLLLoader() {
      if (_handle != IntPtr.Zero)
        FreeLibrary();
    }
    
    public String Name {
      get {
        return _name;
      }
    }
  }

  #region WindowsDLLLoader

  public class WindowsDLLLoader : DLLLoader
  {
    [DllImport("kernel32")]
    static extern IntPtr LoadLibrary(string fileName);

    [DllImport("kernel32")]
    static extern int GetLastError();

    [DllImport ("kernel32.dll")]
    static extern int FreeLibrary(IntPtr handle);

    [DllImport ("kernel32.dll")]
    static extern IntPtr GetProcAddress(IntPtr handle, string procedureName);
    
    public WindowsDLLLoader(String filename) : base (filename) {
      _name = "Windows";
    }

    protected override IntPtr OpenLibrary(String filename)
    {
      return LoadLibrary(filename);
    }
    
    protected override void FreeLibrary()
    {
      FreeLibrary(_handle);
    }
    
    public override IntPtr GetProcAddress(String name)
    {
      // Returns IntPtr.Zero when the symbol is not found; unlike the Unix loader, this does not
      // throw.
      return GetProcAddress(_handle, name);
    }
  }

  #endregion
  
  #region UnixDLLLoader

  public class UnixDLLLoader : DLLLoader
  {
    /// <summary>
    /// dlopen flag that asks for all undefined symbols to be resolved when the library is opened
    /// rather than on first use.
    /// </summary>
    const int RTLD_NOW = 2;

    [DllImport("libdl.so", EntryPoint="dlopen")]
    static extern IntPtr dlopen(String fileName, int flags);
    
    [DllImport("libdl.so", EntryPoint="dlclose")]
    static extern int dlclose(IntPtr handle);
    
    [DllImport("libdl.so", EntryPoint="dlsym")]
    static extern IntPtr dlsym(IntPtr handle, String symbol);
    
    [DllImport("libdl.so", EntryPoint="dlerror")]
    static extern IntPtr dlerror();

    public UnixDLLLoader(String filename) : base (filename) {
      _name = "Unix";
    }

    protected override IntPtr OpenLibrary(String filename)
    {
      Console.WriteLine("UnixDLLLoader: Loading " + filename);

      return dlopen(filename, RTLD_NOW );
    }
    
    protected override void FreeLibrary()
    {
      dlclose(_handle);
    }
    
    public override IntPtr GetProcAddress(String name)
    {
      // dlerror is called once beforehand to clear any stale error, because a zero address from
      // dlsym alone does not mean failure. Only a non-null dlerror after the lookup is treated as
      // an error and thrown.
      dlerror();
      IntPtr addr = dlsym(_handle, name);
      IntPtr error = dlerror();

      if (error != IntPtr.Zero) {
        throw
          new Exception("dlsym: " + Marshal.PtrToStringAnsi(error));
      }
      
      return addr;
    }
  }
  
  #endregion

}
