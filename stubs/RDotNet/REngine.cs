/*
 * Stand-in for the R.NET package (namespace RDotNet), which no package registry here serves. It
 * embeds the real R (libR.so from Debian's r-base-core) through P/Invoke and holds only the members
 * that WELROFEN.REngineNet calls: one process-wide engine, started on the first GetInstance, whose
 * Evaluate parses and evaluates R code in the global environment and copies the last value out of
 * R (see SymbolicExpression.cs), so that no R memory is held afterwards.
 */
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;

namespace RDotNet;

/// <summary>An R parse or evaluation error, with R's message.</summary>
public class EvaluationException(string message) : Exception(message);

/// <summary>The R engine embedded in this process.</summary>
public sealed class REngine
{
    private const int STRSXP = 16;
    // R is not thread-safe: every call into R holds this lock.
    private static readonly object Gate = new();
    private static REngine? instance;
    private static IntPtr library;
    // function(text) that evaluates text in the global environment and returns list(value), or
    // the condition message as a string.
    private readonly IntPtr evalText;

    /// <summary>Sets R_HOME for R: R_HOME when set, else what <c>R RHOME</c> prints.</summary>
    public static void SetEnvironmentVariables()
    {
        var home = Environment.GetEnvironmentVariable("R_HOME");
        if (string.IsNullOrEmpty(home))
        {
            using var r = Process.Start(new ProcessStartInfo("R", "RHOME") { RedirectStandardOutput = true })!;
            home = r.StandardOutput.ReadToEnd().Trim();
            r.WaitForExit();
        }
        // R reads its environment through libc, which does not see managed changes.
        setenv("R_HOME", home, 1);
        Environment.SetEnvironmentVariable("R_HOME", home);
    }

    /// <summary>The process-wide engine; R starts on the first call.</summary>
    public static REngine GetInstance()
    {
        lock (Gate)
            return instance ??= new REngine();
    }

    private REngine()
    {
        if (Environment.GetEnvironmentVariable("R_HOME") == null)
            SetEnvironmentVariables();
        var home = Environment.GetEnvironmentVariable("R_HOME")!;
        // R ends the whole process on a bad home, so it is checked first.
        var libR = Path.Combine(home, "lib", "libR.so");
        if (!File.Exists(libR))
            throw new DirectoryNotFoundException($"R_HOME '{home}' holds no lib/libR.so");
        // Read before R starts, or the process dies on its next managed exception.
        _ = CultureInfo.CurrentCulture;
        _ = CultureInfo.CurrentUICulture;
        library = NativeLibrary.Load(libR);
        Marshal.WriteInt32(NativeLibrary.GetExport(library, "R_SignalHandlers"), 0);
        // R reorders argv in place, so it gets strings of its own that are never freed.
        var args = Array.ConvertAll(["REngineNet", "--quiet", "--no-save", "--no-restore", "--no-readline"], Marshal.StringToHGlobalAnsi);
        Rf_initialize_R(args.Length, args);
        // R is started on one thread and used from others: its stack check is turned off.
        Marshal.WriteIntPtr(NativeLibrary.GetExport(library, "R_CStackLimit"), new IntPtr(-1));
        setup_Rmainloop();

        var parsed = Rf_protect(R_ParseVector(Rf_protect(Rf_mkString(
            "function(text) tryCatch(list(eval(parse(text = text, keep.source = FALSE), envir = globalenv())), " +
            "error = function(e) conditionMessage(e))")), -1, out _, Global("R_NilValue")));
        evalText = R_tryEval(VECTOR_ELT(parsed, 0), Global("R_GlobalEnv"), out _);
        R_PreserveObject(evalText);
        Rf_unprotect(2);
    }

    /// <summary>Evaluates every expression of <paramref name="statement"/> and returns the last value.</summary>
    public SymbolicExpression Evaluate(string statement)
    {
        lock (Gate)
        {
            var call = Rf_protect(Rf_lang2(evalText, Rf_protect(Rf_ScalarString(Rf_mkCharCE(statement, 1)))));
            try
            {
                var result = Rf_protect(R_tryEval(call, Global("R_GlobalEnv"), out var failed));
                if (failed != 0)
                    throw new EvaluationException("R stopped the evaluation of: " + statement);
                if (TYPEOF(result) == STRSXP)
                    throw new EvaluationException(Copy(result).AsCharacter().ToArray()[0]);
                return Copy(VECTOR_ELT(result, 0));
            }
            finally
            {
                Rf_unprotect(3);
            }
        }
    }

    #region --- Copying values out of R ---

