using System;
using System.IO;

/// <summary>Appends time-stamped lines to launcher.log beside the exe. Safe from any thread; never throws.</summary>
public static class Logger
{
    static readonly object Sync = new object();
    static readonly string LogFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "launcher.log");

    public static void Write(string line)
    {
        try
        {
            lock (Sync)
                File.AppendAllText(LogFile, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + line + Environment.NewLine);
        }
        catch { }
    }
}
