/*
 * Keeps a local install in line with a remote manifest. It downloads the manifest and a detached
 * signature and checks them before parsing anything. It then compares each listed file's size and
 * SHA-256 hash with the disk copy, using a hash cache keyed by path, size and write time so
 * unchanged files are not rehashed. Files that differ are downloaded with resume, retries and up
 * to six worker threads, and the old copy is backed up before each file is replaced. All workers
 * share the cache, the _sync lock and the pause gate. Manifest must be set by Run or
 * LoadSignedManifest before BuildPlan or the Check methods run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

/// <summary>SHA256-verified manifest update: resume, verified cache, retries, parallel downloads.</summary>
public class Updater
{
    public string Root;
    public string ManifestUrl;
    public string SignatureUrl;
    /// <summary>
    /// Assigned by Run or LoadSignedManifest. BuildPlan reads Manifest.files without a null check,
    /// so one of those two must succeed first.
    /// </summary>
    public Manifest Manifest;
    /// <summary>
    /// Raised from hashing and download worker threads, so handlers run on those threads and not on
    /// the caller's thread.
    /// </summary>
    public event Action<UpdateProgress> Progress;
    public event Action<string> Log;

    /// <summary>
    /// Verified hashes keyed "path|size|ticks" with forward slashes. The scan loop in BuildPlan
    /// reads it before any worker starts; the workers in BuildPlan and Apply write it only while
    /// holding _sync.
    /// </summary>
    private readonly Dictionary<string, string> _cache = new Dictionary<string, string>();
    private string _cacheFile;
    private string _backupDir;
    private string _lastManifest;          // last signed manifest
    private readonly object _sync = new object();
    /// <summary>
    /// Starts signalled. Pause resets it so every worker blocks at its next WaitOne, and Resume
    /// sets it again.
    /// </summary>
    private readonly ManualResetEvent _gate = new ManualResetEvent(true);
    /// <summary>
    /// Read by worker threads without a lock, hence volatile.
    /// </summary>
    private volatile bool _paused;
    private volatile bool _running;

    public Updater(string root, string manifestUrl, string signatureUrl)
    {
        Root = root;
        ManifestUrl = manifestUrl;
        SignatureUrl = signatureUrl;
        // With no signature url, signature.json beside the manifest is used: a manifest url ending
        // in /a/manifest.json gives .../a/signature.json. A url with no slash at all yields just
        // signature.json.
        if (string.IsNullOrEmpty(SignatureUrl))
        {
            int k = manifestUrl.LastIndexOf('/');
            SignatureUrl = (k >= 0 ? manifestUrl.Substring(0, k + 1) : "") + "signature.json";
        }
        // Hidden state folder under the install root, holding the cache file, the backup tree and
        // the last verified manifest.
        string lf = Path.Combine(root, ".l2launcher");
        Directory.CreateDirectory(lf);
        _cacheFile = Path.Combine(lf, "cache.dat");
        _backupDir = Path.Combine(lf, "backup");
        _lastManifest = Path.Combine(lf, "manifest.last.json");
        LoadCache();
    }

    public string CacheFile { get { return _cacheFile; } }
    public string BackupDir { get { return _backupDir; } }
    public bool Paused { get { return _paused; } }
    public bool IsActive { get { return _running; } }

    /// <summary>
    /// A repeated call returns early, so only the first call logs. Workers see _paused inside their
    /// read loop and block on the closed gate.
    /// </summary>
    public void Pause() { if (_paused) return; _paused = true; _gate.Reset(); LogLine("Download paused"); }
    public void Resume() { if (!_paused) return; _paused = false; _gate.Set(); LogLine("Download resumed"); }

    private void Report(UpdateProgress p) { if (Progress != null) Progress(p); }
    private void LogLine(string s) { if (Log != null) Log(s); }

    /// <summary>Run the update. repair = re-verify every file by SHA even when the cache says it is fine.</summary>
    public bool Run(bool repair, out string error)
    {
        error = null;
        try
        {
            Manifest = DownloadManifest();
            List<FileEntry> plan = BuildPlan(repair);
            // Saving here keeps the hashes BuildPlan just computed, even if Apply fails
            // afterwards.
            SaveCache();
            if (plan.Count == 0)
            {
                Report(new UpdateProgress { Text = "Up to date - version " + Manifest.version });
                return true;
            }
            Apply(plan);
            SaveCache();
            Report(new UpdateProgress { Text = "Updated to version " + Manifest.version });
            return true;
        }
        catch (Exception ex)
        {
            error = ex.Message;
            LogLine("Update failed: " + ex);
            return false;
        }
    }

    /// <summary>Download a file from an absolute url.</summary>
    public void DownloadFile(string url, string path)
    {
        // Goes through the same resume, retry and pause-gate logic as updates, but without a
        // progress callback or a hash check.
        DownloadToFile(url, path, null);
    }

    public bool HasBackup()
    {
        try
        {
            if (!Directory.Exists(_backupDir)) return false;
            // Any file anywhere in the backup tree counts; an I/O error counts as no backup.
            return Directory.GetFiles(_backupDir, "*", SearchOption.AllDirectories).Length > 0;
        }
        catch { return false; }
    }

    /// <summary>Restore the copies saved before the last update.</summary>
    public int Rollback()
    {
        if (!Directory.Exists(_backupDir)) return 0;
        string[] files = Directory.GetFiles(_backupDir, "*", SearchOption.AllDirectories);
        int n = 0;
        foreach (string f in files)
        {
            // Path relative to the backup root, which Backup built from the manifest path, so it
            // maps back onto the same place under Root.
            string rel = f.Substring(_backupDir.Length).TrimStart('\\', '/');
            string local = Path.Combine(Root, rel);
            try
            {
                string dir = Path.GetDirectoryName(local);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                // Overwrites the current file. Failures are logged and skipped, so n counts only
                // the files that were actually restored.
                File.Copy(f, local, true);
                n++;
                LogLine("Rollback: " + rel);
            }
            catch (Exception ex) { LogLine("Rollback failed for " + rel + ": " + ex.Message); }
        }
        // Deleting the cache file makes a later Updater on this root rehash everything. The
        // in-memory cache of this instance stays as it is, and the backup tree is kept.
        try { File.Delete(_cacheFile); } catch { }
        return n;
    }

    // ---------------- manifest ----------------

    /// <summary>Load the signed update manifest without touching any files.</summary>
    public bool LoadSignedManifest(out string error)
    {
        error = null;
        try { Manifest = DownloadManifest(); return true; }
        catch (Exception ex) { error = ex.Message; return false; }
    }

    /// <summary>First default game file that is still missing, or null when every default file is present.</summary>
    public string CheckMissingDefaults()
    {
        if (Manifest == null || Manifest.defaults == null) return null;
        foreach (FileEntry f in Manifest.defaults)
        {
            if (f == null || !SafeRelative(f.path)) continue;
            // An unsafe path is skipped, and a path whose existence check throws is treated as
            // present.
            try { if (!File.Exists(LocalPath(f.path))) return f.path; } catch { }
        }
        return null;
    }

    /// <summary>First critical file that is missing, has the wrong size or fails SHA256.</summary>
    public string CheckCriticalFiles()
    {
        // Unlike BuildPlan, this ignores the cache and always hashes each critical file in full.
        if (Manifest == null || Manifest.files == null) return null;
        foreach (FileEntry f in Manifest.files)
        {
            if (f == null || !f.critical || !SafeRelative(f.path)) continue;
            string local = LocalPath(f.path);
            if (!File.Exists(local)) return f.path + " is missing";
            try
            {
                FileInfo fi = new FileInfo(local);
                if (fi.Length != f.size) return f.path + " has the wrong size";
                if (!string.Equals(HashFile(local), f.sha256, StringComparison.OrdinalIgnoreCase))
                    return f.path + " was modified";
            }
            catch (Exception ex) { return f.path + " cannot be checked (" + ex.Message + ")"; }
        }
        return null;
    }

    private Manifest DownloadManifest()
    {
        // A tick-based query value defeats HTTP caches. It is joined with & when the url already
        // has a query string.
        string murl = ManifestUrl + (ManifestUrl.IndexOf('?') >= 0 ? "&" : "?") + "t=" + DateTime.UtcNow.Ticks;
        string surl = SignatureUrl + (SignatureUrl.IndexOf('?') >= 0 ? "&" : "?") + "t=" + DateTime.UtcNow.Ticks;
        byte[] json = null;
        Exception last = null;
        // Up to three attempts, sleeping 700 ms after each failure, including the last. The
        // signature itself gets only one attempt.
        for (int i = 0; i < 3 && json == null; i++)
        {
            try { json = DownloadBytes(murl); } catch (Exception ex) { last = ex; Thread.Sleep(700); }
        }
        if (json == null) throw new Exception("Cannot reach update server. " + (last != null ? last.Message : ""));
        byte[] sig;
        try
        {
            byte[] sjson = DownloadBytes(surl);
            var ss = new System.Web.Script.Serialization.JavaScriptSerializer();
            SignatureFile s = ss.Deserialize<SignatureFile>(Encoding.UTF8.GetString(sjson));
            // The signature file is JSON whose sig field holds the base64 signature.
            if (s == null || string.IsNullOrEmpty(s.sig)) throw new Exception("empty signature");
            sig = Convert.FromBase64String(s.sig);
        }
        catch (Exception ex) { throw new Exception("Cannot verify update manifest: " + ex.Message); }
        // The check runs over the raw downloaded bytes before they are parsed, so even a
        // whitespace change in the manifest makes it fail.
        if (!ManifestSignature.Verify(json, sig))
            throw new Exception("Update manifest signature is invalid. Nothing was changed.");
        string text = Encoding.UTF8.GetString(json);
        var ser = new System.Web.Script.Serialization.JavaScriptSerializer();
        ser.MaxJsonLength = 40 * 1024 * 1024;
        Manifest m = ser.Deserialize<Manifest>(text);
        if (m == null || m.files == null) throw new Exception("Invalid manifest.");
        // A manifest without baseUrl falls back to a fixed base address.
        if (string.IsNullOrEmpty(m.baseUrl)) m.baseUrl = "https://updates.example/launcher/files/";
        // Only a manifest that passed the check is stored. A write failure is ignored.
        try { File.WriteAllText(_lastManifest, text); } catch { }
        return m;
    }

    // ---------------- planning / download ----------------

    /// <summary>Compare every manifest file with the local install and list what must be downloaded.</summary>
    public List<FileEntry> BuildPlan(bool repair)
    {
        List<FileEntry> plan = new List<FileEntry>();
        List<FileEntry> toHash = new List<FileEntry>();
        // Default files are planned only when they are missing. An existing default is never size-
        // or hash-checked.
        if (Manifest.defaults != null)
            foreach (FileEntry d in Manifest.defaults)
            {
                if (d == null || !SafeRelative(d.path)) continue;
                try { if (!File.Exists(LocalPath(d.path))) plan.Add(d); } catch { }
            }
        int count = Manifest.files.Count;
        int n = 0;
        foreach (FileEntry f in Manifest.files)
        {
            n++;
            if (n % 200 == 0) ReportCheck("Checking files " + n + "/" + count, n, count, 0, 0);
            // Null entries and unsafe paths are silently left out of the plan.
            if (f == null || !SafeRelative(f.path)) continue;
            FileInfo fi = null;
            try { fi = new FileInfo(LocalPath(f.path)); if (!fi.Exists) fi = null; } catch { fi = null; }
            // A missing file or a size mismatch is planned straight away without hashing.
            if (fi == null || fi.Length != f.size) { plan.Add(f); continue; }
            if (!repair)
            {
                string sha;
                // Only trust the verified cache when the file still has the timestamp that was verified.
                if (_cache.TryGetValue(CacheKey(f.path, fi.Length, fi.LastWriteTimeUtc.Ticks), out sha))
                {
                    // On a cache hit the file is never rehashed. It is planned only when the
                    // cached hash differs from the manifest hash.
                    if (!string.Equals(sha, f.sha256, StringComparison.OrdinalIgnoreCase)) plan.Add(f);
                    continue;
                }
            }
            // Reached in repair mode, or when no cache entry matches the current size and
            // timestamp.
            toHash.Add(f);
        }
        ReportCheck("Checking files " + count + "/" + count, count, count, 0, 0);

        int hashTotal = toHash.Count;
        if (hashTotal > 0)
        {
            // next starts at -1 so the first Interlocked.Increment hands out index 0.
            int next = -1, hashed = 0;
            // For example, 3 files on 8 cores give 3 threads, while 500 files give 4.
            int threads = Math.Min(4, Math.Min(hashTotal, Environment.ProcessorCount));
            if (threads < 1) threads = 1;
            Thread[] ts = new Thread[threads];
            for (int t = 0; t < threads; t++)
            {
                ts[t] = new Thread(delegate()
                {
                    while (true)
                    {
                        int i = Interlocked.Increment(ref next);
                        if (i >= hashTotal) return;
                        FileEntry f = toHash[i];
                        string local = LocalPath(f.path);
                        long ticks = 0;
                        string sha = null;
                        // The timestamp is read before hashing and compared again afterwards. If
                        // the file changed meanwhile, it still counts as matching but its hash is
                        // not cached.
                        try { ticks = File.GetLastWriteTimeUtc(local).Ticks; sha = HashFile(local); }
                        catch { sha = null; }
                        lock (_sync)
                        {
                            bool ok = sha != null && string.Equals(sha, f.sha256, StringComparison.OrdinalIgnoreCase);
                            if (ok)
                            {
                                try
                                {
                                    if (File.GetLastWriteTimeUtc(local).Ticks == ticks)
                                        _cache[CacheKey(f.path, f.size, ticks)] = sha;
                                }
                                catch { }
                            }
                            else plan.Add(f);
                        }
                        int done = Interlocked.Increment(ref hashed);
                        if (done % 10 == 0 || done == hashTotal)
                            ReportCheck("Verifying files " + done + "/" + hashTotal, count, count, done, hashTotal);
                    }
                });
                ts[t].IsBackground = true;
                ts[t].Start();
            }
            // Join makes the result complete before it is returned; IsBackground only keeps these
            // threads from holding the process open.
            foreach (Thread x in ts) x.Join();
        }
        return plan;
    }

    private void ReportCheck(string text, int scanned, int count, int hashed, int hashTotal)
    {
        UpdateProgress p = new UpdateProgress();
        p.Text = text;
        p.FileDone = scanned; p.FileTotal = count;
        // While hashing, the file counters switch to hashing counts, and the overall counters add
        // both. For example, 1000 scanned and 10 of 50 hashed report overall 1010/1050.
        if (hashTotal > 0) { p.FileDone = hashed; p.FileTotal = hashTotal; }
        p.OverallDone = scanned + hashed; p.OverallTotal = count + hashTotal;
        Report(p);
    }

    /// <summary>Download and verify every planned file with up to 6 parallel workers, progress and speed.</summary>
    private void Apply(List<FileEntry> plan)
    {
        long total = 0;
        // Totals come from manifest sizes, not from response lengths.
        foreach (FileEntry f in plan) total += f.size;
        int count = plan.Count;
        // Bytes received so far for each file still in flight, indexed by plan position.
        long[] progress = new long[count];
        int next = -1, completed = 0, cacheDirty = 0;
        long completedBytes = 0;
        Exception firstError = null;
        DateTime lastReport = DateTime.MinValue;
        DateTime speedStamp = DateTime.UtcNow;
        long speedDone = 0;
        double speedValue = 0;
        // A backup made for another manifest version is dropped first, so Rollback restores only
        // the copies from before this update. A retry of the same version keeps what it saved.
        string backupVersion = _backupDir + ".version";
        try
        {
            // The version marker sits beside the backup folder. A missing or different version
            // wipes the old backup; errors here are ignored and the update goes on.
            if (!File.Exists(backupVersion) || File.ReadAllText(backupVersion) != Manifest.version)
            {
                if (Directory.Exists(_backupDir)) Directory.Delete(_backupDir, true);
                File.WriteAllText(backupVersion, Manifest.version);
            }
        }
        catch { }
        _running = true;
        // Between one and six threads, never more than there are files.
        int threads = Math.Min(6, Math.Max(1, count));
        Thread[] ts = new Thread[threads];
        for (int t = 0; t < threads; t++)
        {
            ts[t] = new Thread(delegate()
            {
                while (true)
                {
                    // Waiting before taking a file makes a paused run start no new files.
                    _gate.WaitOne();
                    int i;
                    lock (_sync)
                    {
                        // After the first error no new files are started, but files already
                        // downloading finish.
                        if (firstError != null) return;
                        i = ++next;
                        if (i >= count) return;
                    }
                    FileEntry f = plan[i];
                    int fileIndex = i;
                    try
                    {
                        string local = LocalPath(f.path);
                        string dir = Path.GetDirectoryName(local);
                        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                        // The temporary file sits beside the target, on the same volume. A partial
                        // file left by an earlier run is resumed by DownloadToFile.
                        string tmp = local + ".l2tmp";
                        for (int attempt = 0; attempt < 2; attempt++)
                        {
                            // Two tries: a hash mismatch on the first try deletes the temp file so
                            // the second starts from zero, and a mismatch on the second throws.
                            DownloadToFile(BuildFileUrl(f), tmp, delegate(long got, long len)
                            {
                                UpdateProgress p = null;
                                lock (_sync)
                                {
                                    progress[fileIndex] = got;
                                    DateTime now = DateTime.UtcNow;
                                    // The throttle is shared by all workers, so at most one report
                                    // goes out per 150 ms. The per-file slot is updated even when
                                    // the report is skipped.
                                    if ((now - lastReport).TotalMilliseconds < 150) return;
                                    lastReport = now;
                                    // Overall bytes are finished files plus the in-flight bytes of
                                    // every worker.
                                    long cur = completedBytes;
                                    for (int k = 0; k < count; k++) cur += progress[k];
                                    double sec = (now - speedStamp).TotalSeconds;
                                    if (sec >= 0.5)
                                    {
                                        double inst = (cur - speedDone) / sec;
                                        if (inst < 0) inst = 0;
                                        // Exponential smoothing. For example, a previous 1000 B/s
                                        // and an instant 2000 B/s give 0.6*1000 + 0.4*2000 = 1400
                                        // B/s.
                                        speedValue = speedValue <= 0 ? inst : speedValue * 0.6 + inst * 0.4;
                                        speedStamp = now;
                                        speedDone = cur;
                                    }
                                    p = new UpdateProgress
                                    {
                                        FileIndex = fileIndex + 1,
                                        FileCount = count,
                                        FileDone = got,
                                        FileTotal = len > 0 ? len : f.size,
                                        OverallDone = cur,
                                        OverallTotal = total,
                                        Speed = _paused ? 0 : speedValue,
                                        Paused = _paused,
                                        EtaSeconds = (speedValue > 1 && total > cur) ? (int)Math.Min(int.MaxValue, (total - cur) / speedValue) : 0,
                                        Text = "Downloading " + f.path
                                    };
                                }
                                // Raised outside the lock so a slow handler does not stall the
                                // other workers.
                                Report(p);
                            });
                            // The whole temp file is hashed, including any bytes resumed from an
                            // earlier run.
                            string sha = HashFile(tmp);
                            if (string.Equals(sha, f.sha256, StringComparison.OrdinalIgnoreCase)) break;
                            try { File.Delete(tmp); } catch { }
                            if (attempt == 0) LogLine("Checksum mismatch for " + f.path + " - downloading it again from scratch");
                            else throw new Exception("Checksum mismatch for " + f.path);
                        }
                        // This overwrites any backup of the same path from an earlier run of this
                        // update, so the backup keeps the copy from just before this replace.
                        Backup(local, f.path);
                        Replace(tmp, local);
                        FileInfo fi = new FileInfo(local);
                        lock (_sync)
                        {
                            // The key uses the replaced file's real length and timestamp, so the
                            // next BuildPlan gets a cache hit.
                            UpdateCacheEntry(f.path, fi.Length, fi.LastWriteTimeUtc.Ticks, f.sha256);
                            // The file's bytes move into completedBytes, and zeroing the slot
                            // keeps them from being counted twice.
                            progress[fileIndex] = 0;
                            completed++;
                            completedBytes += f.size;
                            // The cache is written every 25 finished files, so a crash loses at
                            // most that much verification work.
                            if (++cacheDirty >= 25) { cacheDirty = 0; SaveCache(); }
                        }
                        LogLine("Updated: " + f.path);
                    }
                    catch (Exception ex)
                    {
                        // Only the first error is kept. Other workers stop before their next file.
                        lock (_sync) { if (firstError == null) firstError = ex; }
                        return;
                    }
                }
            });
            ts[t].IsBackground = true;
            ts[t].Start();
        }
        foreach (Thread t in ts) t.Join();
        _running = false;
        // Clearing the pause and opening the gate keep a pause left over from this run from
        // blocking the next one or turning its retries into an endless loop.
        _paused = false;
        _gate.Set();
        SaveCache();
        // Only the message of the first error reaches Run.
        if (firstError != null) throw new Exception(firstError.Message);
    }

    private void Backup(string local, string rel)
    {
        // A file that did not exist before has no backup, so Rollback leaves newly added files in
        // place.
        if (!File.Exists(local)) return;
        string dst = Path.Combine(_backupDir, rel.Replace('/', '\\'));
        string dir = Path.GetDirectoryName(dst);
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        File.Copy(local, dst, true);
    }

    /// <summary>Replace the target with the temporary file; falls back to delete and move.</summary>
    private static void Replace(string tmp, string local)
    {
        // File.Replace swaps the file in without keeping a backup and ignores metadata merge
        // errors. If it throws, for example because the target is missing, the target is deleted
        // and the temp file is moved in.
        try { File.Replace(tmp, local, null, true); }
        catch
        {
            try { File.Delete(local); } catch { }
            File.Move(tmp, local);
        }
    }

    private string BuildFileUrl(FileEntry f)
    {
        // An absolute http or https url in the entry is used as is.
        if (!string.IsNullOrEmpty(f.url) && (f.url.StartsWith("http://") || f.url.StartsWith("https://"))) return f.url;
        string baseUrl = Manifest.baseUrl;
        if (!baseUrl.EndsWith("/")) baseUrl += "/";
        // Each segment is escaped separately so the slashes survive. For example, data/my file.dat
        // becomes base + data/my%20file.dat.
        string[] parts = f.path.Replace('\\', '/').Split('/');
        StringBuilder sb = new StringBuilder(baseUrl);
        for (int i = 0; i < parts.Length; i++)
        {
            if (i > 0) sb.Append('/');
            sb.Append(Uri.EscapeDataString(parts[i]));
        }
        return sb.ToString();
    }

    private string LocalPath(string rel)
    {
        // Manifest paths use forward slashes; they become backslashes before being joined to Root.
        return Path.Combine(Root, rel.Replace('/', '\\'));
    }

    private static bool SafeRelative(string rel)
    {
        if (string.IsNullOrEmpty(rel)) return false;
        // Any "..", even inside a name like a..b, is rejected, as are rooted paths and drive forms
        // such as C:x.
        if (rel.IndexOf("..", StringComparison.Ordinal) >= 0) return false;
        if (rel.StartsWith("/") || rel.StartsWith("\\")) return false;
        if (rel.Length > 1 && rel[1] == ':') return false;
        return true;
    }

    // ---------------- hashing / network ----------------

    public static string HashFile(string path)
    {
        using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1024 * 1024, FileOptions.SequentialScan))
        using (SHA256 sha = SHA256.Create())
        {
            byte[] h = sha.ComputeHash(fs);
            StringBuilder sb = new StringBuilder(h.Length * 2);
            // 64 lowercase hex characters. Callers compare them case-insensitively against the
            // manifest.
            foreach (byte b in h) sb.Append(b.ToString("x2"));
            return sb.ToString();
        }
    }

    private static byte[] DownloadBytes(string url)
    {
        HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
        req.UserAgent = "L2ElnedexLauncher/1.0";
        req.Timeout = 20000;
        req.ReadWriteTimeout = 30000;
        // A null Proxy means requests go straight to the server and skip the system proxy.
        req.Proxy = null;
        using (WebResponse resp = req.GetResponse())
        using (Stream s = resp.GetResponseStream())
        using (MemoryStream ms = new MemoryStream())
        {
            byte[] b = new byte[65536];
            int k;
            while ((k = s.Read(b, 0, b.Length)) > 0)
            {
                ms.Write(b, 0, k);
                // The response is capped at 16 MB; anything larger throws.
                if (ms.Length > 16 * 1024 * 1024) throw new IOException("Response too large");
            }
            return ms.ToArray();
        }
    }

    /// <summary>Download url into path with HTTP Range resume, periodic progress callback and retries.</summary>
    private void DownloadToFile(string url, string path, ProgressCallback progress)
    {
        int attempt = 0;
        int coldRestarts = 0;
        while (true)
        {
            // Each attempt, including retries, waits while paused.
            _gate.WaitOne();
            long existing = 0;
            // Length of a partial file from an earlier attempt or run, which becomes the Range
            // start.
            try { if (File.Exists(path)) existing = new FileInfo(path).Length; } catch { }
            try
            {
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
                req.UserAgent = "L2ElnedexLauncher/1.0";
                req.Timeout = 20000;
                req.ReadWriteTimeout = 60000;
                req.Proxy = null;
                if (existing > 0) req.AddRange(existing);
                using (WebResponse resp = req.GetResponse())
                {
                    HttpWebResponse http = resp as HttpWebResponse;
                    long start = 0;
                    // Appending happens only on 206. A 200 means the full body came back, so
                    // FileMode.Create truncates the file and writing starts over.
                    if (existing > 0 && http != null && http.StatusCode == HttpStatusCode.PartialContent)
                        start = existing;   // server supports resume
                    long length = resp.ContentLength;
                    // For example, 4 MB already on disk plus a 6 MB partial response gives 10 MB.
                    // An unknown length gives 0, and the callback then reports done as the total.
                    long totalAll = length > 0 ? start + length : 0;
                    using (Stream inS = resp.GetResponseStream())
                    using (FileStream outS = new FileStream(path, start > 0 ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.None, 1024 * 1024))
                    {
                        long done = start;
                        DateTime lastShown = DateTime.MinValue;
                        byte[] b = new byte[128 * 1024];
                        int k;
                        while (true)
                        {
                            // Reports the current position, then blocks mid-stream with the
                            // response still open.
                            if (_paused)
                            {
                                if (progress != null) progress(done, totalAll > 0 ? totalAll : done);
                                _gate.WaitOne();
                            }
                            k = inS.Read(b, 0, b.Length);
                            if (k <= 0) break;
                            outS.Write(b, 0, k);
                            done += k;
                            DateTime now = DateTime.UtcNow;
                            if ((now - lastShown).TotalMilliseconds >= 100)
                            {
                                lastShown = now;
                                if (progress != null) progress(done, totalAll > 0 ? totalAll : done);
                            }
                        }
                        if (progress != null) progress(done, totalAll > 0 ? totalAll : done);
                    }
                    return;
                }
            }
            catch (Exception ex)
            {
                // An error while paused, such as a timeout during the pause, resets the retry
                // count and loops back to the gate instead of counting as a retry.
                if (_paused) { attempt = 0; continue; }
                WebException wex = ex as WebException;
                HttpWebResponse resp = (wex != null && wex.Response != null) ? wex.Response as HttpWebResponse : null;
                HttpStatusCode code = resp != null ? resp.StatusCode : 0;
                // On 416 the partial file is deleted and the download restarts. A third restart
                // throws.
                if (code == HttpStatusCode.RequestedRangeNotSatisfiable)
                {
                    // The partial file is no longer valid on the server side - start it over.
                    try { File.Delete(path); } catch { }
                    if (++coldRestarts > 2) throw new Exception(ex.Message);
                    continue;
                }
                // 404 and 403 fail at once without retrying.
                if (code == HttpStatusCode.NotFound || code == HttpStatusCode.Forbidden) throw new Exception(ex.Message);
                attempt++;
                if (attempt >= 4) throw new Exception(ex.Message);
                LogLine("Download retry " + attempt + " for " + url + ": " + ex.Message);
                // Backoff of 700, 1400 and 2100 ms. The fourth counted failure throws.
                Thread.Sleep(700 * attempt);
            }
        }
    }

    private static string CacheKey(string rel, long size, long ticks)
    {
        // For example, data\a.dat with size 10 and 123 ticks gives data/a.dat|10|123.
        return rel.Replace('\\', '/') + "|" + size + "|" + ticks;
    }

    /// <summary>Keep only the newest entry per file path so the verified cache cannot grow into a memory hog.</summary>
    private void UpdateCacheEntry(string rel, long size, long ticks, string sha)
    {
        List<string> stale = new List<string>();
        // The trailing separator keeps a.dat from matching keys for a.dat2.
        string prefix = rel.Replace('\\', '/') + "|";
        foreach (string k in _cache.Keys)
        {
            if (k.StartsWith(prefix, StringComparison.Ordinal)) stale.Add(k);
        }
        foreach (string k in stale) _cache.Remove(k);
        _cache[CacheKey(rel, size, ticks)] = sha;
    }

    private void LoadCache()
    {
        try
        {
            if (!File.Exists(_cacheFile)) return;
            string[] lines = File.ReadAllLines(_cacheFile);
            foreach (string line in lines)
            {
                string[] p = line.Split('\t');
                // Lines must be exactly four tab-separated fields; others are skipped. A read
                // error leaves whatever loaded so far.
                if (p.Length == 4) _cache[p[0] + "|" + p[1] + "|" + p[2]] = p[3];
            }
        }
        catch { }
    }

    private void SaveCache()
    {
        try
        {
            List<string> ls = new List<string>();
            foreach (KeyValuePair<string, string> kv in _cache)
            {
                // A path containing | splits into more than three parts, so it is dropped from the
                // file.
                string[] p = kv.Key.Split('|');
                if (p.Length == 3) ls.Add(p[0] + "\t" + p[1] + "\t" + p[2] + "\t" + kv.Value);
            }
            // The whole file is rewritten on each save. Errors are ignored.
            File.WriteAllLines(_cacheFile, ls.ToArray());
        }
        catch { }
    }

    /// <summary>
    /// Receives the bytes written so far and the expected total, or the bytes written so far when
    /// the length is unknown.
    /// </summary>
    private delegate void ProgressCallback(long done, long total);
}
