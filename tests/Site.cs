using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// The verifier's key is one static field, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// A served folder on stubs/update-server.py and an empty install folder. Manifests are signed with
/// the key that the test made and handed in; Dispose puts ManifestKey's key back in the verifier.
/// </summary>
sealed class Site : IDisposable
{
    public readonly string Served = Temp(), Install = Temp();
    public readonly int Port;
    readonly StringBuilder _requests = new StringBuilder();
    readonly RSACryptoServiceProvider _key;
    readonly Process _server;

    public Site(RSACryptoServiceProvider key)
    {
        _key = key;
        _server = StartStub("python3", Path.Combine(RepoRoot, "stubs", "update-server.py") + " " + Served + " 0");
        _server.ErrorDataReceived += (s, e) => { lock (_requests) _requests.AppendLine(e.Data); };
        _server.BeginErrorReadLine();
        Port = int.Parse(_server.StandardOutput.ReadLine());
    }

    /// <summary>True once the server's request log (a line per request, with its status) holds text.</summary>
    public bool Logged(string text)
    {
        return SpinWait.SpinUntil(() => { lock (_requests) return _requests.ToString().Contains(text); }, 5000);
    }

    public Updater NewUpdater() { return new Updater(Install, "http://127.0.0.1:" + Port + "/manifest.json", ""); }

    /// <summary>Puts content under files/ on the server and gives its manifest entry.</summary>
    public FileEntry Serve(string path, string content, bool critical = false)
    {
        string file = Path.Combine(Served, "files", path);
        Directory.CreateDirectory(Path.GetDirectoryName(file));
        File.WriteAllText(file, content);
        return new FileEntry { path = path, size = content.Length, sha256 = Updater.HashFile(file), critical = critical };
    }

    public void Publish(string version, List<FileEntry> files, List<FileEntry> defaults = null, LauncherInfo launcher = null)
    {
        var m = new Manifest { version = version, baseUrl = "http://127.0.0.1:" + Port + "/files/", files = files, defaults = defaults ?? new List<FileEntry>(), launcher = launcher };
        byte[] json = Encoding.UTF8.GetBytes(new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(m));
        File.WriteAllBytes(Path.Combine(Served, "manifest.json"), json);
        string sig = Convert.ToBase64String(_key.SignData(json, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
        File.WriteAllText(Path.Combine(Served, "signature.json"), "{\"sig\":\"" + sig + "\"}");
    }

    /// <summary>Publishes files as version 1 and installs them as INSTALL does.</summary>
    public void InstallAll(List<FileEntry> files, List<FileEntry> defaults = null)
    {
        Publish("1", files, defaults);
        string err;
        Assert.True(NewUpdater().Run(true, out err), err);
    }

    public string Local(string path) { return Path.Combine(Install, path); }

    public void Dispose()
    {
        ManifestSignature.KeyXml = ManifestKey.PublicKeyXml;
        try { _server.Kill(); } catch { }
        Directory.Delete(Served, true);
        Directory.Delete(Install, true);
    }

    public static string Temp()
    {
        string dir = Path.Combine(Path.GetTempPath(), "launcher-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    public static string RepoRoot
    {
        get
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(dir, "stubs"))) dir = Path.GetDirectoryName(dir.TrimEnd('/'));
            return dir;
        }
    }

    public static Process StartStub(string exe, string args)
    {
        var psi = new ProcessStartInfo(exe, args) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        return Process.Start(psi);
    }

    /// <summary>Pumps the window messages until done() holds or 30 s pass.</summary>
    public static bool PumpUntil(Func<bool> done)
    {
        var sw = Stopwatch.StartNew();
        while (!done() && sw.Elapsed.TotalSeconds < 30) { Application.DoEvents(); Thread.Sleep(20); }
        return done();
    }
}
