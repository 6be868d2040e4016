namespace PrineLin.Core;

/// <summary>A badge above the paths: its text, its tooltip, and whether it warns.</summary>
public sealed record Badge(string Text, string Tip, bool Warn = false);
