/*
 * Checks InstallFolderDialog against a temporary folder. INSTALL must be disabled when the space
 * asked for cannot fit. A typed path with a trailing separator must come back without it. A drive
 * root must be accepted once its confirmation box is answered Yes.
 */
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

public class InstallFolderDialogTests
{
    static Button InstallButton(Form f) { return f.Controls.OfType<Button>().Single(b => b.Text == "INSTALL"); }

    [Fact]
    public void InstallIsRefusedWhenShortOfSpaceAndGivesTheFolderWithoutTrailingSeparator()
    {
        string dir = Site.Temp();
        // long.MaxValue / 4 bytes is more than any disk can hold, so INSTALL must start disabled.
        using (var tooBig = new InstallFolderDialog(dir, long.MaxValue / 4, 10))
        {
            tooBig.Show();
            Assert.False(InstallButton(tooBig).Enabled);
        }
        using (var dlg = new InstallFolderDialog(dir, 1000, 10))
        {
            dlg.Show();
            dlg.Controls.OfType<TextBox>().Single().Text = dir + "/game/";
            InstallButton(dlg).PerformClick();
            Assert.Equal(DialogResult.OK, dlg.DialogResult);
            Assert.Equal(Path.Combine(dir, "game"), dlg.SelectedFolder);
        }
        using (var dlg = new InstallFolderDialog(dir, 1000, 10))
        {
            dlg.Show();
            dlg.Controls.OfType<TextBox>().Single().Text = "/";
            // The confirmation box for a root folder is modal, so this WinForms timer, which still
            // ticks inside the modal loop, finds the Yes button and clicks it, then stops itself.
            var answerYes = new Timer { Interval = 100 };
            answerYes.Tick += delegate
            {
                Button yes = Application.OpenForms.Cast<Form>().SelectMany(f => f.Controls.OfType<Button>()).FirstOrDefault(b => b.Text == "Yes");
                if (yes != null) { answerYes.Stop(); yes.PerformClick(); }
            };
            answerYes.Start();
            InstallButton(dlg).PerformClick();
            answerYes.Stop();
            Assert.Equal(Path.GetPathRoot(dir), dlg.SelectedFolder);
        }
        Directory.Delete(dir, true);
    }
}
