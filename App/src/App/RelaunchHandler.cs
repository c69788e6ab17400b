namespace App;

/// <summary>
/// Starts another copy of the program with one extra argument (LayoutChecks.RelaunchSibling).
/// </summary>
internal delegate bool RelaunchHandler(string extraArg);
