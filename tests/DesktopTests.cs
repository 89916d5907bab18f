/*
 * Tests the parts of REngineNet that reach outside R: registry lookups, starting programs, handing
 * the session to an R console and the window calls. Registry reads go to an in-memory fake passed
 * to the constructor, while the other calls run for real. The fake keeps every key's values in one
 * case-insensitive dictionary keyed by full path. A test can therefore add or remove keys after
 * the engine is built, and the engine sees the change on its next read.
 */
using System.Diagnostics;

namespace WELROFEN.REngineNet.Tests;

public class DesktopTests
{
    // A registry of the test's own: each key's values by its full path.
    private sealed class Key(Dictionary<string, Dictionary<string, object>> keys, string path) : IRegistryKey
    {
        /// <summary>
        /// Listing subkeys throws, so any engine path exercised here that lists subkeys would fail
        /// these tests.
        /// </summary>
        public string[] GetSubKeyNames() => throw new NotSupportedException();
        /// <summary>
        /// A missing value name gives null through GetValueOrDefault, which is how the engine is
        /// expected to see an absent value.
        /// </summary>
        public object GetValue(string name) => keys[path].GetValueOrDefault(name)!;
        public string[] GetValueNames() => keys[path].Keys.ToArray();
        /// <summary>
        /// A subkey opens only if its full path is in the dictionary; otherwise null stands for a
        /// missing key.
        /// </summary>
        public IRegistryKey OpenSubKey(string name)
            => keys.ContainsKey(path + "\\" + name) ? new Key(keys, path + "\\" + name) : null!;
    }

    private sealed class Registry(Dictionary<string, Dictionary<string, object>> keys) : IRegistry
    {
        /// <summary>
        /// Each access builds a fresh Key on the root path, so nothing read earlier is cached.
        /// </summary>
        public IRegistryKey LocalMachine => new Key(keys, "HKLM");
        public IRegistryKey CurrentUser => new Key(keys, "HKCU");
    }

    [Fact]
    public void RegistryValuesAndTheRegistration()
    {
        // Both roots exist with no values so that root lookups resolve. The registration's default
        // value keeps the quotes around the path, which the engine has to strip.
        var keys = new Dictionary<string, Dictionary<string, object>>(StringComparer.OrdinalIgnoreCase)
        {
            ["HKLM"] = [], ["HKCU"] = [],
            [@"HKLM\Software\R-core\R"] = new() { ["InstallPath"] = "/usr/lib/R" },
            [@"HKCU\Software\Classes\CLSID\{" + REngineNet.ClassId + @"}\InprocServer32"] =
                new() { [""] = "\"/opt/welrofen/WELROFEN.REngineNet.comhost.dll\"" },
        };
        var r = new REngineNet(new Registry(keys));
        // HKEY_LOCAL_MACHINE and HKLM reach the same root, and a missing value or key gives null
        // instead of throwing.
        Assert.Equal("/usr/lib/R", r.GetRegistryKeyValue(@"HKEY_LOCAL_MACHINE\Software\R-core\R", "InstallPath"));
        Assert.Null(r.GetRegistryKeyValue(@"HKLM\Software\R-core\R", "Missing"));
        Assert.Null(r.GetRegistryKeyValue(@"HKCU\Software\Missing", "InstallPath"));
        // RegisteredDll is the unquoted default value of the class's InprocServer32 key, and
        // RegisterFolder is that path's directory.
        Assert.Equal("/opt/welrofen/WELROFEN.REngineNet.comhost.dll", r.RegisteredDll);
        Assert.Equal("/opt/welrofen", r.RegisterFolder);
        // HKCR is not one of the two roots IRegistry offers, so it is rejected with
        // ArgumentException.
        Assert.Throws<ArgumentException>(() => r.GetRegistryKeyValue(@"HKCR\Software", "x"));

        // Removing the key after construction shows that RegisteredDll is read on each access and
        // falls back to an empty string.
        keys.Remove(@"HKCU\Software\Classes\CLSID\{" + REngineNet.ClassId + @"}\InprocServer32");
        Assert.Equal("", r.RegisteredDll);
    }

    [Fact]
    public void ProcessStartRunsAProgram()
    {
        var folder = SessionTests.NewFolder();
        var script = Path.Combine(folder, "trace.sh");
        // The file the script touches is the only sign that ProcessStart really ran it, and the
        // script must be executable first.
        File.WriteAllText(script, $"#!/bin/sh\ntouch '{folder}/trace'\n");
        File.SetUnixFileMode(script, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        new REngineNet().ProcessStart(script);
        // The file may appear after ProcessStart returns, so the test polls for up to ten seconds.
        Assert.True(SpinWait.SpinUntil(() => File.Exists(Path.Combine(folder, "trace")), 10000));
    }

    [Fact]
    public void RConsoleOutSavesTheSessionAndStartsR()
    {
        var r = new REngineNet();
        r.WD = SessionTests.NewFolder();
        r.Evaluate("saved <- 42");
        // RConsoleOut returns the id of the started process, and the .RData file shows the session
        // was saved into WD first.
        var id = r.RConsoleOut(false);
        Assert.True(File.Exists(Path.Combine(r.WD, ".RData")));
        try
        {
            using var console = Process.GetProcessById(id);
            Assert.Contains("R", console.ProcessName);
            console.Kill();
        }
        catch (ArgumentException)
        {
            // R has already ended at the end of its input.
        }
    }

    [Fact]
    public void AboutAndTheDataSetsWindowRunOnUser32()
    {
        var r = new REngineNet();
        // These calls are only checked to complete without throwing.
        r.About();
        r.CloseDataSetsWindow();
    }
}
