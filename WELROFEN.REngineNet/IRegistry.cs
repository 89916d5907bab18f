#region --- Using directives ---
using System.Runtime.InteropServices;
#endregion


/// <summary>The R ENgine.</summary>
namespace WELROFEN.REngineNet
{
	/// <summary>A Registry wrapper interface.</summary>
	[ComVisible(false)]
	public interface IRegistry
	{
		/// <summary>The local machine registry hive.</summary>
		IRegistryKey LocalMachine { get; }
		/// <summary>The current user registry hive.</summary>
		IRegistryKey CurrentUser { get; }
	}

	/// <summary>A Registry key wrapper interface.</summary>
	[ComVisible(false)]
	public interface IRegistryKey
	{
		/// <summary>Gets the sub key names.</summary>
		string[] GetSubKeyNames();
		/// <summary>Gets the value for a given name.</summary>
		object GetValue(string name);
		/// <summary>Gets the value names.</summary>
		string[] GetValueNames();
		/// <summary>Opens a sub key by name.</summary>
		IRegistryKey OpenSubKey(string name);
	}
}
