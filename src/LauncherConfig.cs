using System.IO;

/// <summary>
/// Settings read from launcher.ini, one "key = value" per line. A missing file or key keeps the
/// default, so no field is ever null.
/// </summary>
public class LauncherConfig
{
    public string manifestUrl = "https://updates.example/launcher/manifest.json";
    // Empty lets Updater take signature.json from the manifest's folder.
    public string signatureUrl = "";
    public string gameExe = "system/L2.exe";
    // Empty until the player chooses an install folder; the game then lives beside the exe.
    public string installDir = "";
    public string discordAppId = "";
    public string discordLargeImage = "";
    public string discordInvite = "";
    public string facebook = "";
    public string forum = "";
    public string website = "";

    public static LauncherConfig Load(string path)
    {
        LauncherConfig cfg = new LauncherConfig();
        if (!File.Exists(path)) return cfg;
        foreach (string line in File.ReadAllLines(path))
        {
            int eq = line.IndexOf('=');
            if (eq <= 0) continue;
            string value = line.Substring(eq + 1).Trim();
            switch (line.Substring(0, eq).Trim())
            {
                case "manifest_url": cfg.manifestUrl = value; break;
                case "signature_url": cfg.signatureUrl = value; break;
                case "game_exe": cfg.gameExe = value; break;
                case "install_dir": cfg.installDir = value; break;
                case "discord_app_id": cfg.discordAppId = value; break;
                case "discord_large_image": cfg.discordLargeImage = value; break;
                case "discord_invite": cfg.discordInvite = value; break;
                case "facebook": cfg.facebook = value; break;
                case "forum": cfg.forum = value; break;
                case "website": cfg.website = value; break;
            }
        }
        return cfg;
    }

    public void Save(string path)
    {
        File.WriteAllLines(path, new[]
        {
            "manifest_url = " + manifestUrl,
            "signature_url = " + signatureUrl,
            "game_exe = " + gameExe,
            "install_dir = " + installDir,
            "discord_app_id = " + discordAppId,
            "discord_large_image = " + discordLargeImage,
            "discord_invite = " + discordInvite,
            "facebook = " + facebook,
            "forum = " + forum,
            "website = " + website
        });
    }

    /// <summary>The game's folder: install_dir once one was chosen, else the exe's folder (root).</summary>
    public static string ResolveInstallRoot(LauncherConfig cfg, string root)
    {
        return string.IsNullOrEmpty(cfg.installDir) ? root : cfg.installDir;
    }
}
