/*
 * Exercises the session properties of REngineNet against a live R. These cover the objects in Ls
 * and LSStr, data-frame fields, the working folder, package, path and version details, dataset
 * loading, plot files and the leverage script. NewFolder gives each caller a fresh temporary
 * folder and is shared by the other test classes.
 */
namespace WELROFEN.REngineNet.Tests;

public class SessionTests
{
    internal static string NewFolder()
        => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;

    [Fact]
    public void StateReadsTheSession()
    {
        var r = new REngineNet();
        // Evaluate takes several commands in one call.
        r.Evaluate(new object[] { "x <- 1:10", "df <- data.frame(a = 1:3, b = c('u', 'v', 'w'))" });
        Assert.Contains("x", (object[])r.Ls);
        Assert.Contains("df", (object[])r.Ls);
        Assert.Contains((string[])r.LSStr, line => line.StartsWith("df :"));
        Assert.Equal(new[] { "a", "b" }, r.GetFields("df"));
        var folder = NewFolder();
        // WD accepts backslashes and gives back the forward-slash path.
        r.WD = folder.Replace('/', '\\');
        Assert.Equal(folder, r.WD);
        Assert.Contains("base", (object[])r.Libraries);
        // This assumes ggplot2 is installed in the R under test.
        Assert.Contains("ggplot2", (object[])r.InstalledPackages);
        Assert.NotEmpty((object[])r.LibPaths);
        Assert.StartsWith("R version", r.RVersion);
        Assert.True(File.Exists(Path.Combine(r.RPath, "R")));
        Assert.Equal(r.RHome, Path.GetDirectoryName(r.RPath));
        Assert.Equal("3.0.0.0", r.Version);
        Assert.EndsWith("WELROFEN.REngineNet.dll", r.AssemblyPath);
    }

    [Fact]
    public void DataSetsAreListedAndLoaded()
    {
        var r = new REngineNet();
        // Each DataSets line holds the package, name and title, each followed by a tab.
        Assert.Contains("datasets\tmtcars\tMotor Trend Car Road Tests\t", (string[])r.DataSets);
        var head = (object[,])r.GetDataSet("mtcars", "datasets", 3);
        Assert.Equal(new object[] { "mpg", 21.0, 21.0, 22.8 }, Enumerable.Range(0, 4).Select(i => head[0, i]));
        // The 11 columns of mtcars lie along the first dimension, which confirms the [column, row]
        // layout, while the second dimension holds the names plus 3 rows.
        Assert.Equal(11, head.GetLength(0));
        // A name that is not a plain R name is rejected with ArgumentException before it reaches
        // R, and the message quotes the name.
        var error = Assert.Throws<ArgumentException>(() => r.GetDataSet("mt cars; q()", "datasets", 3));
        Assert.Contains("'mt cars; q()'", error.Message);
    }

    [Fact]
    public void PlotsAreWrittenIntoWD()
    {
        var r = new REngineNet();
        r.WD = NewFolder();
        // The pixel size is the inch size times the dpi: 5 × 96 = 480 and 4 × 96 = 384. A command
        // that draws nothing returns 0.
        Assert.Equal(1, r.EvalPlot("p1", "plot(1:10)", 5, 4, 12, 96));
        Assert.Equal((480, 384), Size("p1.png"));
        Assert.Equal(0, r.EvalPlot("p0", "x <- 1", 5, 4, 12, 96));
        r.InitGGPlot();
        // At 50 dpi the sizes 6 and 3 give a PNG of 300 by 150 pixels.
        Assert.Equal(1, r.EvalGGPlot("g1", new object[] { "ggplot(mtcars, aes(wt, mpg)) +", "geom_point()" }, 3, 6, 12, 50));
        Assert.Equal((300, 150), Size("g1.png"));

        (int, int) Size(string file)
        {
            var header = File.ReadAllBytes(Path.Combine(r.WD, file));
            // A PNG header stores the width in bytes 16 to 19 and the height in bytes 20 to 23,
            // big-endian. Reading the low two bytes is enough for sizes below 65536.
            return (header[18] << 8 | header[19], header[22] << 8 | header[23]);
        }
    }

    [Fact]
    public void RunLeverageRReturnsAMatrixFromTheData()
    {
        var data = NewFolder();
        File.WriteAllLines(Path.Combine(data, "in.csv"), ["x,y", "1,2.1", "2,3.9", "3,6.2", "4,8.1", "5,9.8", "6,12.3"]);
        // The tools folder is the stubs folder, four levels up from the test output.
        var tools = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../stubs"));
        var result = new REngineNet().RunLeverageR(data, tools, "in.csv", "y ~ x", 2, 3);
        Assert.Equal((2, 3), (result.GetLength(0), result.GetLength(1)));
        // Hat values of a fit with an intercept on n rows lie between 1/n and 1, so six rows give
        // a lower bound of 1/6.
        Assert.All(result.Cast<double>(), h => Assert.InRange(h, 1.0 / 6, 1.0));
    }
}
