/*
 * Declares the late-bound (IDispatch) COM contract of the REngineNet engine: state properties,
 * evaluation and plotting calls, registry and process helpers, and licensing queries. Nearly every
 * member has a parameterless companion ending in Doc that returns a string, grouped after the
 * members it pairs with.
 */
#region --- Using directives ---
using System.Runtime.InteropServices;
#endregion


/// <summary>The R Engine and the .Net framework.</summary>
namespace WELROFEN.REngineNet
{
	/// <summary>COM-visible interface of the WELROFEN.REngineNet class (Release 3.0.0+)</summary>
	[ComVisible(true),
	Guid("8DE5B4D2-D12D-49BA-A747-1EA45E2CEF2B"),
	InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
	public interface IREngineNet
	{
		string AssemblyPath { get; }
		/// <summary>
		/// These collection-like properties are typed object, so COM callers receive a VARIANT
		/// whose contents the implementation decides.
		/// </summary>
		object DataSets { get; }
		object InstalledPackages { get; }
		object LibPaths { get; }
		object Libraries { get; }
		object Ls { get; }
		object LSStr { get; }
		string RHome { get; }
		string RPath { get; }
		string RVersion { get; }
		string Version { get; }
		/// <summary>
		/// WD is the only property with a setter; all others are read-only to COM callers.
		/// </summary>
		string WD { get; set; }

		void About();
		void CloseDataSetsWindow();
		object Eval(object command);
		/// <summary>
		/// EvalGGPlot takes height before width, while EvalPlot takes width before height, so
		/// positional COM callers must match each order.
		/// </summary>
		int EvalGGPlot(string formName, object cmds, double height, double width, int pointSize, int dpi);
		int EvalPlot(string formName, object cmds, double width, double height, int pointSize, int dpi);
		void Evaluate(object cmds);
		object GetDataSet(string varName, string packageName, int nbRecs);
		string[] GetFields(string rvar);
		object GetRegistryKeyValue(string keypath, string keyname);
		void InitGGPlot();
		void ProcessStart(string process);
		void ProcessStartMinimized(string process);
		void RunScript(string scriptName);
		double[,] RunLeverageR(string dataDir, string toolsDir, string inputFileName, string D, int numRep, int numSim);
		int RConsole(bool topmost);
		int RConsoleOut(bool topmost);
		/// <summary>
		/// These two properties sit among the methods and have their own Doc companions further
		/// down.
		/// </summary>
		string RegisteredDll { get; }
		string RegisterFolder { get; }
		string AssemblyPathDoc();
		string DataSetsDoc();
		string InstalledPackagesDoc();
		string LibPathsDoc();
		string LibrariesDoc();
		string LsDoc();
		string LSStrDoc();
		string RHomeDoc();
		string RPathDoc();
		string RVersionDoc();
		string VersionDoc();
		string WDDoc();
		string CloseDataSetsWindowDoc();
		string EvalDoc();
		string EvalGGPlotDoc();
		string EvalPlotDoc();
		string EvaluateDoc();
		string GetDataSetDoc();
		string GetFieldsDoc();
		string GetRegistryKeyValueDoc();
		string InitGGPlotDoc();
		string ProcessStartDoc();
		string ProcessStartMinimizedDoc();
		string RunScriptDoc();
		string RunLeverageRDoc();
		string RConsoleDoc();
		string RConsoleOutDoc();
		string RegisteredDllDoc();
		string RegisterFolderDoc();
		string AboutDoc();
		string Activate(string key);
		string Status();
		int DaysRemaining();
		string Licensee();
		bool IsLicensed();
		string MachineCode();
		/// <summary>
		/// Like the earlier Doc block, these take no arguments even where their members do.
		/// </summary>
		string ActivateDoc();
		string StatusDoc();
		string DaysRemainingDoc();
		string LicenseeDoc();
		string IsLicensedDoc();
		string MachineCodeDoc();
	}
}
