/// <summary>One progress report from Updater, shown by LauncherForm.ShowProgress.</summary>
public class UpdateProgress
{
    public int FileIndex;
    public int FileCount;
    public long FileDone;
    public long FileTotal;
    public long OverallDone;
    public long OverallTotal;
    /// <summary>Bytes per second.</summary>
    public double Speed;
    public bool Paused;
    public int EtaSeconds;
    public string Text = "";
}
