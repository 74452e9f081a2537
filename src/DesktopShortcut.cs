/*
 * Creates or refreshes a desktop shortcut to exe through the WScript.Shell COM object, reached by
 * late-bound reflection calls. Ensure builds the .lnk path and asks the shell for a shortcut
 * object. If the file already exists and its target equals exe, it is left untouched; otherwise
 * target, working folder, icon and description are written and saved.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

public static class DesktopShortcut
{
    /// <summary>
    /// Makes sure the desktop has an L2Elnedex.lnk that starts exe in root. Every failure is
    /// logged and never thrown to the caller.
    /// </summary>
    public static void Ensure(string root, string exe)
    {
        try
        {
            string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            // When the desktop folder cannot be resolved the method returns without logging
            // anything.
            if (string.IsNullOrEmpty(desktop)) return;
            string lnk = Path.Combine(desktop, "L2Elnedex.lnk");

            Type shellType = Type.GetTypeFromProgID("WScript.Shell");
            // If the WScript.Shell ProgID is not registered, there is nothing to create and the
            // method returns silently.
            if (shellType == null) return;
            object shell = Activator.CreateInstance(shellType);
            try
            {
                // CreateShortcut also opens an existing .lnk, so reading TargetPath below returns
                // the target already stored in that file.
                object shortcut = shellType.InvokeMember("CreateShortcut",
                    System.Reflection.BindingFlags.InvokeMethod, null, shell, new object[] { lnk });
                Type t = shortcut.GetType();

                // Réécrit seulement si absent ou s'il ne pointe pas sur cet exe
                if (File.Exists(lnk))
                {
                    string cur = null;
                    try { cur = (string)t.InvokeMember("TargetPath", System.Reflection.BindingFlags.GetProperty, null, shortcut, null); }
                    catch { }
                    // Case is ignored, so "C:\Game\L2.exe" and "c:\game\l2.exe" count as the same
                    // target. A null cur from a failed read never equals a non-null exe, so the
                    // shortcut is rewritten.
                    if (string.Equals(cur, exe, StringComparison.OrdinalIgnoreCase))
                    {
                        Marshal.ReleaseComObject(shortcut);
                        return;
                    }
                }

                t.InvokeMember("TargetPath", System.Reflection.BindingFlags.SetProperty, null, shortcut, new object[] { exe });
                t.InvokeMember("WorkingDirectory", System.Reflection.BindingFlags.SetProperty, null, shortcut, new object[] { root });
                // The ",0" suffix selects the first icon embedded in exe.
                t.InvokeMember("IconLocation", System.Reflection.BindingFlags.SetProperty, null, shortcut, new object[] { exe + ",0" });
                t.InvokeMember("Description", System.Reflection.BindingFlags.SetProperty, null, shortcut, new object[] { "L2Elnedex" });
                t.InvokeMember("Save", System.Reflection.BindingFlags.InvokeMethod, null, shortcut, null);
                Marshal.ReleaseComObject(shortcut);
            }
            finally
            {
                // The finally releases the shell object on the early return and on exceptions as
                // well.
                Marshal.ReleaseComObject(shell);
            }
            Logger.Write("Desktop shortcut created: " + lnk);
        }
        catch (Exception ex)
        {
            Logger.Write("Desktop shortcut failed: " + ex.Message);
        }
    }
}
