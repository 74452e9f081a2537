/// <summary>One game file in the manifest. path is relative to the install folder.</summary>
public class FileEntry
{
    public string path;
    public long size;
    public string sha256;
    /// <summary>An absolute URL here wins over baseUrl + path.</summary>
    public string url;
    /// <summary>Re-hashed before every start.</summary>
    public bool critical;
}
