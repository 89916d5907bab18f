using System.CodeDom.Compiler;
using System.Runtime.InteropServices;

using RDotNet;

namespace WELROFEN.REngineNet;

/// <summary>
/// Small extension helpers used throughout the REngine wrapper.
/// </summary>
[ComVisible(false)]
public static class Extensions
{
    /// <summary>
    /// Returns the full message of an exception as a single string, appending every
    /// inner exception's <see cref="Exception.Message"/> on its own line together
    /// with the outer exception's <see cref="Exception.StackTrace"/>.
    /// </summary>
    public static string MessageEx(this Exception ex)
    {
        var result = ex.Message;
        for (var inner = ex.InnerException; inner != null; inner = inner.InnerException)
        {
            // Messages are joined with bare carriage returns, and only the outermost stack trace
            // is added. An outer "A" wrapping "B" gives "A\rB\rStack Trace:\r" plus the trace,
            // which is empty if ex was never thrown.
            result += "\r" + inner.Message;
        }
        result += "\r" + "Stack Trace:" + "\r" + ex.StackTrace;
        return result;
    }

    /// <summary>
    /// Converts an R <see cref="SymbolicExpression"/> into a .NET <c>object</c> —
    /// a <c>string[]</c>, a 2-D <c>object[,]</c>, a 2-D <c>string[,]</c> or a 1-D
    /// <c>object[]</c> — depending on the command and the underlying R shape.
    /// </summary>
    /// <param name="evalRes">The evaluated R expression.</param>
    /// <param name="command">The R command that produced <paramref name="evalRes"/>.</param>
    /// <exception cref="Exception">Wraps any conversion failure in a human-readable message.</exception>
    public static object? ConvertEvalRes(this SymbolicExpression evalRes, string command)
    {
        object? objRes = null;

        try
        {
            // capture.output() returns a character vector – surface it as a string array.
            if (command.Contains("capture.output("))
            {
                // This tests the command text before the result's shape, so any command containing
                // "capture.output(" yields a string[].
                objRes = evalRes.AsCharacter().ToArray();
            }
            else if (evalRes.IsDataFrame())
            {
                var df = evalRes.AsDataFrame();
                // Index 0 of the second dimension holds the column names. A frame with 2 columns
                // and 3 rows becomes object[2, 4], with its data in [j, 1..3].
                var dfObj = new object[df.ColumnCount, 1 + df.RowCount];

                var colNames = df.ColumnNames;
                for (var i = 0; i < df.ColumnCount; i++)
                {
                    dfObj[i, 0] = colNames[i];
                }
                for (var i = 1; i < 1 + df.RowCount; i++)
                {
                    for (var j = 0; j < df.ColumnCount; j++)
                    {
                        // Only string cells lose their line feeds; every other cell is stored as
                        // R.NET returns it.
                        if (df[i - 1, j] is string cell)
                            dfObj[j, i] = cell.Replace("\n", "");
                        else
                            dfObj[j, i] = df[i - 1, j];
                    }
                }

                objRes = dfObj;
            }
            else if (evalRes.IsMatrix())
            {
                try
                {
                    // Try a numeric matrix first, keeping whole numbers as integers;
                    // otherwise fall back to a character matrix.
                    var mat = evalRes.AsNumericMatrix();
                    var numObj = new object[mat.ColumnCount, mat.RowCount];
                    for (var i = 0; i < mat.RowCount; i++)
                    {
                        for (var j = 0; j < mat.ColumnCount; j++)
                        {
                            // Only a whole value within the int range is stored as an int: 3.0 is
                            // int 3, while 2.5, NaN (NA) and values beyond the int range stay doubles.
                            numObj[j, i] = mat[i, j] % 1 == 0 && Math.Abs(mat[i, j]) <= int.MaxValue ? (object)(int)mat[i, j] : mat[i, j];
                        }
                    }

                    objRes = numObj;
                }
                catch (Exception)
                {
                    try
                    {
                        var chrMat = evalRes.AsCharacterMatrix();
                        var charObj = new string[chrMat.ColumnCount, chrMat.RowCount];
                        for (var i = 0; i < chrMat.RowCount; i++)
                        {
                            for (var j = 0; j < chrMat.ColumnCount; j++)
                            {
                                // Unlike ToStringMat, this path keeps line feeds inside cells.
                                charObj[j, i] = Convert.ToString(chrMat[i, j]);
                            }
                        }
                        objRes = charObj;
                    }
                    catch (Exception ex)
                    {
                        // Reached only when both numeric and character conversion fail. The outer
                        // catch then wraps this message a second time.
                        throw new Exception(ex.MessageEx());
                    }
                }
            }
            else
            {
                // Anything that is neither a data frame nor a matrix ends up here, with its
                // elements copied one by one into an object[].
                var vec = evalRes.AsVector().ToArray();
                var objs = new object[vec.Length];
                for (var i = 0; i < objs.Length; i++)
                {
                    objs[i] = vec[i];
                }

                objRes = objs;
            }

            return objRes;
        }
        catch (Exception ex)
        {
            // Every failure is rethrown as a plain Exception carrying the MessageEx text, so
            // callers lose the original exception type.
            throw new Exception(ex.MessageEx());
        }
    }

