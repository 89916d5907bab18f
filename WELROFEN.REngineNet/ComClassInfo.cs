/*
 * Finds a COM class's ITypeInfo in a type library file named after the class's assembly, loading
 * each library once and keeping it for the life of the process. Every failure comes back as an
 * HRESULT return value rather than an exception.
 */
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace WELROFEN.REngineNet;

/// <summary>
/// Supplies the type information of a COM class from the type library
/// that sits next to this assembly.
/// </summary>
[ComVisible(false)]
public static class ComClassInfo
{
    private const int S_OK = 0;
    private const int E_NOTIMPL = unchecked((int)0x80004001);
    /// <summary>
    /// REGKIND_NONE loads the library without registering it.
    /// </summary>
    private const int REGKIND_NONE = 0;

    /// <summary>
    /// PreserveSig = false makes a failing HRESULT surface as an exception, which GetClassInfo
    /// catches and returns as its result.
    /// </summary>
    [DllImport("oleaut32.dll", PreserveSig = false)]
    private static extern void LoadTypeLibEx(
        [MarshalAs(UnmanagedType.LPWStr)] string szFile, int regkind,
        [MarshalAs(UnmanagedType.Interface)] out ITypeLib pptlib);

    // One ITypeLib per path, kept for the life of the process.
    private static readonly ConcurrentDictionary<string, ITypeLib>
        TypeLibs = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Builds the class's type information from the type library in this
    /// assembly's directory.
    /// </summary>
    /// <param name="comClass">The COM class type.</param>
    /// <param name="typeInfo">The resulting <c>ITypeInfo</c>.</param>
    /// <returns>
    /// <c>S_OK</c> on success, <c>E_NOTIMPL</c> when no type library exists,
    /// or the HRESULT of the failure.
    /// </returns>
    public static int GetClassInfo(System.Type comClass, out ITypeInfo? typeInfo)
    {
        typeInfo = null;
        try
        {
            // The library must sit beside the assembly with the same base name, so Engine.dll
            // gives Engine.tlb.
            var tlb = System.IO.Path.ChangeExtension(comClass.Assembly.Location, ".tlb");
            if (!System.IO.File.Exists(tlb))
            {
                return E_NOTIMPL;
            }

            // Under a race the loader may run more than once, but only one instance is stored. A
            // load that throws stores nothing, so the next call tries again.
            var typeLib = TypeLibs.GetOrAdd(tlb, static path =>
            {
                LoadTypeLibEx(path, REGKIND_NONE, out var loaded);
                return loaded;
            });
            var guid = comClass.GUID;
            typeLib.GetTypeInfoOfGuid(ref guid, out typeInfo);
            return S_OK;
        }
        catch (Exception ex)
        {
            return ex.HResult != 0 ? ex.HResult : E_NOTIMPL;
        }
    }
}
