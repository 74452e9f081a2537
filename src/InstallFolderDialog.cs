/*
 * Shows a modal folder picker before a download. The user types or browses for a folder, sees the
 * download size and the free space on its drive, and confirms. Each edit of the text box re-runs
 * UpdateInfo, which enables INSTALL when free space covers the download plus a 512 MB margin, or
 * when free space reads as 0. Accept normalizes the path and asks before installing into a bare
 * drive root. Only then does it store SelectedFolder and return OK. CANCEL closes with
 * DialogResult.Cancel and leaves SelectedFolder at the folder passed in.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

public class InstallFolderDialog : Form
{
    private static readonly Color Bg = Color.FromArgb(10, 13, 18);
    private static readonly Color Panel = Color.FromArgb(20, 28, 36);
    private static readonly Color Accent = Color.FromArgb(217, 177, 59);
    private static readonly Color TextColor = Color.FromArgb(220, 230, 242);
    private static readonly Color Muted = Color.FromArgb(130, 150, 165);

    private readonly TextBox _path;
    private readonly Label _info;
    private readonly Button _install;
    /// <summary>
    /// Totals supplied by the caller. They are used only for the size text and the free-space
    /// check.
    /// </summary>
    private readonly long _bytes;
    private readonly int _files;

    public string SelectedFolder { get; private set; }

    public InstallFolderDialog(string folder, long bytes, int files)
    {
        _bytes = bytes;
        _files = files;
        SelectedFolder = folder;

        Text = "Install L2Elnedex";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = false;
        ClientSize = new Size(600, 238);
        BackColor = Bg;
        ForeColor = TextColor;
        Font = new Font("Segoe UI", 9f);

        var title = new Label();
        title.Text = "Choose where to install L2Elnedex";
        title.Font = new Font("Segoe UI", 12f, FontStyle.Bold);
        title.AutoSize = true;
        title.Location = new Point(20, 18);
        title.ForeColor = TextColor;
        title.BackColor = Color.Transparent;
        Controls.Add(title);

        var help = new Label();
        help.Text = "The game files are placed directly in this folder. Any drive works.";
        help.AutoSize = true;
        help.Location = new Point(20, 48);
        help.ForeColor = Muted;
        help.BackColor = Color.Transparent;
        Controls.Add(help);

        var label = new Label();
        label.Text = "Install folder:";
        label.AutoSize = true;
        label.Location = new Point(20, 78);
        label.ForeColor = TextColor;
        label.BackColor = Color.Transparent;
        Controls.Add(label);

        _path = new TextBox();
        _path.Location = new Point(20, 100);
        _path.Size = new Size(444, 24);
        _path.Text = folder;
        _path.BackColor = Panel;
        _path.ForeColor = TextColor;
        _path.BorderStyle = BorderStyle.FixedSingle;
        // Every keystroke recomputes the size text and the enabled state of INSTALL.
        _path.TextChanged += delegate { UpdateInfo(); };
        Controls.Add(_path);

        var browse = new Button();
        browse.Text = "Browse...";
        browse.Location = new Point(472, 99);
        browse.Size = new Size(108, 26);
        browse.FlatStyle = FlatStyle.Flat;
        browse.FlatAppearance.BorderSize = 1;
        browse.FlatAppearance.BorderColor = Color.FromArgb(60, 80, 96);
        browse.BackColor = Panel;
        browse.ForeColor = TextColor;
        browse.Click += delegate { Browse(); };
        Controls.Add(browse);

        _info = new Label();
        _info.Location = new Point(20, 136);
        _info.Size = new Size(560, 42);
        _info.ForeColor = Muted;
        _info.BackColor = Color.Transparent;
        Controls.Add(_info);

        _install = new Button();
        _install.Text = "INSTALL";
        _install.Location = new Point(300, 186);
        _install.Size = new Size(136, 36);
        _install.FlatStyle = FlatStyle.Flat;
        _install.FlatAppearance.BorderSize = 0;
        _install.BackColor = Accent;
        _install.ForeColor = Color.FromArgb(18, 15, 8);
        _install.Font = new Font("Segoe UI", 9f, FontStyle.Bold);
        _install.Click += delegate { Accept(); };
        Controls.Add(_install);

        var cancel = new Button();
        cancel.Text = "CANCEL";
        cancel.Location = new Point(444, 186);
        cancel.Size = new Size(136, 36);
        cancel.FlatStyle = FlatStyle.Flat;
        cancel.FlatAppearance.BorderSize = 0;
        cancel.BackColor = Panel;
        cancel.ForeColor = TextColor;
        cancel.Font = new Font("Segoe UI", 9f, FontStyle.Bold);
        // Setting DialogResult on the button makes a click close the dialog with Cancel without
        // any handler.
        cancel.DialogResult = DialogResult.Cancel;
        Controls.Add(cancel);

        // Enter runs Accept through _install, and Escape acts as CANCEL.
        AcceptButton = _install;
        CancelButton = cancel;
        // The initial call fills the size text and the INSTALL state before the form is shown.
        UpdateInfo();
    }

    private void Browse()
    {
        using (var dialog = new FolderBrowserDialog())
        {
            dialog.Description = "Choose the folder where L2Elnedex will be installed (any drive)";
            dialog.ShowNewFolderButton = true;
            try
            {
                // Spaces and surrounding quotes are stripped, as in a pasted path. For a folder
                // that does not exist yet, the browser opens at its parent, and an invalid path
                // leaves the browser's default.
                string current = _path.Text.Trim().Trim('"');
                dialog.SelectedPath = Directory.Exists(current) ? current : Path.GetDirectoryName(current);
            }
            catch { }
            if (dialog.ShowDialog(this) == DialogResult.OK)
                _path.Text = dialog.SelectedPath;
        }
    }

    private void UpdateInfo()
    {
        string folder = _path.Text.Trim().Trim('"');
        long free = 0;
        string drive = "?";
        try
        {
            // GetFullPath resolves a relative entry against the current directory; the root is
            // then a drive such as "D:\".
            string root = Path.GetPathRoot(Path.GetFullPath(folder));
            drive = root;
            free = new DriveInfo(root).AvailableFreeSpace;
        }
        catch { }
        // Adds a 512 MB margin: for _bytes = 4294967296 (4 GB), needed is 4831838208 bytes, shown
        // as 4.5 GB.
        long needed = _bytes + 512L * 1024 * 1024;
        // 1073741824 is 2^30 bytes per GB, so 3221225472 bytes is shown as "3.0 GB".
        string text = string.Format("About {0:0.0} GB will be downloaded ({1} files).", _bytes / 1073741824.0, _files);
        if (free > 0)
            text += Environment.NewLine + string.Format("Free space on {0}: {1:0.0} GB (needed: {2:0.0} GB)", drive, free / 1073741824.0, needed / 1073741824.0);
        _info.Text = text;
        // A free value of 0, from a failed lookup or a drive that reports none, leaves INSTALL
        // enabled. Only a known shortfall disables it.
        _install.Enabled = free <= 0 || free >= needed;
    }

    private void Accept()
    {
        string folder = _path.Text.Trim().Trim('"');
        // An empty entry does nothing and the dialog stays open.
        if (folder.Length == 0) return;
        try
        {
            // Trailing separators are removed so "D:\Games\" and "D:\Games" give the same folder.
            // A root keeps its separator: "D:\" stays "D:\", as "D:" alone means that drive's
            // current folder.
            folder = Path.GetFullPath(folder);
            if (folder.Length > Path.GetPathRoot(folder).Length) folder = folder.TrimEnd('\\', '/');
        }
        catch
        {
            // GetFullPath throws on an invalid path. The user is warned and the dialog stays open
            // to correct it.
            MessageBox.Show(this, "The folder path is not valid.", "Install L2Elnedex", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        string root = null;
        try { root = Path.GetPathRoot(folder); } catch { }
        // Catches a drive root. For "D:\" the root equals folder, so confirmation is asked.
        // Answering No keeps the dialog open.
        if (root != null && string.Equals(root, folder, StringComparison.OrdinalIgnoreCase))
        {
            DialogResult answer = MessageBox.Show(this,
                "Install directly into " + folder + "?\n\n" +
                "A folder like " + folder.TrimEnd('\\', '/') + "\\L2Elnedex is cleaner.",
                "Install L2Elnedex", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            if (answer != DialogResult.Yes) return;
        }
        // SelectedFolder changes only here, after the path has been validated and any drive-root
        // prompt answered Yes.
        SelectedFolder = folder;
        DialogResult = DialogResult.OK;
        Close();
    }
}
