/*
 * The COM class that an APL application creates to run R in-process through R.NET. The R engine is
 * process-wide: every instance shares it, and it stays up once started. Commands arrive as a string
 * or as an array of lines, which are joined with line feeds.
 */
#region --- Using directives ---
using System.Collections;
using System.Diagnostics;
using System.Runtime.InteropServices;
using RDotNet;
using static System.FormattableString;
#endregion

/// <summary>The R ENgine.</summary>
namespace WELROFEN.REngineNet
{
	/// <summary>
	/// COM-visible R engine: evaluates R code and converts the results for APL.
	/// </summary>
	[ComVisible(true)]
	[Guid(ClassId)]
	[ClassInterface(ClassInterfaceType.None)]
	[ComDefaultInterface(typeof(IREngineNet))]
	public class REngineNet : IREngineNet, IProvideClassInfo
	{
		#region --- Construction ---

		/// <summary>Creates the engine over the Windows registry.</summary>
		public REngineNet() : this(new WindowsRegistry())
		{
		}

		/// <summary>Creates the engine over the given registry.</summary>
		internal REngineNet(IRegistry registry)
		{
			this.registry = registry;
			try
			{
				lock (CreateGuard.CreateGate)
				{
					REngine.SetEnvironmentVariables();
					engine = REngine.GetInstance();
				}
			}
			catch (Exception ex)
			{
				CreateGuard.LogCreateError(ex);
				if (!QuietCreate) throw;
				QuietCreateError = ex.MessageEx();
			}
		}
		#endregion

		#region --- Implementation ---

		#region --- COM class info ---

		int IProvideClassInfo.GetClassInfo(out System.Runtime.InteropServices.ComTypes.ITypeInfo typeInfo)
			=> ComClassInfo.GetClassInfo(typeof(REngineNet), out typeInfo);
		#endregion

		#region --- Session state ---

		/// <summary>Gets the full path of this assembly.</summary>
		public string AssemblyPath => typeof(REngineNet).Assembly.Location;

		/// <summary>Gets one tab-separated line (package, item, title) per available data set.</summary>
		public object DataSets => engine
			.Evaluate("data(package = .packages(all.available = TRUE))$results[, c(\"Package\", \"Item\", \"Title\")]")
			.AsCharacterMatrix().ToStringMat().Transpose().ToStringList();

		/// <summary>Gets the names of the installed packages.</summary>
		public object InstalledPackages => Eval("rownames(installed.packages())");

		/// <summary>Gets R's library paths.</summary>
		public object LibPaths => Eval(".libPaths()");

		/// <summary>Gets the attached packages.</summary>
		public object Libraries => Eval("(.packages())");

		/// <summary>Gets the names of the objects in the global environment.</summary>
		public object Ls => Eval("ls()");

		/// <summary>Gets the structure of each object in the global environment.</summary>
		public object LSStr => Eval("capture.output(ls.str())");

		/// <summary>Gets R's home folder.</summary>
		public string RHome => Text("R.home()");

		/// <summary>Gets the folder of R's programs.</summary>
		public string RPath => Text("R.home(\"bin\")");

		/// <summary>Gets R's version.</summary>
		public string RVersion => Text("R.version.string");

		/// <summary>Gets this assembly's version.</summary>
		public string Version => typeof(REngineNet).Assembly.GetName().Version!.ToString();

		/// <summary>Gets or sets R's working directory.</summary>
		public string WD
		{
			get => Text("getwd()");
			set => engine.Evaluate($"setwd(\"{value.FixPath()}\")");
		}
		#endregion

		#region --- Evaluation ---

		/// <summary>Evaluates R code and returns its converted value, or null for an assignment.</summary>
		public object Eval(object command)
		{
			var cmd = ToCommand(command);
			if (cmd.IsAssignment())
			{
				engine.Evaluate(cmd);
				return null!;
			}
			return engine.Evaluate(cmd).ConvertEvalRes(cmd)!;
		}

		/// <summary>Evaluates R code and returns nothing.</summary>
		public void Evaluate(object cmds)
			=> engine.Evaluate(ToCommand(cmds));

		/// <summary>Sources an R script file.</summary>
		public void RunScript(string scriptName)
			=> engine.Evaluate($"source(\"{scriptName.FixPath()}\")");
		#endregion

		#region --- Data ---

		/// <summary>Loads a data set into the global environment and returns its first nbRecs records.</summary>
		public object GetDataSet(string varName, string packageName, int nbRecs)
		{
			if (!varName.IsValidIdentifier())
				throw new ArgumentException($"'{varName}' is not a valid data set name.", nameof(varName));
			engine.Evaluate($"data(list = \"{varName}\", package = \"{packageName}\")");
			return Eval($"head({varName}, {nbRecs})");
		}

