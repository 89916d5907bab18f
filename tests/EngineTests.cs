// R can be started only once in a process and is not thread-safe.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WELROFEN.REngineNet.Tests;

public class EngineTests
{
    [Fact]
    public void EvalConvertsResultsAndSurfacesErrors()
    {
        var r = new REngineNet();
        // An assignment gives null instead of a value.
        Assert.Null(r.Eval("x <- c(1, 2, 3)"));
        // The parts of an array are evaluated as one command, so the call to mean spans both
        // strings.
        Assert.Equal(new object[] { 2.0 }, r.Eval(new object[] { "mean(", "x)" }));
        // A data frame comes back as [column, row], with the column name in row zero.
        var frame = (object[,])r.Eval("head(mtcars, 3)");
        Assert.Equal(new object[] { "mpg", 21.0, 21.0, 22.8 }, Enumerable.Range(0, 4).Select(i => frame[0, i]));
        // A matrix of whole numbers comes back as ints.
        Assert.Equal(new object[,] { { 1, 2 }, { 3, 4 } }, r.Eval("matrix(1:4, 2)"));
        Assert.Equal(new[] { "[1] 1 2 3" }, r.Eval("capture.output(print(1:3))"));
        // An R error surfaces as an exception whose message is R's own text.
        var error = Assert.ThrowsAny<Exception>(() => r.Eval("stop('boom')"));
        Assert.Equal("boom", error.Message);
    }

    [Fact]
    public void WarmUpStartsTheEngine()
    {
        var warmUp = new WarmUp();
        warmUp.Start();
        // If the engine is not ready within sixty seconds, the wait ends and the next assert
        // fails.
        SpinWait.SpinUntil(warmUp.IsReady, 60000);
        Assert.True(warmUp.IsReady());
        Assert.True(warmUp.Milliseconds() >= 0);
        Assert.Equal("", warmUp.Error());
    }

    [Fact]
    public void EveryDocIsConvertedForApl()
    {
        var r = new REngineNet();
        var docs = typeof(IREngineNet).GetMethods().Where(m => m.Name.EndsWith("Doc")).ToList();
        // Exactly 36 interface methods end in "Doc", so adding or removing one changes this count.
        Assert.Equal(36, docs.Count);
        Assert.All(docs, doc =>
        {
            var text = (string)doc.Invoke(r, null)!;
            // Each text has three parts split by carriage returns, with no line feed or APL glyph
            // left after conversion.
            Assert.Equal(3, text.Split("\r").Length);
            Assert.DoesNotContain('\n', text);
            Assert.DoesNotContain('←', text);
            Assert.DoesNotContain('⎕', text);
        });
        Assert.StartsWith("object Eval(object command)\r", r.EvalDoc());
    }
}
