// The APL host's part: warm up, create the engine and print what Eval returns for each argument.
using WELROFEN.REngineNet;

var warmUp = new WarmUp();
warmUp.Start();
while (!warmUp.IsReady())
    Thread.Sleep(50);
Console.WriteLine($"Warm-up: {warmUp.Milliseconds()} ms {warmUp.Error()}");

var r = new REngineNet();
foreach (var command in args)
{
    try
    {
        Console.WriteLine($"{command}: {Show(r.Eval(command))}");
    }
    catch (Exception ex)
    {
        Console.WriteLine($"{command}: {ex.Message}");
    }
}

// A 2-D result is [column, row]: one printed line per column.
static string Show(object? value) => value switch
{
    null => "(null)",
    Array { Rank: 2 } table => string.Join("", Enumerable.Range(0, table.GetLength(0)).Select(c =>
        "\n  " + string.Join("  ", Enumerable.Range(0, table.GetLength(1)).Select(r => table.GetValue(c, r))))),
    Array list => string.Join(" ", list.Cast<object>()),
    _ => value.ToString()!,
};