		/// <summary>Gets the names of an R variable's fields.</summary>
		public string[] GetFields(string rvar)
			=> engine.Evaluate($"names({rvar})").AsCharacter().ToArray();

		/// <summary>Runs the caller's LeverageR tool script and returns its numRep x numSim matrix.</summary>
		public double[,] RunLeverageR(string dataDir, string toolsDir, string inputFileName, string D, int numRep, int numSim)
		{
			RunScript(toolsDir.FixPath() + "/LeverageR.R");
			var cmd = Invariant($"LeverageR(\"{dataDir.FixPath()}\", \"{inputFileName}\", \"{D}\", {numRep}, {numSim})");
			return ((object[,])engine.Evaluate(cmd).ConvertEvalRes(cmd)!).ToDoubleMat();
		}
		#endregion

		#region --- Plots ---

		/// <summary>Draws cmds into WD/formName.png; 1 when the file is written, else 0.</summary>
		public int EvalPlot(string formName, object cmds, double width, double height, int pointSize, int dpi)
			=> Plot(formName, ToCommand(cmds), width, height, pointSize, dpi);

		/// <summary>Prints the ggplot that cmds give into WD/formName.png; note height before width.</summary>
		public int EvalGGPlot(string formName, object cmds, double height, double width, int pointSize, int dpi)
			=> Plot(formName, "print({\n" + ToCommand(cmds) + "\n})", width, height, pointSize, dpi);

		/// <summary>Loads ggplot2.</summary>
		public void InitGGPlot()
			=> engine.Evaluate("library(ggplot2)");
		#endregion

		#region --- Registry ---

		/// <summary>Reads a value under HKLM or HKCU; null when the key or the value is missing.</summary>
		public object GetRegistryKeyValue(string keypath, string keyname)
		{
			var parts = keypath.Split('\\', 2);
			var hive = parts[0].ToUpperInvariant() switch
			{
				"HKEY_LOCAL_MACHINE" or "HKLM" => registry.LocalMachine,
				"HKEY_CURRENT_USER" or "HKCU" => registry.CurrentUser,
				_ => throw new ArgumentException($"'{keypath}' starts with no known hive.", nameof(keypath)),
			};
			var key = parts.Length > 1 ? hive.OpenSubKey(parts[1]) : hive;
			return key?.GetValue(keyname)!;
		}

		/// <summary>Gets the file that the COM registration of this class points to, "" when none.</summary>
		public string RegisteredDll
			=> (GetRegistryKeyValue($@"HKCU\Software\Classes\CLSID\{{{ClassId}}}\InprocServer32", "") as string)?.Trim('"') ?? "";

		/// <summary>Gets the folder of <see cref="RegisteredDll"/>.</summary>
		public string RegisterFolder
			=> Path.GetDirectoryName(RegisteredDll) ?? "";
		#endregion

		#region --- Processes and windows ---

		/// <summary>Starts a program or opens a document.</summary>
		public void ProcessStart(string process)
			=> Process.Start(new ProcessStartInfo(process) { UseShellExecute = true });

		/// <summary>Starts a program or opens a document in a minimized window.</summary>
		public void ProcessStartMinimized(string process)
			=> Process.Start(new ProcessStartInfo(process) { UseShellExecute = true, WindowStyle = ProcessWindowStyle.Minimized });

		/// <summary>Starts R's console in WD and returns its process id.</summary>
		public int RConsole(bool topmost)
		{
			var console = Process.Start(new ProcessStartInfo(Path.Combine(RPath, OperatingSystem.IsWindows() ? "R.exe" : "R"))
			{
				UseShellExecute = true,
				WorkingDirectory = WD,
			})!;
			if (topmost)
			{
				// A console program has no input idle state: its window is awaited instead.
				SpinWait.SpinUntil(() => { console.Refresh(); return console.MainWindowHandle != IntPtr.Zero; }, 10000);
				SetWindowPos(console.MainWindowHandle, HWND_TOPMOST, 0, 0, 0, 0, SWP_NOSIZE | SWP_NOMOVE);
			}
			return console.Id;
		}

		/// <summary>Saves the session into WD, then starts R's console there with its objects.</summary>
		public int RConsoleOut(bool topmost)
		{
			engine.Evaluate("save.image()");
			return RConsole(topmost);
		}

