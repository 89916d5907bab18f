/*
 * Holds one process-wide lock object and writes a plain-text report to the temp directory when an
 * engine instance cannot be created.
 */
using System.Threading;

namespace WELROFEN.REngineNet;

/// <summary>
/// Process-wide state used while creating an R engine instance, and a
/// diagnostic log for creation failures.
/// </summary>
internal static class CreateGuard
{
    internal static readonly object CreateGate = new();

    /// <summary>
    /// Recomputed on every read. For an assembly named Engine this is Engine.CreateError.txt in the
    /// user's temp path.
    /// </summary>
    internal static string CreateErrorFile =>
        Path.Combine(Path.GetTempPath(), typeof(CreateGuard).Assembly.GetName().Name + ".CreateError.txt");

    // Writing the diagnostic is best effort: any failure to write is ignored.
    internal static void LogCreateError(Exception? ex)
    {
        try
        {
            // WriteAllText replaces the file, so only the latest failure is kept. A null ex leaves
            // the exception section blank.
            File.WriteAllText(CreateErrorFile,
                $"{DateTime.Now:yyyy-MM-dd HH:mm:ss}  " +
                $"{typeof(CreateGuard).Assembly.GetName().Name} " +
                $"{typeof(CreateGuard).Assembly.GetName().Version} could not be created" +
                $"{Environment.NewLine}Thread: {Thread.CurrentThread.Name ?? "(the caller's thread)"}" +
                $"{Environment.NewLine}Dll: {typeof(CreateGuard).Assembly.Location}{Environment.NewLine}" +
                $"{Environment.NewLine}{ex}{Environment.NewLine}");
        }
        catch (Exception)
        {
        }
    }
}
