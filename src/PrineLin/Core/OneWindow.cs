using System.Threading;

namespace PrineLin.Core;

/// <summary>One window at a time: a named mutex held for the life of the process.</summary>
public static class OneWindow
{
    private static Mutex? _held;

    /// <summary>False when another window holds the name.</summary>
    public static bool Claim(string name)
    {
        var mutex = new Mutex(false, name);
        try
        {
            if (!mutex.WaitOne(0)) { mutex.Dispose(); return false; }
        }
        catch (AbandonedMutexException)
        {
            // The window that held it ended without letting go: it is ours now.
        }
        _held = mutex;
        return true;
    }
}