		/// <summary>Shows the product, its version, its file and the licence status.</summary>
		public void About()
			=> MessageBoxW(IntPtr.Zero, $"WELROFEN.REngineNet\r\nVersion {Version}\r\n{AssemblyPath}\r\n\r\n{Status()}",
				"About WELROFEN.REngineNet", MB_ICONINFORMATION);

		/// <summary>Closes the "R data sets" window when it is open.</summary>
		public void CloseDataSetsWindow()
		{
			var window = FindWindowW(null, "R data sets");
			if (window != IntPtr.Zero)
				PostMessageW(window, WM_CLOSE, IntPtr.Zero, IntPtr.Zero);
		}
		#endregion

		#region --- Licensing ---

		/// <summary>Activates a licence key for this machine and answers in words.</summary>
		public string Activate(string key) => License.Activate(key);

		/// <summary>Tells to whom and until when the engine is licensed, or the machine code.</summary>
		public string Status() => License.Status();

		/// <summary>Gets the days left on the licence, 0 when none.</summary>
		public int DaysRemaining() => License.DaysRemaining();

		/// <summary>Gets the licensee, "" when none.</summary>
		public string Licensee() => License.Licensee();

		/// <summary>Determines whether a valid licence is saved.</summary>
		public bool IsLicensed() => License.IsLicensed();

		/// <summary>Gets this machine's code for a licence key.</summary>
		public string MachineCode() => License.MachineCode();
		#endregion

		#region --- Docs ---

		/// <summary>Help for AssemblyPath.</summary>
		public string AssemblyPathDoc()
			=> Doc("string AssemblyPath (read-only)", "Gets the full path of the engine's DLL.", "p←'R' ⎕wi 'xAssemblyPath'");

		/// <summary>Help for DataSets.</summary>
		public string DataSetsDoc()
			=> Doc("object DataSets (read-only)", "Gets one tab-separated line (package, item, title) for each data set of the installed packages.", "d←'R' ⎕wi 'xDataSets'");

		/// <summary>Help for InstalledPackages.</summary>
		public string InstalledPackagesDoc()
			=> Doc("object InstalledPackages (read-only)", "Gets the names of the installed R packages.", "p←'R' ⎕wi 'xInstalledPackages'");

		/// <summary>Help for LibPaths.</summary>
		public string LibPathsDoc()
			=> Doc("object LibPaths (read-only)", "Gets the folders where R looks for packages.", "p←'R' ⎕wi 'xLibPaths'");

		/// <summary>Help for Libraries.</summary>
		public string LibrariesDoc()
			=> Doc("object Libraries (read-only)", "Gets the names of the attached R packages.", "p←'R' ⎕wi 'xLibraries'");

		/// <summary>Help for Ls.</summary>
		public string LsDoc()
			=> Doc("object Ls (read-only)", "Gets the names of the objects in R's global environment.", "n←'R' ⎕wi 'xLs'");

		/// <summary>Help for LSStr.</summary>
		public string LSStrDoc()
			=> Doc("object LSStr (read-only)", "Gets the structure of each object in R's global environment, one line each.", "s←'R' ⎕wi 'xLSStr'");

		/// <summary>Help for RHome.</summary>
		public string RHomeDoc()
			=> Doc("string RHome (read-only)", "Gets R's home folder.", "h←'R' ⎕wi 'xRHome'");

		/// <summary>Help for RPath.</summary>
		public string RPathDoc()
			=> Doc("string RPath (read-only)", "Gets the folder of R's programs.", "p←'R' ⎕wi 'xRPath'");

		/// <summary>Help for RVersion.</summary>
		public string RVersionDoc()
			=> Doc("string RVersion (read-only)", "Gets R's version string.", "v←'R' ⎕wi 'xRVersion'");

		/// <summary>Help for Version.</summary>
		public string VersionDoc()
			=> Doc("string Version (read-only)", "Gets the version of the engine's DLL.", "v←'R' ⎕wi 'xVersion'");

		/// <summary>Help for WD.</summary>
		public string WDDoc()
			=> Doc("string WD (read and write)", "Gets or sets R's working directory, where plots are written.", "'R' ⎕wi 'xWD' 'c:\\temp' ⋄ d←'R' ⎕wi 'xWD'");

		/// <summary>Help for CloseDataSetsWindow.</summary>
		public string CloseDataSetsWindowDoc()
			=> Doc("void CloseDataSetsWindow()", "Closes the window titled \"R data sets\" when it is open.", "'R' ⎕wi 'XCloseDataSetsWindow'");