    private static SymbolicExpression Copy(IntPtr sexp)
    {
        var length = (int)Rf_xlength(sexp);
        var names = Strings(Rf_getAttrib(sexp, Global("R_NamesSymbol")));
        var dimSexp = Rf_getAttrib(sexp, Global("R_DimSymbol"));
        var dim = new int[TYPEOF(dimSexp) == 13 ? Rf_xlength(dimSexp) : 0];
        if (dim.Length > 0)
            Marshal.Copy(INTEGER(dimSexp), dim, 0, dim.Length);
        object?[]? values;
        switch (TYPEOF(sexp))
        {
            case 0:
                values = [];
                break;
            case 10 or 13:
                var ints = new int[length];
                Marshal.Copy(TYPEOF(sexp) == 10 ? LOGICAL(sexp) : INTEGER(sexp), ints, 0, length);
                var levels = Rf_isFactor(sexp) != 0 ? Strings(Rf_getAttrib(sexp, Global("R_LevelsSymbol"))) : null;
                // NA is null; a factor gives its labels, a logical its truth values.
                values = Array.ConvertAll(ints, i => i == int.MinValue ? null
                    : levels != null ? levels[i - 1] : TYPEOF(sexp) == 10 ? i != 0 : (object)i);
                break;
            case 14:
                var doubles = new double[length];
                Marshal.Copy(REAL(sexp), doubles, 0, length);
                // R's NA is the NaN whose low word is 1954.
                values = Array.ConvertAll(doubles, d => double.IsNaN(d) && (BitConverter.DoubleToInt64Bits(d) & 0xFFFFFFFF) == 1954 ? null : (object?)d);
                break;
            case STRSXP:
                values = Strings(sexp);
                break;
            case 19:
                var elements = new SymbolicExpression[length];
                for (var i = 0; i < length; i++)
                    elements[i] = Copy(VECTOR_ELT(sexp, i));
                if (Rf_isFrame(sexp) != 0)
                    return new SymbolicExpression(null, dim, names, elements);
                values = Array.ConvertAll(elements, e => (object?)e.Values);
                break;
            default:
                values = null;
                break;
        }
        return new SymbolicExpression(values, dim, names, null);
    }

    private static string?[]? Strings(IntPtr sexp)
    {
        if (TYPEOF(sexp) != STRSXP)
            return null;
        var strings = new string?[Rf_xlength(sexp)];
        var na = Global("R_NaString");
        for (var i = 0; i < strings.Length; i++)
        {
            var charsxp = STRING_ELT(sexp, i);
            strings[i] = charsxp == na ? null : Marshal.PtrToStringUTF8(Rf_translateCharUTF8(charsxp));
        }
        return strings;
    }

    private static IntPtr Global(string name)
        => Marshal.ReadIntPtr(NativeLibrary.GetExport(library, name));
    #endregion

    #region --- Native ---

    static REngine()
        => NativeLibrary.SetDllImportResolver(typeof(REngine).Assembly,
            (name, _, _) => name == "R" ? library : name == "libc" ? NativeLibrary.Load("libc.so.6") : IntPtr.Zero);

    [DllImport("libc")] private static extern int setenv(string name, string value, int overwrite);
    [DllImport("R")] private static extern void Rf_initialize_R(int argc, IntPtr[] argv);
    [DllImport("R")] private static extern void setup_Rmainloop();
    [DllImport("R")] private static extern IntPtr R_ParseVector(IntPtr text, int n, out int status, IntPtr srcfile);
    [DllImport("R")] private static extern IntPtr R_tryEval(IntPtr expression, IntPtr environment, out int errorOccurred);
    [DllImport("R")] private static extern void R_PreserveObject(IntPtr sexp);
    [DllImport("R")] private static extern IntPtr Rf_protect(IntPtr sexp);
    [DllImport("R")] private static extern void Rf_unprotect(int count);
    [DllImport("R")] private static extern IntPtr Rf_mkString([MarshalAs(UnmanagedType.LPUTF8Str)] string text);
    [DllImport("R")] private static extern IntPtr Rf_mkCharCE([MarshalAs(UnmanagedType.LPUTF8Str)] string text, int encoding);
    [DllImport("R")] private static extern IntPtr Rf_ScalarString(IntPtr charsxp);
    [DllImport("R")] private static extern IntPtr Rf_lang2(IntPtr function, IntPtr argument);
    [DllImport("R")] private static extern int TYPEOF(IntPtr sexp);
    [DllImport("R")] private static extern long Rf_xlength(IntPtr sexp);
    [DllImport("R")] private static extern IntPtr Rf_getAttrib(IntPtr sexp, IntPtr name);
    [DllImport("R")] private static extern int Rf_isFactor(IntPtr sexp);
    [DllImport("R")] private static extern int Rf_isFrame(IntPtr sexp);
    [DllImport("R")] private static extern IntPtr INTEGER(IntPtr sexp);
    [DllImport("R")] private static extern IntPtr LOGICAL(IntPtr sexp);
    [DllImport("R")] private static extern IntPtr REAL(IntPtr sexp);
    [DllImport("R")] private static extern IntPtr STRING_ELT(IntPtr sexp, long index);
    [DllImport("R")] private static extern IntPtr VECTOR_ELT(IntPtr sexp, long index);
    [DllImport("R")] private static extern IntPtr Rf_translateCharUTF8(IntPtr charsxp);
    #endregion
}
