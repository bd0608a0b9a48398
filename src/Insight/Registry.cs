/*
 * Stores, reads and deletes named string values under one fixed subkey of the current user's
 * Windows registry hive.
 */
using System;

/* This class contains convenience/wrapper functions to specific Operating System/Runtime Environment
 * functionality */

namespace Insight
{
    public static class Registry
    {
        private const string base_reg_key = "Software\\Caldatro Power Electronics Ltd\\Power Insight Configurator";

        public static void WriteKey(string name, string value)
        {
            // WriteKey creates the subkey on first use, so a value can be written before any read.
            Microsoft.Win32.RegistryKey k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(base_reg_key, true);
            if (k == null)
                k = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(base_reg_key);

            k.SetValue(name, value);
            k.Close();
        }

        public static void ReadKey(string name, out string value)
        {
            Microsoft.Win32.RegistryKey k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(base_reg_key, true);
            if (k == null)
            {
                value = null;
                return;
            }

            // Gives null when no value has that name. A value stored as a non-string type makes
            // this cast throw InvalidCastException.
            value = (string)k.GetValue(name);
            k.Close();
        }

        public static void DeleteKey(string name)
        {
            Microsoft.Win32.RegistryKey k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(base_reg_key, true);
            if (k != null)
            {
                // A missing subkey makes DeleteKey do nothing, while a missing value is only
                // logged.
                if (k.GetValue(name) != null)
                    k.DeleteValue(name);
                else
                    Console.WriteLine("DeleteKey: " + name + " doesn't exist!");
                k.Close();
            }
        }
    }
}
