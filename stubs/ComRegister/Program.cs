/*
 * Stand-in for the register tool that the uninstaller runs as
 * WELROFEN.ComRegister.exe "<folder>\WELROFEN.REngineNet.dll" /u /silent (run here by mono). It
 * removes from HKCU\Software\Classes each CLSID whose InprocServer32 file lies in that DLL's folder,
 * and each ProgId that points to such a CLSID. Registering is not part of it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;

namespace WELROFEN.ComRegister
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length < 2 || !string.Equals(args[1], "/u", StringComparison.OrdinalIgnoreCase))
            {
                Console.Error.WriteLine("Usage: WELROFEN.ComRegister.exe \"<dll>\" /u [/silent]");
                return 1;
            }
            string folder = Path.GetDirectoryName(Path.GetFullPath(args[0].Trim('"')));
            using (RegistryKey classes = Registry.CurrentUser.OpenSubKey(@"Software\Classes", true))
            {
                if (classes == null)
                    return 0;
                HashSet<string> removed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                using (RegistryKey clsids = classes.OpenSubKey("CLSID", true))
                {
                    foreach (string clsid in clsids == null ? new string[0] : clsids.GetSubKeyNames())
                    {
                        string file = DefaultValue(clsids, clsid + @"\InprocServer32");
                        if (file != null && string.Equals(Path.GetDirectoryName(Path.GetFullPath(file.Trim('"'))), folder,
                                StringComparison.OrdinalIgnoreCase))
                        {
                            clsids.DeleteSubKeyTree(clsid);
                            removed.Add(clsid);
                        }
                    }
                }
                foreach (string progId in classes.GetSubKeyNames())
                {
                    string clsid = DefaultValue(classes, progId + @"\CLSID");
                    if (clsid != null && removed.Contains(clsid))
                        classes.DeleteSubKeyTree(progId);
                }
            }
            return 0;
        }

        private static string DefaultValue(RegistryKey root, string path)
        {
            using (RegistryKey key = root.OpenSubKey(path))
            {
                return key == null ? null : key.GetValue(null) as string;
            }
        }
    }
}
