/*
 * Runs Updater against a Site whose manifests are signed by a key made for each test. NewSite puts
 * that key into ManifestSignature before the server starts, and Site.Dispose puts ManifestKey's
 * key back. Most tests install version 1 with InstallAll, change files on the server or on disk,
 * and publish a new version. A fresh Updater then runs, Run(true) as INSTALL and repair do or
 * Run(false) as an update, and the files under the install folder are read back.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using Xunit;

public class UpdaterTests
{
    internal static Site NewSite()
    {
        var key = new RSACryptoServiceProvider(2048);
        ManifestSignature.KeyXml = key.ToXmlString(false);
        return new Site(key);
    }

    /// <summary>
    /// A critical exe, a 300000-byte data file and a small readme that later tests change.
    /// </summary>
    static List<FileEntry> Game(Site s)
    {
        return new List<FileEntry>
        {
            s.Serve("system/L2.exe", "client exe", true),
            s.Serve("system/data/a.dat", new string('a', 300000)),
            s.Serve("readme.txt", "readme v1"),
        };
    }

    [Fact]
    public void InstallPutsEveryFileAndDefaultInPlace()
    {
        using (Site s = NewSite())
        {
            List<FileEntry> files = Game(s);
            FileEntry ini = s.Serve("system/l2.ini", "defaults");
            s.Publish("1", files, new List<FileEntry> { ini });
            Updater u = s.NewUpdater();
            string err;
            Assert.True(u.LoadSignedManifest(out err), err);
            // On an empty folder BuildPlan(true) lists every file and default: 10 + 300000 + 9 + 8
            // = 300027 bytes.
            Assert.Equal(files.Sum(f => f.size) + ini.size, u.BuildPlan(true).Sum(f => f.size));

            int reports = 0;
            u.Progress += p => Interlocked.Increment(ref reports);
            Assert.True(u.Run(true, out err), err);
            foreach (FileEntry f in files)
                Assert.Equal(f.sha256, Updater.HashFile(s.Local(f.path)));
            Assert.Equal("defaults", File.ReadAllText(s.Local("system/l2.ini")));
            Assert.True(reports > 0);
            Assert.True(File.Exists(u.CacheFile));
            // Run also leaves the cache file and a copy of the manifest under .l2launcher.
            Assert.True(File.Exists(s.Local(".l2launcher/manifest.last.json")));
        }
    }

    static Updater InstallThenUpdateReadme(Site s, List<string> texts)
    {
        List<FileEntry> files = Game(s);
        s.InstallAll(files);
        // Only readme.txt differs between versions 1 and 2.
        files[2] = s.Serve("readme.txt", "readme v2");
        s.Publish("2", files);
        Updater u = s.NewUpdater();
        u.Progress += p => { lock (texts) texts.Add(p.Text); };
        string err;
        Assert.True(u.Run(false, out err), err);
        return u;
    }

    [Fact]
    public void UpdateDownloadsTheChangedFileAloneAndBacksUpTheOldCopy()
    {
        using (Site s = NewSite())
        {
            var texts = new List<string>();
            Updater u = InstallThenUpdateReadme(s, texts);
            // One file gives many Downloading reports, hence Distinct. Only readme.txt may appear,
            // and Run(false) must report no Verifying step.
            Assert.Equal(new[] { "Downloading readme.txt" }, texts.Where(t => t.StartsWith("Downloading")).Distinct());
            Assert.DoesNotContain(texts, t => t.StartsWith("Verifying"));
            Assert.Equal("readme v2", File.ReadAllText(s.Local("readme.txt")));
            // The replaced copy is kept under BackupDir at its relative path.
            Assert.Equal("readme v1", File.ReadAllText(Path.Combine(u.BackupDir, "readme.txt")));
        }
    }

    [Fact]
    public void RollbackRestoresTheCopiesFromBeforeTheLastUpdateAloneAndDropsTheCache()
    {
        using (Site s = NewSite())
        {
            InstallThenUpdateReadme(s, new List<string>());
            List<FileEntry> files = Game(s);
            // Version 3 changes a.dat and keeps readme v2, so only a.dat is replaced and backed up
            // in this run.
            files[1] = s.Serve("system/data/a.dat", new string('b', 300000));
            files[2] = s.Serve("readme.txt", "readme v2");
            s.Publish("3", files);
            Updater u = s.NewUpdater();
            string err;
            Assert.True(u.Run(false, out err), err);
            Assert.True(u.HasBackup());
            // One file is restored: a.dat goes back to its "a" content, readme stays at v2, and
            // the cache file is removed.
            Assert.Equal(1, u.Rollback());
            Assert.Equal(new string('a', 300000), File.ReadAllText(s.Local("system/data/a.dat")));
            Assert.Equal("readme v2", File.ReadAllText(s.Local("readme.txt")));
            Assert.False(File.Exists(u.CacheFile));
        }
    }

    [Fact]
    public void RepairFindsAFileChangedToTheSameSize()
    {
        using (Site s = NewSite())
        {
            s.InstallAll(Game(s));
            // "readme XX" has the same 9 characters as "readme v1", so only a hash finds the
            // change, and Run(true) must bring v1 back.
            File.WriteAllText(s.Local("readme.txt"), "readme XX");
            string err;
            Assert.True(s.NewUpdater().Run(true, out err), err);
            Assert.Equal("readme v1", File.ReadAllText(s.Local("readme.txt")));
        }
    }

    [Fact]
    public void PartialDownloadIsResumedWithARange()
    {
        using (Site s = NewSite())
        {
            List<FileEntry> files = Game(s);
            s.Publish("1", files);
            Directory.CreateDirectory(s.Local("system/data"));
            // A 100000-byte a.dat.l2tmp is written as if a download had stopped there. Run must
            // continue it with a Range request, which the server answers with status 206.
            File.WriteAllText(s.Local("system/data/a.dat.l2tmp"), new string('a', 100000));
            string err;
            Assert.True(s.NewUpdater().Run(true, out err), err);
            Assert.Equal(files[1].sha256, Updater.HashFile(s.Local("system/data/a.dat")));
            Assert.True(s.Logged("/files/system/data/a.dat HTTP/1.1\" 206"));
        }
    }

    [Fact]
    public void PauseHoldsTheWorkersUntilResume()
    {
        using (Site s = NewSite())
        {
            var files = Enumerable.Range(0, 9).Select(i => s.Serve("f" + i + ".dat", new string('x', 1000 + i))).ToList();
            s.Publish("1", files);
            Updater u = s.NewUpdater();
            int pauses = 0;
            // The first Downloading report pauses the updater from inside the handler; the counter
            // keeps later reports from pausing again.
            u.Progress += p => { if (p.Text.StartsWith("Downloading") && Interlocked.Increment(ref pauses) == 1) u.Pause(); };
            bool ok = false;
            string err = null;
            var run = new Thread(() => ok = u.Run(true, out err));
            run.Start();
            Assert.True(SpinWait.SpinUntil(() => u.Paused, 20000));
            // Run must still be blocked 1.5 s later, with at least one file not yet written.
            Assert.False(run.Join(1500));
            Assert.Contains(files, f => !File.Exists(s.Local(f.path)));
            u.Resume();
            Assert.True(run.Join(20000));
            Assert.True(ok, err);
            Assert.All(files, f => Assert.True(File.Exists(s.Local(f.path))));
        }
    }

    [Fact]
    public void ChecksBeforePlayNameMissingDefaultsAndBadCriticalFiles()
    {
        using (Site s = NewSite())
        {
            s.InstallAll(Game(s), new List<FileEntry> { s.Serve("system/l2.ini", "defaults") });
            Updater u = s.NewUpdater();
            string err;
            Assert.True(u.LoadSignedManifest(out err), err);
            // Both checks return null when all is in place, else a text naming the problem.
            Assert.Null(u.CheckMissingDefaults());
            Assert.Null(u.CheckCriticalFiles());

            File.Delete(s.Local("system/l2.ini"));
            Assert.Equal("system/l2.ini", u.CheckMissingDefaults());
            string exe = s.Local("system/L2.exe");
            // "client EXE" keeps the 10-character size but not the hash. "client exe!" is 11
            // characters and fails on size. A deleted exe is reported missing.
            File.WriteAllText(exe, "client EXE");
            Assert.Equal("system/L2.exe was modified", u.CheckCriticalFiles());
            File.WriteAllText(exe, "client exe!");
            Assert.Equal("system/L2.exe has the wrong size", u.CheckCriticalFiles());
            File.Delete(exe);
            Assert.Equal("system/L2.exe is missing", u.CheckCriticalFiles());
        }
    }

    [Fact]
    public void LauncherUpdateDownloadsTheFileTheManifestNames()
    {
        using (Site s = NewSite())
        {
            FileEntry exe = s.Serve("Launcher.exe", "new launcher");
            s.Publish("1", Game(s), null, new LauncherInfo { url = "http://127.0.0.1:" + s.Port + "/files/Launcher.exe", sha256 = exe.sha256 });
            Updater u = s.NewUpdater();
            string err;
            Assert.True(u.LoadSignedManifest(out err), err);
            string tmp = s.Local("Launcher.exe.new");
            // The downloaded launcher is checked here against the manifest's hash.
            u.DownloadFile(u.Manifest.launcher.url, tmp);
            Assert.Equal(u.Manifest.launcher.sha256, Updater.HashFile(tmp));
        }
    }

    [Fact]
    public void ManifestChangedAfterSigningIsRefusedAndNothingChanges()
    {
        using (Site s = NewSite())
        {
            s.Publish("1", Game(s));
            string path = Path.Combine(s.Served, "manifest.json");
            // Editing the version after signing changes the bytes. Run must fail on the signature
            // before writing anything, leaving only an empty .l2launcher folder.
            File.WriteAllText(path, File.ReadAllText(path).Replace("\"1\"", "\"2\""));
            string err;
            Assert.False(s.NewUpdater().Run(true, out err));
            Assert.Contains("signature is invalid", err);
            Assert.Equal(new[] { ".l2launcher" }, Directory.GetFileSystemEntries(s.Install).Select(Path.GetFileName));
            Assert.Empty(Directory.GetFiles(s.Local(".l2launcher")));
        }
    }

    [Fact]
    public void FileThatNeverMatchesItsHashFailsAndKeepsTheInstalledCopy()
    {
        using (Site s = NewSite())
        {
            List<FileEntry> files = Game(s);
            s.InstallAll(files);
            files[2] = s.Serve("readme.txt", "readme v2");
            // The manifest holds the hash of "readme v2", but the server sends other bytes, so the
            // download never matches and v1 is kept.
            File.WriteAllText(Path.Combine(s.Served, "files", "readme.txt"), "tampered");
            s.Publish("2", files);
            string err;
            Assert.False(s.NewUpdater().Run(false, out err));
            Assert.Equal("Checksum mismatch for readme.txt", err);
            Assert.Equal("readme v1", File.ReadAllText(s.Local("readme.txt")));
        }
    }

    [Fact]
    public void UnsafePathsAreNeverWritten()
    {
        using (Site s = NewSite())
        {
            string outside = Path.Combine(Path.GetDirectoryName(s.Install), Path.GetFileName(s.Install) + "-escape.txt");
            var bad = new List<FileEntry>();
            // A parent-relative path, a Unix absolute path and a drive-letter path are all
            // skipped. The install still succeeds, with nothing but .l2launcher written.
            foreach (string p in new[] { "../" + Path.GetFileName(outside), "/tmp/abs.txt", "C:/win.txt" })
            {
                FileEntry e = s.Serve("x.txt", "bad");
                e.path = p;
                bad.Add(e);
            }
            s.InstallAll(bad);
            Assert.False(File.Exists(outside));
            Assert.False(File.Exists("/tmp/abs.txt"));
            Assert.Equal(new[] { ".l2launcher" }, Directory.GetFileSystemEntries(s.Install).Select(Path.GetFileName));
        }
    }
}
