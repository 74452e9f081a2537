using System;
using System.Diagnostics;
using System.IO;

/// <summary>
/// Détecte si le client du jeu de CETTE installation est déjà lancé. Le nom du process
/// seul n'est pas un identifiant fiable : il faut vérifier que le chemin du process
/// appartient bien à cette installation.
/// </summary>
public static class GameLocator
{
    public static bool IsRunning(string root, string gameExe)
    {
        // gameExe is relative to root and may use '/'. Example: root C:\Games\L2 and gameExe
        // system/L2.exe give systemDir C:\Games\L2\system.
        string systemDir = Path.GetDirectoryName(Path.Combine(root, gameExe.Replace('/', '\\')));
        string bin = Path.Combine(systemDir, "L2.bin");

        bool anyNamed = false;
        // Process names carry no ".exe", so "L2.bin" matches an image named L2.bin.
        foreach (var name in new[] { "L2.bin", "L2" })
        {
            Process[] procs;
            try { procs = Process.GetProcessesByName(name); }
            catch { continue; }
            foreach (var p in procs)
            {
                try
                {
                    string path = p.MainModule.FileName;
                    if (!string.IsNullOrEmpty(path))
                    {
                        // Le chemin doit correspondre à un exécutable de cette installation.
                        if (string.Equals(path, bin, StringComparison.OrdinalIgnoreCase)) return true;
                        // For the name "L2" this is systemDir\L2.exe. For "L2.bin" it builds
                        // L2.bin.exe.
                        if (string.Equals(path, Path.Combine(systemDir, name + ".exe"), StringComparison.OrdinalIgnoreCase)) return true;
                        // A readable path outside this install rules the process out, and it is
                        // not counted as unknown.
                        continue;
                    }
                }
                catch { /* on n'a pas pu lire le chemin du module */ }
                anyNamed = true; // process L2*, chemin illisible (inconnu)
            }
        }
        // Seuls des process L2* avec chemin illisible : preuve indirecte suffisante si
        // l'install existe. Sinon : inconnu -> non.
        if (anyNamed && File.Exists(bin)) return true;
        return false;
    }

    /// <summary>
    /// Vrai si un L2.bin de notre install existe en mémoire (ne vérifie pas qu'il
    /// répond). Un chemin vide ou illisible est considéré comme le nôtre.
    /// </summary>
    public static bool IsBinRunning(string root, string gameExe)
    {
        // Same folder derivation as IsRunning, but only processes named L2.bin are counted.
        string systemDir = Path.GetDirectoryName(Path.Combine(root, gameExe.Replace('/', '\\')));
        string bin = Path.Combine(systemDir, "L2.bin");
        Process[] procs;
        try { procs = Process.GetProcessesByName("L2.bin"); }
        catch { return false; }
        foreach (var p in procs)
        {
            try
            {
                string path = p.MainModule.FileName;
                if (string.IsNullOrEmpty(path)) return true;
                if (string.Equals(path, bin, StringComparison.OrdinalIgnoreCase)) return true;
            }
            catch { return true; /* on n'a pas pu lire le chemin : on suppose que c'est le nôtre */ }
        }
        return false;
    }
}
