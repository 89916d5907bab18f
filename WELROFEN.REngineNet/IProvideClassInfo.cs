#region --- Using directives ---
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Runtime.CompilerServices;
#endregion


/// <summary>The R ENgine.</summary>
namespace WELROFEN.REngineNet
{
	/// <summary>
	/// Provides COM type information (IProvideClassInfo)
	/// </summary>
	[ComImport]
	[Guid("B196B283-BAB4-101A-B69C-00AA00341D07")]
	[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	public interface IProvideClassInfo
	{
		/// <summary>
		/// Gets the ITypeInfo interface for the specified type.
		/// </summary>
		[MethodImpl(MethodImplOptions.PreserveSig)]
		int GetClassInfo(out ITypeInfo typeInfo);
	}
}
