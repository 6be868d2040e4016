using System.IO;

namespace PrineLin.Core;

public static class Guard
{
    /// <summary>The window could not start: the exception with the time goes to logs/start-failed.log and to stderr.</summary>
    public static void StartFailed(Exception ex)
    {
        var text = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {ex}{Environment.NewLine}";
        try
        {
            Directory.CreateDirectory(Paths.Logs);
            File.AppendAllText(Path.Combine(Paths.Logs, "start-failed.log"), text);
        }
        catch { }
        try { Console.Error.Write(text); }
        catch { }
    }
}