    /// <summary>
    /// Converts Windows path with Backslashes to R path with Forward Slashes and returns new string
    /// </summary>
    /// <param name="path">Windows Path String</param>
    /// <returns>String with Forward Slashes Path</returns>
    public static string FixPath(this string path)
    {
        return path.Replace("\\", "/");
    }

    /// <summary>
    /// Detects whether <paramref name="command"/> looks like an R assignment
    /// (i.e. only letters or digits precede the first <c>=</c> or <c>&lt;-</c>; <c>==</c> is no assignment).
    /// </summary>
    /// <param name="command">The R command text.</param>
    public static bool IsAssignment(this string command)
    {
        // Only spaces are removed, so "x1 <- 5" is read as "x1<-5"; tabs stay.
        command = command.Replace(" ", "");
        if (command.Contains("=") || command.Contains("<-"))
        {
            var sp1 = command.IndexOf("=");
            // A missing marker, or a first '=' that begins "==", becomes 100000, so Math.Min picks
            // the position of the other marker; the loop then stops at the '=' itself.
            sp1 = sp1 == -1 || sp1 == command.IndexOf("==") ? 100000 : sp1;
            var sp2 = command.IndexOf("<-");
            sp2 = sp2 == -1 ? 100000 : sp2;
            var min = Math.Min(sp1, sp2);
            // Every character before the first marker must be a letter or digit. "x1<-5" gives min
            // 2 and passes on 'x' and '1', while "df$a=1" fails at '$', and names containing '.'
            // or '_' also fail.
            for (var i = 0; i < min; i++)
            {
                if (!char.IsLetterOrDigit(command[i])) return false;
            }
            return true;
        }
        return false;
    }

    /// <summary>
    /// Returns <c>true</c> only when <paramref name="varName"/> is a valid C#
    /// identifier according to the C# CodeDom provider.
    /// </summary>
    public static bool IsValidIdentifier(this string varName)
    {
        // A new C# provider is created on every call.
        return CodeDomProvider.CreateProvider("C#").IsValidIdentifier(varName);
    }

    /// <summary>
    /// Transposes a 2-D <c>object[,]</c> into a 2-D <c>double[,]</c>.
    /// </summary>
    public static double[,] ToDoubleMat(this object[,] mat)
    {
        var mat1 = new double[mat.GetLength(1), mat.GetLength(0)];
        for (var i = 0; i < mat.GetLength(0); i++)
        {
            for (var j = 0; j < mat.GetLength(1); j++)
            {
                mat1[j, i] = Convert.ToDouble(mat[i, j]);
            }
        }

        return mat1;
    }

    /// <summary>
    /// Transposes a <see cref="CharacterMatrix"/> into a 2-D <c>string[,]</c>.
    /// </summary>
    public static string[,] ToStringMat(this CharacterMatrix cmat)
    {
        var mat1 = new string[cmat.ColumnCount, cmat.RowCount];
        for (var i = 0; i < cmat.RowCount; i++)
        {
            for (var j = 0; j < cmat.ColumnCount; j++)
            {
                // Uses the same [column, row] layout as ConvertEvalRes, with line feeds stripped
                // from every cell; an NA cell stays null.
                mat1[j, i] = cmat[i, j]?.Replace("\n", "");
            }
        }

        return mat1;
    }

    /// <summary>
    /// Converts a string[,] into a 1-D string[] of tab-separated lines.
    /// </summary>
    public static string[] ToStringList(this object sres)
    {
        // Throws InvalidCastException unless sres is a string[,]. Each first-dimension index
        // becomes one line, so for [column, row] data each line is one R column.
        var mat  = (string[,])sres;
        var list = new List<string>();
        for (var i = 0; i < mat.GetLength(0); i++)
        {
            var line = "";
            for (var j = 0; j < mat.GetLength(1); j++)
            {
                // Every cell, including the last, is followed by a tab, so {{"a","b"}} gives
                // "a\tb\t".
                line += mat[i, j] + "\t";
            }
            list.Add(line);
        }

        return list.ToArray();
    }

    /// <summary>
    /// Transposes any 2-D array and returns a new array with the dimensions swapped.
    /// </summary>
    public static T[,] Transpose<T>(this T[,] matrix)
    {
        var w = matrix.GetLength(1);
        var h = matrix.GetLength(0);

        var result = new T[w, h];

        for (var i = 0; i < w; i++)
        {
            for (var j = 0; j < h; j++)
            {
                // Element [j, i] of the input moves to [i, j]. A 2×3 input gives a 3×2 result, and
                // an empty array gives an empty one.
                result[i, j] = matrix[j, i];
            }
        }

        return result;
    }
}
