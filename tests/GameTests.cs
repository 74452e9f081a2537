/*
 * Runs the stub game and a stub Discord IPC server to check GameLocator and DiscordPresence. The
 * first test starts copies of the stub exe from two install folders. A running game must count
 * only for the folder it was started from, and only until it exits. The second test reads, line by
 * line, the frames DiscordPresence sends to the stub and checks the activity fields, the kept
 * start time and the clear.
 */
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Web.Script.Serialization;
using Xunit;

public class GameTests
{
    static void CopyGame(string root)
    {
        Directory.CreateDirectory(Path.Combine(root, "system"));
        string exe = Path.Combine(root, "system", "L2.exe");
        File.Copy(Path.Combine(Site.RepoRoot, "stubs", "game", "system", "L2.exe"), exe);
        // The copy is made executable with chmod, and the test waits for chmod to exit before the
        // game is started.
        Process.Start("chmod", "+x " + exe).WaitForExit();
    }

    [Fact]
    public void GameIsSeenRunningOnlyFromThisInstallAndUntilItExits()
    {
        string root = Site.Temp(), other = Site.Temp();
        CopyGame(root);
        Process.Start(new ProcessStartInfo(Path.Combine(root, "system", "L2.exe"), "3") { UseShellExecute = true });
        // IsBinRunning is polled for up to 10 s because the game may not be seen right after
        // Process.Start returns; IsRunning must then agree.
        Assert.True(SpinWait.SpinUntil(() => GameLocator.IsBinRunning(root, "system/L2.exe"), 10000));
        Assert.True(GameLocator.IsRunning(root, "system/L2.exe"));
        // Waits up to 15 s for the game to exit by itself, after which both checks must be false.
        Assert.True(SpinWait.SpinUntil(() => !GameLocator.IsRunning(root, "system/L2.exe"), 15000));
        Assert.False(GameLocator.IsBinRunning(root, "system/L2.exe"));

        CopyGame(other);
        Process.Start(new ProcessStartInfo(Path.Combine(other, "system", "L2.exe"), "10") { UseShellExecute = true });
        Assert.True(SpinWait.SpinUntil(() => GameLocator.IsBinRunning(other, "system/L2.exe"), 10000));
        // While a game runs from the other folder, both checks for root stay false, so a match
        // needs the same install folder and not just the same exe path.
        Assert.False(GameLocator.IsRunning(root, "system/L2.exe"));
        Assert.False(GameLocator.IsBinRunning(root, "system/L2.exe"));
        foreach (Process p in Process.GetProcessesByName("L2.bin")) p.Kill();
        Directory.Delete(root, true);
        Directory.Delete(other, true);
    }

    [Fact]
    public void PresenceSendsTheActivityAndClearsIt()
    {
        Process discord = Site.StartStub("python3", Path.Combine(Site.RepoRoot, "stubs", "discord-ipc.py"));
        try
        {
            // The stub prints a line starting with "listening" when it is ready, so Connect is not
            // tried before then.
            Assert.StartsWith("listening", discord.StandardOutput.ReadLine());
            var presence = new DiscordPresence("4242");
            Assert.True(presence.Connect());
            // The stub prints the handshake it received, which must carry the application id given
            // to the constructor.
            Assert.Contains("\"client_id\":\"4242\"", discord.StandardOutput.ReadLine());

            Assert.True(presence.SetActivity("Example Quest", "Play at example.org", "Play", "https://example.org/play", "logo", "Example Quest"));
            dynamic first = Activity(discord);
            Assert.Equal("Example Quest", first["details"]);
            Assert.Equal("Play at example.org", first["state"]);
            Assert.Equal("logo", first["assets"]["large_image"]);
            Assert.Equal("https://example.org/play", first["buttons"][0]["url"]);

            // With an empty button URL the activity has no buttons key, while timestamps.start
            // stays equal to the first call's.
            Assert.True(presence.SetActivity("Example Quest", "Play at example.org", "Play", "", "logo", "Example Quest"));
            dynamic second = Activity(discord);
            Assert.Equal(first["timestamps"]["start"], second["timestamps"]["start"]);
            Assert.False(second.ContainsKey("buttons"));

            presence.Clear();
            Assert.Null(Activity(discord));
            presence.Dispose();
        }
        finally { discord.Kill(); }
        Assert.True(SpinWait.SpinUntil(() => discord.HasExited, 5000));
        // Once the stub has exited, a new Connect must return false.
        Assert.False(new DiscordPresence("4242").Connect());
    }

    /// <summary>
    /// Reads one stub line, which must start with "1 " followed by a JSON frame, and returns its
    /// args.activity value, which is null after Clear.
    /// </summary>
    static dynamic Activity(Process discord)
    {
        string line = discord.StandardOutput.ReadLine();
        Assert.StartsWith("1 ", line);
        dynamic frame = new JavaScriptSerializer().DeserializeObject(line.Substring(2));
        return frame["args"]["activity"];
    }
}
