/*
 * The IRegistry that the public constructor of REngineNet hands on: the Windows registry through
 * Microsoft.Win32.Registry. Windows-only: elsewhere a hive throws PlatformNotSupportedException
 * when it is read.
 */
#region --- Using directives ---
using System.Runtime.InteropServices;
using Microsoft.Win32;
#endregion

/// <summary>The R ENgine.</summary>
namespace WELROFEN.REngineNet
{
	/// <summary>The Windows registry as an IRegistry.</summary>
	[ComVisible(false)]
	public class WindowsRegistry : IRegistry
	{
		/// <summary>HKEY_LOCAL_MACHINE.</summary>
		public IRegistryKey LocalMachine => new WindowsRegistryKey(Registry.LocalMachine);

		/// <summary>HKEY_CURRENT_USER.</summary>
		public IRegistryKey CurrentUser => new WindowsRegistryKey(Registry.CurrentUser);
	}

	/// <summary>A Windows registry key as an IRegistryKey.</summary>
	[ComVisible(false)]
	public class WindowsRegistryKey(RegistryKey key) : IRegistryKey
	{
		/// <summary>Gets the sub key names.</summary>
		public string[] GetSubKeyNames() => key.GetSubKeyNames();

		/// <summary>Gets the value for a given name, null when it is missing.</summary>
		public object GetValue(string name) => key.GetValue(name)!;

		/// <summary>Gets the value names.</summary>
		public string[] GetValueNames() => key.GetValueNames();

		/// <summary>Opens a sub key by name, null when it is missing.</summary>
		public IRegistryKey OpenSubKey(string name)
			=> key.OpenSubKey(name) is { } sub ? new WindowsRegistryKey(sub) : null!;
	}
}
