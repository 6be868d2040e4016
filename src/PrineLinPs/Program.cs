using Microsoft.PowerShell;

namespace PrineLin.Ps;

/// <summary>
/// Hosts the PowerShell console inside this process; no separate shell is spawned.
/// </summary>
internal static class Program
{
    /// <summary>
    /// Returns the shell's exit code as the process exit code.
    /// </summary>
    private static int Main(string[] args)
    {
        // Invoke PowerShell directly in-process via UnmanagedPSEntry.
        return UnmanagedPSEntry.Start(args, args.Length);
    }
}