		/// <summary>Help for Eval.</summary>
		public string EvalDoc()
			=> Doc("object Eval(object command)", "Evaluates R code, a string or nested lines, and returns its value; an assignment returns null.", "r←'R' ⎕wi 'XEval' 'mean(1:10)'");

		/// <summary>Help for EvalGGPlot.</summary>
		public string EvalGGPlotDoc()
			=> Doc("int EvalGGPlot(string formName, object cmds, double height, double width, int pointSize, int dpi)", "Prints the ggplot that cmds give into WD\\formName.png, height before width in inches; 1 when written, else 0.", "ok←'R' ⎕wi 'XEvalGGPlot' 'g1' 'ggplot(mtcars, aes(wt, mpg)) + geom_point()' 4 5 12 96");

		/// <summary>Help for EvalPlot.</summary>
		public string EvalPlotDoc()
			=> Doc("int EvalPlot(string formName, object cmds, double width, double height, int pointSize, int dpi)", "Draws cmds into WD\\formName.png, width before height in inches; 1 when written, else 0.", "ok←'R' ⎕wi 'XEvalPlot' 'p1' 'plot(1:10)' 5 4 12 96");

		/// <summary>Help for Evaluate.</summary>
		public string EvaluateDoc()
			=> Doc("void Evaluate(object cmds)", "Evaluates R code, a string or nested lines, and returns nothing.", "'R' ⎕wi 'XEvaluate' ('x <- 1:10' 'y <- x^2')");

		/// <summary>Help for GetDataSet.</summary>
		public string GetDataSetDoc()
			=> Doc("object GetDataSet(string varName, string packageName, int nbRecs)", "Loads a data set of a package into R's global environment and returns its names and first nbRecs records.", "d←'R' ⎕wi 'XGetDataSet' 'mtcars' 'datasets' 5");

		/// <summary>Help for GetFields.</summary>
		public string GetFieldsDoc()
			=> Doc("string[] GetFields(string rvar)", "Gets the names of an R variable's fields.", "f←'R' ⎕wi 'XGetFields' 'mtcars'");

		/// <summary>Help for GetRegistryKeyValue.</summary>
		public string GetRegistryKeyValueDoc()
			=> Doc("object GetRegistryKeyValue(string keypath, string keyname)", "Reads a value under HKLM or HKCU; null when the key or the value is missing.", "v←'R' ⎕wi 'XGetRegistryKeyValue' 'HKLM\\SOFTWARE\\R-core\\R' 'InstallPath'");

		/// <summary>Help for InitGGPlot.</summary>
		public string InitGGPlotDoc()
			=> Doc("void InitGGPlot()", "Loads the ggplot2 package.", "'R' ⎕wi 'XInitGGPlot'");

		/// <summary>Help for ProcessStart.</summary>
		public string ProcessStartDoc()
			=> Doc("void ProcessStart(string process)", "Starts a program or opens a document.", "'R' ⎕wi 'XProcessStart' 'c:\\temp\\p1.png'");

		/// <summary>Help for ProcessStartMinimized.</summary>
		public string ProcessStartMinimizedDoc()
			=> Doc("void ProcessStartMinimized(string process)", "Starts a program or opens a document in a minimized window.", "'R' ⎕wi 'XProcessStartMinimized' 'notepad.exe'");

		/// <summary>Help for RunScript.</summary>
		public string RunScriptDoc()
			=> Doc("void RunScript(string scriptName)", "Runs an R script file with source().", "'R' ⎕wi 'XRunScript' 'c:\\scripts\\init.R'");

		/// <summary>Help for RunLeverageR.</summary>
		public string RunLeverageRDoc()
			=> Doc("double[,] RunLeverageR(string dataDir, string toolsDir, string inputFileName, string D, int numRep, int numSim)", "Sources toolsDir\\LeverageR.R and returns the numRep by numSim matrix of its LeverageR function for the data file.", "m←'R' ⎕wi 'XRunLeverageR' 'c:\\data' 'c:\\tools' 'in.csv' 'y ~ x' 10 100");

		/// <summary>Help for RConsole.</summary>
		public string RConsoleDoc()
			=> Doc("int RConsole(bool topmost)", "Starts R's console in WD, on top of other windows when topmost is 1, and returns its process id.", "id←'R' ⎕wi 'XRConsole' 1");

		/// <summary>Help for RConsoleOut.</summary>
		public string RConsoleOutDoc()
			=> Doc("int RConsoleOut(bool topmost)", "Saves the session into WD, then starts R's console there with the same objects; returns its process id.", "id←'R' ⎕wi 'XRConsoleOut' 0");

