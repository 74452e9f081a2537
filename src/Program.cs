using System;
using System.IO;
using System.Windows.Forms;

static class Program
{
    /// <summary>Loads launcher.ini from the exe's folder and runs the main window.</summary>
    [STAThread]
    static void Main()
    {
        string root = Path.GetDirectoryName(Application.ExecutablePath);
        Application.Run(new LauncherForm(LauncherConfig.Load(Path.Combine(root, "launcher.ini")), root));
    }
}
