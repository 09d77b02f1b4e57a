using Microsoft.Win32;
using System;

namespace msiremove
{
    class Program
    {

        public static void removeMSIkey(string key_path)
        {
            // Opened writable so matching subkeys can be deleted; fails without admin rights.
            RegistryKey key = Registry.LocalMachine.OpenSubKey(key_path, true);
            String[] keynames = key.GetSubKeyNames();
            foreach (String keyname in keynames)
            {
                try
                {
                    RegistryKey subkey = key.OpenSubKey(keyname, true);
                    try
                    {
                        // A missing DisplayName makes GetValue return null, so ToString throws and
                        // the entry is skipped by the catch.
                        String DisplayName = subkey.GetValue("DisplayName").ToString();
                        // Exact, case-sensitive match; differently cased names are left alone.
                        if (string.Compare(DisplayName, "Brarodex") == 0)
                        {
                            key.DeleteSubKeyTree(keyname);
                        }
                    }
                    catch (Exception ignoreDisplayName) { }
                }
                catch (Exception ignoreSubKey) { }
            }
        }

        static void Main(string[] args)
        {
            removeMSIkey("SOFTWARE\\MICROSOFT\\Windows\\CurrentVersion\\Uninstall");
        }
    }
}
