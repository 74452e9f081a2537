using System.Collections.Generic;

/// <summary>The signed manifest.json, filled by JavaScriptSerializer.</summary>
public class Manifest
{
    public string version;
    public string baseUrl;
    public List<FileEntry> files;
    /// <summary>Files that only have to exist; a local copy is never replaced.</summary>
    public List<FileEntry> defaults;
    public LauncherInfo launcher;
}