		/// <summary>Help for RegisteredDll.</summary>
		public string RegisteredDllDoc()
			=> Doc("string RegisteredDll (read-only)", "Gets the file that the COM registration of the engine points to, empty when not registered.", "f←'R' ⎕wi 'xRegisteredDll'");

		/// <summary>Help for RegisterFolder.</summary>
		public string RegisterFolderDoc()
			=> Doc("string RegisterFolder (read-only)", "Gets the folder of the registered file.", "d←'R' ⎕wi 'xRegisterFolder'");

		/// <summary>Help for About.</summary>
		public string AboutDoc()
			=> Doc("void About()", "Shows the engine's version, file and licence status in a message box.", "'R' ⎕wi 'XAbout'");

		/// <summary>Help for Activate.</summary>
		public string ActivateDoc()
			=> Doc("string Activate(string key)", "Saves a licence key that is valid for this machine and answers in words.", "m←'R' ⎕wi 'XActivate' key");

		/// <summary>Help for Status.</summary>
		public string StatusDoc()
			=> Doc("string Status()", "Tells to whom and until when the engine is licensed, or the machine code when it is not.", "s←'R' ⎕wi 'XStatus'");

		/// <summary>Help for DaysRemaining.</summary>
		public string DaysRemainingDoc()
			=> Doc("int DaysRemaining()", "Gets the days left on the licence, 0 when there is none.", "n←'R' ⎕wi 'XDaysRemaining'");

		/// <summary>Help for Licensee.</summary>
		public string LicenseeDoc()
			=> Doc("string Licensee()", "Gets the licensee, empty when there is none.", "l←'R' ⎕wi 'XLicensee'");

		/// <summary>Help for IsLicensed.</summary>
		public string IsLicensedDoc()
			=> Doc("bool IsLicensed()", "Returns 1 when a valid licence is saved, else 0.", "b←'R' ⎕wi 'XIsLicensed'");

		/// <summary>Help for MachineCode.</summary>
		public string MachineCodeDoc()
			=> Doc("string MachineCode()", "Gets this machine's code, which a licence key is made for.", "c←'R' ⎕wi 'XMachineCode'");
		#endregion

		#region --- Private methods ---

		// A Doc text: its lines joined by CR LF, converted for the APL code page.
		private static string Doc(params string[] lines)
			=> string.Join("\r\n", lines).ConvertAPLChars();

		private int Plot(string formName, string cmd, double width, double height, int pointSize, int dpi)
		{
			var file = $"{WD}/{formName}.png";
			File.Delete(file);
			engine.Evaluate(Invariant($"png(\"{file}\", width = {width}, height = {height}, units = \"in\", pointsize = {pointSize}, res = {dpi})"));
			try
			{
				engine.Evaluate(cmd);
			}
			finally
			{
				engine.Evaluate("dev.off()");
			}
			return File.Exists(file) ? 1 : 0;
		}

		// The first element of a character result.
		private string Text(string cmd)
			=> (string)((object[])Eval(cmd))[0];

		// A command arrives as a string or as an array of lines (an APL nested vector).
		private static string ToCommand(object cmds)
			=> cmds is string text ? text : string.Join("\n", ((IEnumerable)cmds).Cast<object>());
		#endregion

		#region --- user32 ---

		private const uint MB_ICONINFORMATION = 0x40;
		private const uint WM_CLOSE = 0x10;
		private const uint SWP_NOSIZE = 0x1;
		private const uint SWP_NOMOVE = 0x2;
		private static readonly IntPtr HWND_TOPMOST = new(-1);

		[DllImport("user32.dll", CharSet = CharSet.Unicode)]
		private static extern int MessageBoxW(IntPtr hWnd, string text, string caption, uint type);

		[DllImport("user32.dll", CharSet = CharSet.Unicode)]
		private static extern IntPtr FindWindowW(string? className, string windowName);

		[DllImport("user32.dll")]
		private static extern bool PostMessageW(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);

		[DllImport("user32.dll")]
		private static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int x, int y, int cx, int cy, uint flags);
		#endregion

		#region --- Properties ---

		/// <summary>Set before creation to keep a creation error in QuietCreateError instead of throwing.</summary>
		public static bool QuietCreate;

		/// <summary>The message of the last creation error under QuietCreate.</summary>
		public static string QuietCreateError = "";

		/// <summary>The unique identifier (GUID) for the REngineNet class.</summary>
		public const string ClassId = "8817b300-8735-4036-8d74-ce1226e24b49";

		private readonly REngine engine = null!;
		private readonly IRegistry registry;
		#endregion
		#endregion
	}
}
