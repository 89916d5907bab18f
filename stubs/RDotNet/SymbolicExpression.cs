/*
 * Part of the stand-in for the R.NET package (see REngine.cs): an R value copied out of R, with the
 * conversions that WELROFEN.REngineNet calls. Elements are double, int, bool or string, and NA is
 * null; a factor holds its labels. R matrices are column-major.
 */
using System.Globalization;

namespace RDotNet;

/// <summary>An R value, copied out of R.</summary>
public class SymbolicExpression
{
    private readonly int[] dim;
    private readonly string?[]? names;
    private readonly SymbolicExpression[]? columns;

    internal SymbolicExpression(object?[]? values, int[] dim, string?[]? names, SymbolicExpression[]? columns)
    {
        Values = values;
        this.dim = dim;
        this.names = names;
        this.columns = columns;
    }

    /// <summary>The elements; null for a value that is not a vector.</summary>
    internal object?[]? Values { get; }

    public bool IsDataFrame() => columns != null;

    public bool IsMatrix() => dim.Length == 2;

    public DynamicVector AsVector() => new(Elements());

    public CharacterVector AsCharacter() => new(Array.ConvertAll(Elements(), Text));

    public DataFrame AsDataFrame()
        => columns != null ? new(columns, names!) : throw new InvalidCastException("The R value is not a data frame");

    public NumericMatrix AsNumericMatrix()
        => new(Rows(), dim[1], Array.ConvertAll(Elements(), value => value switch
        {
            double number => number,
            int number => number,
            bool truth => truth ? 1 : 0,
            null => double.NaN,
            _ => throw new InvalidCastException($"'{value}' is not numeric"),
        }));

    public CharacterMatrix AsCharacterMatrix() => new(Rows(), dim[1], Array.ConvertAll(Elements(), Text));

    private int Rows() => IsMatrix() ? dim[0] : throw new InvalidCastException("The R value is not a matrix");

    private object?[] Elements() => Values ?? throw new InvalidCastException("The R value is not a vector");

    // As R's as.character: TRUE/FALSE, numbers in the invariant culture, NA stays NA.
    private static string Text(object? value) => value switch
    {
        null => null!,
        bool truth => truth ? "TRUE" : "FALSE",
        double number => number.ToString("R", CultureInfo.InvariantCulture),
        _ => Convert.ToString(value, CultureInfo.InvariantCulture)!,
    };
}

public class Vector<T>(T[] elements)
{
    public T[] ToArray() => (T[])elements.Clone();
}

public class DynamicVector(object?[] elements) : Vector<object>(elements!);

public class CharacterVector(string[] elements) : Vector<string>(elements);

public class Matrix<T>(int rows, int columns, T[] elements)
{
    public int RowCount => rows;
    public int ColumnCount => columns;
    public T this[int row, int column] => elements[row + column * rows];
}

public class NumericMatrix(int rows, int columns, double[] elements) : Matrix<double>(rows, columns, elements);

public class CharacterMatrix(int rows, int columns, string[] elements) : Matrix<string>(rows, columns, elements);

public class DataFrame(SymbolicExpression[] columns, string?[] names)
{
    public int ColumnCount => columns.Length;
    public int RowCount => columns.Length == 0 ? 0 : columns[0].Values!.Length;
    public string[] ColumnNames => names!;
    public object this[int row, int column] => columns[column].Values![row]!;
}
