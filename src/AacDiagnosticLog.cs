using System;
using System.IO;

namespace CyvoBex;

/// <summary>
/// Persistent diagnostic log of the AAC engine: one line per call, under the local application
/// data folder. Calls come from several threads at once and never throw.
/// </summary>
public static class AacDiagnosticLog
{
    private static readonly object WriteLock = new();

    public static string FilePath { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "SolviRia",
        "Encoder",
        "Logs",
        "AacEncoder.log");

    public static void Write(string category, string message)
    {
        try
        {
            string line =
                $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{category}] {message}{Environment.NewLine}";

            lock (WriteLock)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
                File.AppendAllText(FilePath, line);
            }
        }
        catch
        {
            // Logging must never break the audio path.
        }
    }
}
