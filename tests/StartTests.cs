/*
 * Drives LauncherForm, LauncherConfig and ManifestSignature. The form tests write a launcher.ini
 * that points at a closed port or at a Site server, show the form, and pump messages until a
 * status label or a button state appears. The last two tests round-trip LauncherConfig through
 * Save and Load, and check ManifestSignature against keys made in the test.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using Xunit;

public class StartTests
{
    [Fact]
    public void StartWithUnreachableServerSaysSoAndDisablesInstall()
    {
        // Binding to port 0 and stopping at once gives a loopback port that nothing listens on, so
        // the manifest request is refused.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int closedPort = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        string dir = Site.Temp();
        File.WriteAllText(Path.Combine(dir, "launcher.ini"), "manifest_url = http://127.0.0.1:" + closedPort + "/manifest.json\n");

        using (var form = new LauncherForm(LauncherConfig.Load(Path.Combine(dir, "launcher.ini")), dir))
        {
            form.Show();
            Assert.True(Site.PumpUntil(() => form.Controls.OfType<Label>().Any(l => l.Text.Contains("cannot reach update server"))));
            Assert.False(form.Controls.OfType<Button>().Single(b => b.Text == "INSTALL").Enabled);
        }
        Directory.Delete(dir, true);
    }

    [Fact]
    public void PlayAfterAFailedUpdateChecksOnceAndThenStartsTheGame()
    {
        using (Site s = UpdaterTests.NewSite())
        {
            var files = new List<FileEntry> { s.Serve("system/L2.exe", "client exe", true) };
            s.InstallAll(files);
            files.Add(s.Serve("gone.dat", "not served"));
            // Version 2 lists gone.dat but its served copy is deleted, so each update check
            // against version 2 fails while the installed exe still matches.
            File.Delete(Path.Combine(s.Served, "files", "gone.dat"));
            s.Publish("2", files);
            string ini = Path.Combine(s.Install, "launcher.ini");
            File.WriteAllText(ini, "manifest_url = http://127.0.0.1:" + s.Port + "/manifest.json\n");

            using (var form = new LauncherForm(LauncherConfig.Load(ini), s.Install))
            {
                form.Show();
                Button play = null;
                // Holds once a label starts with the given text and an enabled PLAY button exists,
                // keeping that button for the next click.
                Func<string, bool> settled = text => form.Controls.OfType<Label>().Any(l => l.Text.StartsWith(text)) &&
                    (play = form.Controls.OfType<Button>().FirstOrDefault(b => b.Text == "PLAY" && b.Enabled)) != null;
                Assert.True(Site.PumpUntil(() => settled("Update check failed")));
                // The first click must end in the same failed-check state. The second must get
                // past the check and reach either a running game or a start error.
                play.PerformClick();
                Assert.True(Site.PumpUntil(() => settled("Update check failed")));
                play.PerformClick();
                Assert.True(Site.PumpUntil(() => form.Controls.OfType<Label>().Any(l => l.Text.StartsWith("Game running") || l.Text.StartsWith("Cannot start game"))));
            }
        }
    }

    [Fact]
    public void SavedInstallFolderComesBackAtTheNextStart()
    {
        string dir = Site.Temp(), ini = Path.Combine(dir, "launcher.ini");
        LauncherConfig cfg = LauncherConfig.Load(ini);
        // Without an ini file Load keeps the defaults, so the install root falls back to the
        // folder passed in.
        Assert.Equal(dir, LauncherConfig.ResolveInstallRoot(cfg, dir));

        cfg.installDir = "/games/l2";
        cfg.discordAppId = "123";
        // Save writes every key, so after Load both the changed keys and the untouched defaults,
        // including the empty signature_url, come back.
        cfg.Save(ini);
        LauncherConfig again = LauncherConfig.Load(ini);
        Assert.Equal("/games/l2", LauncherConfig.ResolveInstallRoot(again, dir));
        Assert.Equal("123", again.discordAppId);
        Assert.Equal(cfg.manifestUrl, again.manifestUrl);
        Assert.Equal("system/L2.exe", again.gameExe);
        Assert.Equal("", again.signatureUrl);
        Directory.Delete(dir, true);
    }

    [Fact]
    public void OnlyTheTrustedKeysSignatureOverTheExactBytesVerifies()
    {
        var key = new RSACryptoServiceProvider(2048);
        byte[] data = Encoding.UTF8.GetBytes("{\"version\":\"1\",\"files\":[]}");
        byte[] sig = key.SignData(data, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        try
        {
            ManifestSignature.KeyXml = key.ToXmlString(false);
            Assert.True(ManifestSignature.Verify(data, sig));

            byte[] changed = (byte[])data.Clone();
            // One flipped bit in the fourth byte is enough to fail the check.
            changed[3] ^= 1;
            Assert.False(ManifestSignature.Verify(changed, sig));
            Assert.False(ManifestSignature.Verify(data, new byte[] { 1, 2, 3 }));

            // A signature made by one key must not verify under another public key.
            ManifestSignature.KeyXml = new RSACryptoServiceProvider(2048).ToXmlString(false);
            Assert.False(ManifestSignature.Verify(data, sig));
        }
        finally { ManifestSignature.KeyXml = ManifestKey.PublicKeyXml; }
        // Once ManifestKey's key is back in place, the test key's signature fails.
        Assert.False(ManifestSignature.Verify(data, sig));
    }
}
