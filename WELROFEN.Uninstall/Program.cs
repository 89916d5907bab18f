/*
 * Removes the add-in in a single pass through Main. It finds the install folder and builds the
 * list of listed files that exist there, then asks the user to confirm. It stops if any of those
 * files is open, runs the register tool to undo the COM registration, deletes the files, clears
 * the per-user record of the folder and removes the folder. FindFolder and RememberedFolder work
 * out the location, FilesToRemove and ReadNames build the delete list from embedded name lists,
 * and RegisteredFile reads the COM registration before and after unregistering. The running
 * uninstaller is never in the delete list. When it sits in the folder, a detached cmd deletes it
 * and the folder after this process exits.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;

namespace WELROFEN.Uninstall
{
    internal static class Program
    {
        private const string Product = "WELROFEN.REngineNet";
        private const string MainDll = "WELROFEN.REngineNet.dll";
        private const string ProgId = "WELROFEN.REngineNet.REngineNet";
        private const string RegisterTool = "WELROFEN.ComRegister.exe";
        /// <summary>
        /// Per-user key whose InstallDir value records the folder. Forget deletes it, and its
        /// parent too once the parent is left empty.
        /// </summary>
        private const string RememberKey = @"Software\GalnobexConsulting\WELROFEN.REngineNet";
        private const string Title = "WELROFEN.REngineNet Uninstall";

        [STAThread]
        private static int Main(string[] args)
        {
            // /silent suppresses every message box, including the confirmation, so a silent run
            // deletes without asking. /dir takes the next argument as the folder and is ignored
            // when it is the last argument.
            bool silent = false;
            string given = null;
            for (int i = 0; i < args.Length; i++)
            {
                if (string.Equals(args[i], "/silent", StringComparison.OrdinalIgnoreCase))
                    silent = true;
                else if (string.Equals(args[i], "/dir", StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length)
                    given = args[++i];
            }

            try
            {
                Application.EnableVisualStyles();
                string self = Assembly.GetExecutingAssembly().Location;
                string folder = FindFolder(given, self);
                if (folder == null)
                {
                    // With null, Forget drops the record only when the recorded folder no longer
                    // holds MainDll, so a stale entry is cleared even though nothing is removed.
                    Forget(null);
                    Show(silent, Product + " was not found on this PC.\n\n"
                        + "If it is installed in a folder of your own, run:\n"
                        + Path.GetFileName(self) + " /dir \"that folder\"", MessageBoxIcon.Information);
                    // Exit codes: 0 when removed, 1 when nothing was found or the user declined, 2
                    // when a file is locked or an exception occurred.
                    return 1;
                }

                // Worked out before the list is built because, when another comhost DLL shares the
                // folder, only names with the product prefix and the uninstaller's own name are
                // removed.
                bool shared = HasOtherComObject(folder);
                List<string> files = FilesToRemove(folder, self, shared);
                // The running uninstaller is never in files, so it is counted separately: 4 listed
                // files plus the uninstaller in the folder are reported as 5.
                bool selfIsThere = SameFolder(Path.GetDirectoryName(self), folder);
                if (files.Count == 0 && !selfIsThere)
                {
                    Show(silent, "There is no " + Product + " file in\n" + folder, MessageBoxIcon.Information);
                    return 1;
                }

                if (!silent)
                {
                    // No is the default button, so pressing Enter cancels.
                    if (MessageBox.Show("Remove " + Product + " from this PC?\n\n"
                            + (files.Count + (selfIsThere ? 1 : 0)) + " files will be deleted in\n" + folder
                            + (shared ? "\n\nAnother COM object is installed in the same folder: "
                                        + "the DLLs it shares with " + Product + " are kept." : ""),
                            Title, MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2)
                        != DialogResult.Yes)
                        return 1;
                }

                // Checked before unregistering, so a locked file leaves both the registry and the
                // files untouched, as the message states.
                string locked = FirstLockedFile(files);
                if (locked != null)
                {
                    Show(silent, Product + " cannot be removed now: the file "
                        + Path.GetFileName(locked) + " is in use.\n\n"
                        + "Close the APL application (or any program using " + Product + ") and run this again.\n\n"
                        + "Nothing was removed.", MessageBoxIcon.Error);
                    return 2;
                }

                // Runs before deletion because it needs the register tool and MainDll still
                // present in the folder.
                string registration = Unregister(folder);
                foreach (string file in files)
                {
                    // Clears read-only so that File.Delete does not throw on such a file.
                    File.SetAttributes(file, FileAttributes.Normal);
                    File.Delete(file);
                }
                Forget(folder);

                // Counts what remains besides the uninstaller, which is deleted later, to decide
                // whether the folder can go.
                int kept = 0;
                foreach (string entry in Directory.GetFileSystemEntries(folder))
                {
                    if (!SamePath(entry, self))
                        kept++;
                }

                Show(silent, Product + " is removed: " + (files.Count + (selfIsThere ? 1 : 0)) + " files deleted.\n"
                    + (kept == 0 ? "The folder is removed too:\n" : "The folder is kept, it still holds " + kept + " other file(s) or folder(s):\n")
                    + folder + "\n\n" + registration, MessageBoxIcon.Information);

                // rd without /s removes only an empty folder, so a folder with kept entries
                // survives the detached cmd as well.
                if (selfIsThere)
                    RemoveSelfLater(self, folder);
                else if (kept == 0)
                    Directory.Delete(folder);

                return 0;
            }
            catch (Exception ex)
            {
                // Any exception ends here with code 2, including a delete that fails after earlier
                // files are already gone.
                Show(silent, Product + " could not be removed completely.\n\n" + ex.Message, MessageBoxIcon.Error);
                return 2;
            }
        }

        private static void Show(bool silent, string text, MessageBoxIcon icon)
        {
            if (!silent)
                MessageBox.Show(text, Title, MessageBoxButtons.OK, icon);
        }

        // /dir wins. Else the folder next to the uninstaller, then the folder recorded in HKCU,
        // then the per-user folder under LOCALAPPDATA.
        private static string FindFolder(string given, string self)
        {
            // A /dir folder is accepted whenever it exists, even without MainDll. Main then
            // reports that no file is there unless listed files are present.
            if (given != null)
            {
                // Also takes a path wrapped in double quotes.
                given = Path.GetFullPath(given.Trim().Trim('"'));
                return Directory.Exists(given) ? given : null;
            }

            string here = Path.GetDirectoryName(self);
            if (File.Exists(Path.Combine(here, MainDll)))
                return here;

            string remembered = RememberedFolder();
            if (remembered != null && File.Exists(Path.Combine(remembered, MainDll)))
                return remembered;

            string portable = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "GalnobexConsulting", Product);
            return File.Exists(Path.Combine(portable, MainDll)) ? portable : null;
        }

        private static string RememberedFolder()
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RememberKey))
                {
                    string value = key == null ? null : key.GetValue("InstallDir") as string;
                    // Empty or relative values count as no record. A rooted value is normalised
                    // with GetFullPath so later comparisons match.
                    return string.IsNullOrEmpty(value) || !Path.IsPathRooted(value) ? null : Path.GetFullPath(value);
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static void Forget(string removedFolder)
        {
            try
            {
                string remembered = RememberedFolder();
                if (remembered == null)
                    return;
                // With a folder, the record is deleted only when it names that folder. With null,
                // it is deleted only when the recorded folder no longer holds MainDll.
                if (removedFolder != null ? !SameFolder(remembered, removedFolder) : File.Exists(Path.Combine(remembered, MainDll)))
                    return;
                Registry.CurrentUser.DeleteSubKey(RememberKey, false);
                // The parent key is found by cutting RememberKey at its last backslash. It is
                // deleted only when it has no subkeys or values left, so other settings under it
                // survive.
                string publisher = RememberKey.Substring(0, RememberKey.LastIndexOf('\\'));
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(publisher))
                {
                    if (key == null || key.SubKeyCount > 0 || key.ValueCount > 0)
                        return;
                }
                Registry.CurrentUser.DeleteSubKey(publisher, false);
            }
            catch (Exception)
            {
            }
        }

        private static bool HasOtherComObject(string folder)
        {
            foreach (string path in Directory.GetFiles(folder, "*.comhost.dll"))
            {
                // The product's own comhost carries the product prefix, so any other comhost means
                // another COM object shares the folder.
                if (!Path.GetFileName(path).StartsWith("WELROFEN.REngineNet.", StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        private static List<string> FilesToRemove(string folder, string self, bool shared)
        {
            HashSet<string> names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // The three embedded lists are merged into one case-insensitive set, so a name in
            // several lists is handled once, and a missing resource adds nothing.
            ReadNames("files.txt", names);
            ReadNames("formerfiles.txt", names);
            ReadNames("formerfiles2.txt", names);
            // Adds a copy of the uninstaller that sits in the folder under the same name. The
            // SamePath check below drops the running file itself.
            names.Add(Path.GetFileName(self));

            List<string> files = new List<string>();
            foreach (string name in names)
            {
                // In shared mode, only names with the product prefix, plus the uninstaller's name,
                // are kept. The shared DLLs stay.
                if (shared && !name.StartsWith("WELROFEN.REngineNet.", StringComparison.OrdinalIgnoreCase)
                    && !string.Equals(name, Path.GetFileName(self), StringComparison.OrdinalIgnoreCase))
                    continue;
                string path = Path.Combine(folder, name);
                if (File.Exists(path) && !SamePath(path, self))
                    files.Add(path);
            }
            // Sorted so that deletion and the lock check run in a fixed order.
            files.Sort(StringComparer.OrdinalIgnoreCase);
            return files;
        }

        private static void ReadNames(string resource, HashSet<string> names)
        {
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resource))
            {
                if (stream == null)
                    return;
                using (StreamReader reader = new StreamReader(stream))
                {
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        line = line.Trim();
                        // Skips blank lines, lines starting with #, and names with invalid
                        // file-name characters, which include directory separators, so each entry
                        // names a file directly in the folder.
                        if (line.Length > 0 && !line.StartsWith("#") && line.IndexOfAny(Path.GetInvalidFileNameChars()) < 0)
                            names.Add(line);
                    }
                }
            }
        }

        // A file is locked while the running application still uses the product.
        private static string FirstLockedFile(List<string> files)
        {
            foreach (string file in files)
            {
                try
                {
                    // Clears read-only first, because opening a read-only file for writing fails
                    // and would be reported as locked.
                    File.SetAttributes(file, FileAttributes.Normal);
                    // An exclusive read-write open fails while another process holds the file. Any
                    // exception, access denied included, counts as locked.
                    using (FileStream stream = new FileStream(file, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                    {
                    }
                }
                catch (Exception)
                {
                    return file;
                }
            }
            return null;
        }

        private static string Unregister(string folder)
        {
            string registered = RegisteredFile();
            if (registered == null)
                return "The COM object was not registered: nothing to remove in the registry.";
            // A registration pointing into another folder belongs to another copy and is left
            // alone.
            if (!SameFolder(Path.GetDirectoryName(registered), folder))
                return "The registration of the COM object is kept: it points to another copy,\n" + registered;

            string tool = Path.Combine(folder, RegisterTool);
            if (!File.Exists(tool) || !File.Exists(Path.Combine(folder, MainDll)))
                return "The registration of the COM object could NOT be removed (WELROFEN.ComRegister.exe or "
                    + MainDll + " is missing in the folder).";

            // The DLL path is quoted for paths with spaces. Success is judged afterwards by
            // reading the registry again, not by the exit code, and the wait stops after 30
            // seconds.
            ProcessStartInfo start = new ProcessStartInfo(tool, "\"" + Path.Combine(folder, MainDll) + "\" /u /silent");
            start.UseShellExecute = false;
            start.CreateNoWindow = true;
            using (Process process = Process.Start(start))
            {
                process.WaitForExit(30000);
            }

            return RegisteredFile() == null
                ? "The registration of the COM object is removed."
                : "The registration of the COM object could NOT be removed.";
        }

        private static string RegisteredFile()
        {
            // Both the 32-bit and 64-bit views of HKCU are tried. The first view whose ProgId maps
            // to a CLSID with an InprocServer32 path wins, and a view that throws is skipped.
            foreach (RegistryView view in new RegistryView[] { RegistryView.Registry32, RegistryView.Registry64 })
            {
                try
                {
                    using (RegistryKey hive = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, view))
                    {
                        string clsid = DefaultValue(hive, @"Software\Classes\" + ProgId + @"\CLSID");
                        if (string.IsNullOrEmpty(clsid))
                            continue;
                        // The path is trimmed of quotes so it can be compared as a folder.
                        string path = DefaultValue(hive, @"Software\Classes\CLSID\" + clsid + @"\InprocServer32");
                        if (!string.IsNullOrEmpty(path))
                            return path.Trim('"');
                    }
                }
                catch (Exception)
                {
                }
            }
            return null;
        }

        private static string DefaultValue(RegistryKey root, string path)
        {
            using (RegistryKey key = root.OpenSubKey(path))
            {
                return key == null ? null : key.GetValue(null) as string;
            }
        }

        // A running exe and its own folder cannot be deleted: a detached cmd does it once this process is gone.
        private static void RemoveSelfLater(string self, string folder)
        {
            // ping with -n 3 waits about two seconds so this process can exit before del runs. The
            // temp working directory keeps cmd from holding the folder open, so rd can remove it.
            Process.Start(new ProcessStartInfo("cmd.exe",
                "/c ping 127.0.0.1 -n 3 >nul & del /f /q \"" + self + "\" & rd \"" + folder + "\"")
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                WorkingDirectory = Path.GetTempPath()
            });
        }

        private static bool SamePath(string a, string b)
        {
            // Compares case-insensitively after GetFullPath, so relative and absolute forms of one
            // file match.
            return string.Equals(Path.GetFullPath(a), Path.GetFullPath(b), StringComparison.OrdinalIgnoreCase);
        }

        private static bool SameFolder(string a, string b)
        {
            // Trailing backslashes are trimmed so a folder compares equal with or without one.
            // Null or empty input never matches.
            if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b))
                return false;
            return string.Equals(Path.GetFullPath(a).TrimEnd('\\'), Path.GetFullPath(b).TrimEnd('\\'),
                StringComparison.OrdinalIgnoreCase);
        }
    }
}
