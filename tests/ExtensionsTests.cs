/*
 * Tests the extension methods that shape R results for APL. These cover assignment detection on
 * command text, conversion of evaluated values by their shape, the matrix helpers, joining
 * exception messages and mapping APL characters. Values come from the process's single R engine,
 * so each case evaluates its R code directly.
 */
using RDotNet;

namespace WELROFEN.REngineNet.Tests;

public class ExtensionsTests
{
    private static SymbolicExpression R(string command) => REngine.GetInstance().Evaluate(command);

    /// <summary>
    /// In these cases, a "$", a "." or a call before the "=" or "&lt;-" keeps the command from
    /// counting as an assignment.
    /// </summary>
    [Theory]
    [InlineData("x1 <- 5", true)]
    [InlineData("y = 2", true)]
    [InlineData("df$a = 1", false)]
    [InlineData("my.var <- 1", false)]
    [InlineData("mean(x = 1)", false)]
    [InlineData("mean(1:3)", false)]
    public void IsAssignmentLooksBeforeTheFirstMarker(string command, bool expected)
        => Assert.Equal(expected, command.IsAssignment());

    [Fact]
    public void ConvertEvalResFollowsTheShape()
    {
        // The command text wins over the shape.
        Assert.Equal(new[] { "1", "2" }, R("1:2").ConvertEvalRes("capture.output(1:2)"));
        // Whole numbers become int, others (and NA) stay double; a character matrix gives strings.
        Assert.Equal(new object[,] { { 3 }, { 2.5 } }, R("matrix(c(3, 2.5), 1)").ConvertEvalRes("m"));
        // NA in a numeric matrix becomes double.NaN.
        Assert.Equal(new object[,] { { 1 }, { double.NaN } }, R("matrix(c(1, NA), 1)").ConvertEvalRes("m"));
        // Unlike data-frame cells, character matrix cells keep their line feed here.
        Assert.Equal(new[,] { { "a\nb" } }, R("matrix('a\nb')").ConvertEvalRes("m"));
        // A data frame is [column, row] with the names first; string cells lose their line feeds.
        Assert.Equal(new object[,] { { "a", 1, 2 }, { "b", "uv", "w" } },
            R("data.frame(a = 1:2, b = c('u\nv', 'w'))").ConvertEvalRes("df"));
        // A plain vector keeps its doubles.
        Assert.Equal(new object[] { 3.0, 2.5 }, R("c(3, 2.5)").ConvertEvalRes("v"));
        // A function is neither a vector nor a frame, and the thrown message includes the "Stack
        // Trace:" section that MessageEx produces.
        var error = Assert.Throws<Exception>(() => R("mean").ConvertEvalRes("mean"));
        Assert.Contains("Stack Trace:", error.Message);
    }

    [Fact]
    public void MatrixHelpersTransposeAndJoin()
    {
        // R fills column-major, so with two rows the columns are (a, b) and (c\nd, e). ToStringMat
        // gives [column, row] with line feeds removed, hence { a, b } and { cd, e }.
        var strings = R("matrix(c('a', 'b', 'c\nd', 'e'), 2)").AsCharacterMatrix().ToStringMat();
        Assert.Equal(new[,] { { "a", "b" }, { "cd", "e" } }, strings);
        // An NA cell stays null.
        Assert.Equal(new string?[,] { { "a" }, { null } }, R("matrix(c('a', NA), 1)").AsCharacterMatrix().ToStringMat());
        // Transposing gives [row, column] back, and each row is joined with a tab after every
        // cell.
        Assert.Equal(new[] { "a\tcd\t", "b\te\t" }, strings.Transpose().ToStringList());
        Assert.Equal(new int[0, 0], new int[0, 0].Transpose());
        Assert.Equal(new[,] { { 1.0, 3.0 }, { 2.0, 4.5 } }, new object[,] { { 1, 2 }, { 3, 4.5 } }.ToDoubleMat());
        // A null cell makes ToStringList throw InvalidCastException.
        Assert.Throws<InvalidCastException>(() => new object[1, 1].ToStringList());
    }

    [Fact]
    public void MessageExJoinsInnerMessagesWithTheOuterTrace()
    {
        var ex = new Exception("A", new Exception("B", new Exception("C")));
        // Messages are joined from the outermost to the innermost with carriage returns, then the
        // outer stack trace follows, which is empty here because nothing was thrown.
        Assert.Equal("A\rB\rC\rStack Trace:\r", ex.MessageEx());
    }

    [Fact]
    public void ConvertAplCharsMapsGlyphsAndDropsLineFeeds()
    {
        // The arrow, the quad and the high minus map to the single codes in the expected string,
        // CR LF loses its LF, and ~ and ^ pass through unchanged.
        var converted = "r←'R' ⎕wi 'XEval'\r\n¯1 ~ ^".ConvertAPLChars();
        Assert.Equal("r\u0006'R' \u2022wi 'XEval'\r\u00FD1 ~ ^", converted);
    }
}
