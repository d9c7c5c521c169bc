/*
 * Stand-in for the game's ZLog: not the real game, only what the stand-ins call. Writes the game's
 * own log lines to System.Console.Out, marked by level.
 */
using System;

/// <summary>The game's log.</summary>
public static class ZLog {
    public static void Log(object o) { System.Console.Out.WriteLine("[Game   ] " + o); }
    public static void LogWarning(object o) { System.Console.Out.WriteLine("[Game W ] " + o); }
    public static void LogError(object o) { System.Console.Out.WriteLine("[Game E ] " + o); }
}
