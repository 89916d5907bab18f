/*
 * Runs the uninstaller as a separate mono process against an install folder of empty files, then
 * checks the exit code and what is left. Setting HOME to a fresh folder means mono's registry,
 * which mono keeps as files under HOME, holds only the keys a test writes. Registry checks
 * therefore look for key folders on disk.
 */
using System.Diagnostics;

namespace WELROFEN.REngineNet.Tests;

// Runs WELROFEN.Uninstall.exe with mono, under the display of the README's test command, with a
// home (and so a mono registry) of the test's own.
public class UninstallTests
{
    /// <summary>
    /// This is the repository root, four levels above the test output folder.
    /// </summary>
    private static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../.."));
    /// <summary>
    /// The build configuration is the name of the output folder's parent, so the uninstaller comes
    /// from the matching build.
    /// </summary>
    private static readonly string Configuration = new DirectoryInfo(AppContext.BaseDirectory).Parent!.Name;
    private static readonly string Uninstaller = Path.Combine(Root, "WELROFEN.Uninstall/bin", Configuration, "net48/WELROFEN.Uninstall.exe");
    /// <summary>
    /// The uninstaller is expected to remove keys under this class id and leave keys under any
    /// other id.
    /// </summary>
    private const string Clsid = "{8817b300-8735-4036-8d74-ce1226e24b49}";
    private readonly string home = SessionTests.NewFolder();

    private static string Install(params string[] names)
    {
        var folder = SessionTests.NewFolder();
        foreach (var name in names)
            File.WriteAllText(Path.Combine(folder, name), "");
        return folder;
    }

    /// <summary>
    /// Puts the stubs folder first on PATH so that programs started by the uninstaller are looked
    /// up there first, then waits and returns the exit code.
    /// </summary>
    private int Run(string exe, params string[] args)
    {
        var start = new ProcessStartInfo("mono") { ArgumentList = { exe }, Environment = { ["HOME"] = home } };
        start.Environment["PATH"] = Path.Combine(Root, "stubs") + ":" + start.Environment["PATH"];
        args.ToList().ForEach(start.ArgumentList.Add);
        using var process = Process.Start(start)!;
        process.WaitForExit();
        return process.ExitCode;
    }

    // A key of mono's registry, as mono keeps it in the home folder.
    private string Key(string path, string value)
    {
        // Mono keeps key names lower-cased, and each key is a folder whose values.xml holds its
        // default string value.
        var key = Path.Combine(home, ".mono/registry/CurrentUser/software/classes", path.ToLowerInvariant());
        Directory.CreateDirectory(key);
        File.WriteAllText(Path.Combine(key, "values.xml"), $"<values><value name=\"\" type=\"string\">{value}</value></values>");
        return key;
    }

    [Fact]
    public void ListedFilesAndTheRegistrationGoForeignFilesStay()
    {
        // notes.txt is not a listed file, so it must survive.
        var folder = Install("WELROFEN.REngineNet.dll", "WELROFEN.REngineNet.deps.json", "RDotNet.dll", "notes.txt");
        // The copied registration tool is removed as well, since only notes.txt is expected to
        // remain.
        File.Copy(Path.Combine(Root, "stubs/ComRegister/bin", Configuration, "net48/WELROFEN.ComRegister.exe"),
            Path.Combine(folder, "WELROFEN.ComRegister.exe"));
        var clsid = Key("CLSID/" + Clsid + "/InprocServer32", Path.Combine(folder, "WELROFEN.REngineNet.comhost.dll"));
        var progId = Key("WELROFEN.REngineNet.REngineNet/CLSID", Clsid);
        // A key under a different class id must be left in place.
        var other = Key("CLSID/{00000000-0000-0000-0000-000000000001}/InprocServer32", "/elsewhere/other.dll");

        // Exit code 0 means something was removed.
        Assert.Equal(0, Run(Uninstaller, "/silent", "/dir", folder));
        Assert.Equal(new[] { "notes.txt" }, Directory.GetFileSystemEntries(folder).Select(Path.GetFileName));
        Assert.False(Directory.Exists(clsid));
        Assert.False(Directory.Exists(progId));
        Assert.True(Directory.Exists(other));
    }

    [Fact]
    public void AFolderOfListedFilesIsRemoved()
    {
        var folder = Install("WELROFEN.REngineNet.dll", "RDotNet.dll");
        Assert.Equal(0, Run(Uninstaller, "/silent", "/dir", folder));
        // When the folder held only listed files, the folder itself goes too.
        Assert.False(Directory.Exists(folder));
    }

    [Fact]
    public void NothingToRemoveGivesOne()
    {
        // Exit code 1 is returned both when no listed file is found and when the folder does not
        // exist.
        Assert.Equal(1, Run(Uninstaller, "/silent", "/dir", Install("notes.txt")));
        Assert.Equal(1, Run(Uninstaller, "/silent", "/dir", Path.Combine(home, "missing")));
    }

    [Fact]
    public void AnotherComObjectKeepsTheSharedFiles()
    {
        // Another .comhost.dll in the folder keeps RDotNet.dll in place, while the engine's own
        // files are removed.
        var folder = Install("WELROFEN.REngineNet.dll", "WELROFEN.REngineNet.comhost.dll", "RDotNet.dll", "Other.comhost.dll");
        Assert.Equal(0, Run(Uninstaller, "/silent", "/dir", folder));
        Assert.Equal(new[] { "Other.comhost.dll", "RDotNet.dll" }, Directory.GetFiles(folder).Select(Path.GetFileName).Order());
    }

    [Fact]
    public void AnUninstallerInTheFolderRemovesItAfterItExits()
    {
        var folder = Install("WELROFEN.REngineNet.dll");
        File.Copy(Uninstaller, Path.Combine(folder, "WELROFEN.Uninstall.exe"));
        // With no /dir, the uninstaller works on its own folder. The folder is removed after the
        // process exits, so the test polls for up to twenty seconds.
        Assert.Equal(0, Run(Path.Combine(folder, "WELROFEN.Uninstall.exe"), "/silent"));
        Assert.True(SpinWait.SpinUntil(() => !Directory.Exists(folder), 20000));
    }
}
