#region --- Using directives ---
using System.Runtime.InteropServices;
#endregion


/// <summary>The R ENgine.</summary>
namespace WELROFEN.REngineNet
{
	/// <summary>
	/// COM interface for the R warm-up class.
	/// </summary>
	[ComVisible(true)]
	[Guid(WarmUp.InterfaceId)]
	public interface IWarmUp
	{
		/// <summary>Starts warming up the R evaluation system.</summary>
		void Start();
		/// <summary>Determines whether the warm-up has finished.</summary>
		bool IsReady();
		/// <summary>Gets the number of milliseconds that the warm-up took.</summary>
		int Milliseconds();
		/// <summary>Gets the last warmup error, if any.</summary>
		string Error();
	}
}
