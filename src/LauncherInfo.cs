/// <summary>The newest launcher exe named by the manifest.</summary>
public class LauncherInfo
{
    public string url;
    public string sha256;
}
