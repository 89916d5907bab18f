/*
 * Creates and disposes the REngineNet engine once on a background STA thread, and only the first
 * Start call in the process launches it. The thread stores the elapsed time and any error in
 * static volatile fields and sets ready last, so callers poll IsReady before reading Milliseconds
 * or Error.
 */
#region --- Using directives ---
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
#endregion

/// <summary>The R ENgine.</summary>
namespace WELROFEN.REngineNet
{
	/// <summary>
	/// COM-visible warm-up for the R runtime.
	/// Creates and disposes the R engine once on a background thread,
	/// so that a later R evaluation in the same process starts faster.
	/// </summary>
	[ComVisible(true)]
	[Guid(ClassId)]
	[ClassInterface(ClassInterfaceType.None)]
	[ComDefaultInterface(typeof(IWarmUp))]
	public class WarmUp : IWarmUp, IProvideClassInfo
	{
		#region --- Implementation ---

		#region --- COM class info ---

		int IProvideClassInfo.GetClassInfo(out System.Runtime.InteropServices.ComTypes.ITypeInfo typeInfo)
			=> ComClassInfo.GetClassInfo(typeof(WarmUp), out typeInfo);
		#endregion

		#region --- Public methods ---
		/// <summary>Starts the warm-up thread once for this process.</summary>
		public void Start()
		{
			// The test and the set share one lock, so concurrent calls cannot launch two threads;
			// started is static and never reset, so later calls on any instance return here.
			lock (Gate) { if (started) return; started = true; }
			var thread = new System.Threading.Thread(Prepare)
			{
				IsBackground = true
			};
			// The apartment state must be set before the thread starts, because it cannot change
			// once the thread is running.
			thread.TrySetApartmentState(System.Threading.ApartmentState.STA);
			thread.Name = "WELROFEN.REngineNet warm-up";
			thread.Start();
		}

		/// <summary>Determines whether the warm-up of the R engine has finished.</summary>
		public bool IsReady()
			=> ready;

		/// <summary>Gets the number of milliseconds taken to warm up the R engine.</summary>
		public int Milliseconds()
			=> milliseconds;

		/// <summary>Gets the error message if the warm-up encountered an error.</summary>
		public string Error()
			=> error;
		#endregion
		#region --- Private methods ---

		private static void Prepare()
		{
			var timer = Stopwatch.StartNew();
			try
			{
				REngineNet.QuietCreate = true;
				(new REngineNet() as IDisposable)?.Dispose();
				if (!string.IsNullOrEmpty(REngineNet.QuietCreateError)) error = REngineNet.QuietCreateError;
			}
			catch (System.Exception ex) { error = ex.GetType().Name + ": " + ex.Message; }
			// The time is recorded on failure too; ready is written after milliseconds and error,
			// so a caller who sees IsReady true reads their final values.
			milliseconds = (int)timer.ElapsedMilliseconds;
			ready = true;
		}
		#endregion

		#region --- Properties ---

		static readonly object Gate = new();
		static bool started;
		static volatile bool ready;
		/// <summary>
		/// Error starts empty, so it returns an empty string rather than null when nothing failed.
		/// </summary>
		static volatile string error = "";
		static volatile int milliseconds;

		/// <summary>The unique identifier (GUID) for the WarmUp class.</summary>
		public const string ClassId = "99fb07b6-ec7f-4bba-8ff3-0490e88d0a47";

		/// <summary>The unique identifier (GUID) for the WarmUp interface.</summary>
		public const string InterfaceId = "50cb5f9a-42d2-4003-8ae9-f9860ee6d62d";
		#endregion
		#endregion
	}
}
