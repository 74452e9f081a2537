/*
 * Keeps a Discord Rich Presence activity over the local IPC pipe. Connect probes the pipe names,
 * sends the handshake frame (opcode 0) and starts an asynchronous reader. Any data the reader
 * receives sets _ready, and SetActivity waits on that signal before sending SET_ACTIVITY frames
 * (opcode 1). All writes pass through WriteFrame under _writeLock, and a failed write calls
 * Disconnect. Disconnect drops _pipe and disposes the stream on a background thread. The reader
 * stops once _pipe no longer refers to its own stream.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;

/// <summary>
/// Presence Discord minimaliste (details / state / timestamps / boutons). Parle au client Discord via le
/// named pipe local discord-ipc-0..9 : frames binaires [opcode LE][taille LE][JSON UTF-8].
/// Aucune dépendance : tout est envoyé depuis le launcher.
/// </summary>
public class DiscordPresence : IDisposable
{
    private readonly string _appId;
    private NamedPipeClientStream _pipe;
    /// <summary>
    /// Both flags are volatile because the read callback checks and clears them on a thread-pool
    /// thread.
    /// </summary>
    private volatile bool _running;
    private volatile bool _connected;
    private readonly object _writeLock = new object();
    private readonly ManualResetEvent _ready = new ManualResetEvent(false);
    /// <summary>
    /// A value of 0 means no start time yet. The first SetActivity records it and later calls reuse
    /// it, so Discord counts elapsed time from that first call; Clear resets it.
    /// </summary>
    private long _startedUnixMs;
    /// <summary>
    /// Ensures "Discord activity confirmed" is logged at most once per instance.
    /// </summary>
    private bool _activityConfirmed;

    public DiscordPresence(string appId)
    {
        _appId = appId;
    }

    public bool IsConnected { get { return _connected && _pipe != null; } }

    /// <summary>Cherche le client Discord (pipes 0..9) et fait le handshake.</summary>
    public bool Connect()
    {
        // Disconnect first leaves _pipe null, so the check after the loop tells whether any pipe
        // accepted.
        Disconnect();
        for (int i = 0; i < 10; i++)
        {
            try
            {
                var p = new NamedPipeClientStream(".", "discord-ipc-" + i, PipeDirection.InOut, PipeOptions.Asynchronous);
                // Waits at most 120 ms per name and throws when no server answers. The first index
                // that connects is kept.
                p.Connect(120);
                _pipe = p;
                break;
            }
            catch { /* pas ce pipe-là, on tente le suivant */ }
        }
        if (_pipe == null) return false;

        try
        {
            // handshake v1
            WriteFrame(0, "{\"v\":1,\"client_id\":\"" + JsonEscape(_appId) + "\"}");
            // The flags are set and _ready reset before the reader starts. The reader's first
            // check of _running then passes, and only data on this pipe can release SetActivity.
            _connected = true;
            _running = true;
            _ready.Reset();
            StartReader(_pipe);
            return true;
        }
        catch
        {
            Disconnect();
            return false;
        }
    }

    public bool SetActivity(string details, string state, string buttonLabel, string buttonUrl,
                            string largeImage, string largeText)
    {
        if (!IsConnected) return false;

        // The return value is ignored: after 3000 ms the frame is sent even if Discord has not
        // answered yet.
        _ready.WaitOne(3000); // laisse Discord finir le handshake (pas de blocage si absent)
        if (_startedUnixMs == 0)
            _startedUnixMs = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds;

        var sb = new StringBuilder();
        // Each request gets a fresh GUID as nonce and reports the launcher's own process id.
        sb.Append("{\"cmd\":\"SET_ACTIVITY\",\"nonce\":\"").Append(Guid.NewGuid().ToString()).Append("\",")
          .Append("\"args\":{\"pid\":").Append(Process.GetCurrentProcess().Id).Append(",\"activity\":{");
        sb.Append("\"details\":\"").Append(JsonEscape(details)).Append("\",");
        sb.Append("\"state\":\"").Append(JsonEscape(state)).Append("\",");
        sb.Append("\"timestamps\":{\"start\":").Append(_startedUnixMs).Append("}");
        if (!string.IsNullOrEmpty(largeImage))
        {
            sb.Append(",\"assets\":{\"large_image\":\"").Append(JsonEscape(largeImage)).Append("\"");
            if (!string.IsNullOrEmpty(largeText))
                sb.Append(",\"large_text\":\"").Append(JsonEscape(largeText)).Append("\"");
            sb.Append("}");
        }
        // A button is added only when both label and URL are non-empty; otherwise no buttons key
        // is written.
        if (!string.IsNullOrEmpty(buttonLabel) && !string.IsNullOrEmpty(buttonUrl))
        {
            sb.Append(",\"buttons\":[{\"label\":\"").Append(JsonEscape(buttonLabel)).Append("\",")
              .Append("\"url\":\"").Append(JsonEscape(buttonUrl)).Append("\"}]");
        }
        // Closes activity, args and the root object in that order.
        sb.Append("}}}");

        try { WriteFrame(1, sb.ToString()); return true; }
        catch { Disconnect(); return false; }
    }

    public void Clear()
    {
        if (!IsConnected) return;
        var json = "{\"cmd\":\"SET_ACTIVITY\",\"nonce\":\"" + Guid.NewGuid().ToString() + "\","
                 + "\"args\":{\"pid\":" + Process.GetCurrentProcess().Id + ",\"activity\":null}}";
        // A failed write is ignored here. Resetting the start time makes the next SetActivity show
        // a new elapsed timer.
        try { WriteFrame(1, json); } catch { }
        _startedUnixMs = 0;
    }

    public void Disconnect()
    {
        _running = false;
        _connected = false;
        var old = _pipe;
        _pipe = null;
        if (old != null)
        {
            // Fermeture hors thread appelant : le Dispose du pipe peut bloquer.
            // A background thread, so a blocked Dispose never keeps the process alive at exit.
            var t = new Thread(delegate() { try { old.Dispose(); } catch { } });
            t.IsBackground = true;
            t.Start();
        }
    }

    public void Dispose()
    {
        // Sends a null activity first so Discord removes the presence before the pipe goes away.
        try { if (IsConnected) Clear(); } catch { }
        Disconnect();
    }

    private void WriteFrame(int opcode, string json)
    {
        byte[] data = Encoding.UTF8.GetBytes(json);
        byte[] header = new byte[8];
        // BitConverter uses machine byte order, which is little-endian on Windows. Opcode 1 with a
        // 300-byte payload gives the header 01 00 00 00 2C 01 00 00.
        BitConverter.GetBytes(opcode).CopyTo(header, 0);
        // The length is the UTF-8 byte count, not the character count, so "é" counts as 2.
        BitConverter.GetBytes(data.Length).CopyTo(header, 4);
        // If another write holds the lock for more than 2 s, the connection is dropped and the
        // caller gets an IOException.
        if (!Monitor.TryEnter(_writeLock, 2000))
        {
            Disconnect();
            throw new IOException("Presence write is stuck");
        }
        try
        {
            // The local copy keeps a concurrent Disconnect, which nulls _pipe, from changing the
            // stream halfway through the two writes.
            var pipe = _pipe;
            if (pipe == null) throw new IOException("Not connected");
            pipe.Write(header, 0, header.Length);
            pipe.Write(data, 0, data.Length);
            pipe.Flush();
        }
        finally { Monitor.Exit(_writeLock); }
    }

    private void StartReader(NamedPipeClientStream pipe)
    {
        // One buffer is reused for every read. A message longer than 8192 bytes arrives over
        // several callbacks, and each part is examined on its own.
        var buffer = new byte[8192];
        AsyncCallback callback = null;
        // The callback re-arms itself with BeginRead. Declaring it null first lets the delegate
        // refer to itself.
        callback = delegate(IAsyncResult ar)
        {
            try
            {
                int n = pipe.EndRead(ar);
                // The loop ends on a closed pipe (0 bytes), after Disconnect, or when a newer
                // Connect has replaced _pipe.
                if (n <= 0 || !_running || !ReferenceEquals(_pipe, pipe))
                {
                    _connected = false;
                    return;
                }
                _ready.Set(); // handshake terminé
                string text = Encoding.UTF8.GetString(buffer, 0, n);
                // Confirmation is a plain substring test on the raw bytes, header included. Any
                // chunk that mentions SET_ACTIVITY and has no "error" key counts.
                if (!_activityConfirmed && text.IndexOf("SET_ACTIVITY", StringComparison.Ordinal) >= 0
                    && text.IndexOf("\"error\"", StringComparison.Ordinal) < 0)
                { _activityConfirmed = true; Logger.Write("Discord activity confirmed"); }
                pipe.BeginRead(buffer, 0, buffer.Length, callback, null);
            }
            catch (Exception ex)
            {
                _connected = false;
                Logger.Write("Discord reader error: " + ex.Message);
            }
        };
        try { pipe.BeginRead(buffer, 0, buffer.Length, callback, null); }
        catch (Exception ex) { _connected = false; Logger.Write("Discord reader start failed: " + ex.Message); }
    }

    private static string JsonEscape(string s)
    {
        // A null value becomes an empty JSON string, e.g. "state":"".
        if (s == null) return "";
        var sb = new StringBuilder(s.Length + 8);
        foreach (char c in s)
        {
            switch (c)
            {
                case '"': sb.Append("\\\""); break;
                case '\\': sb.Append("\\\\"); break;
                case '\n': sb.Append("\\n"); break;
                case '\r': sb.Append("\\r"); break;
                case '\t': sb.Append("\\t"); break;
                default:
                    if (c < 0x20) sb.Append("\\u").Append(((int)c).ToString("x4"));
                    else sb.Append(c);
                    break;
            }
        }
        return sb.ToString();
    }
}
