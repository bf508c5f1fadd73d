/*
 * Checks how SetupForm gates its install button: the button is enabled only for a valid ProScore
 * folder with the confirmation box ticked, and never while an install is running.
 */
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace DradaLor.Tests;

public class SetupFormTests
{
    [Fact]
    public void InstallIsEnabledForAValidFolderOnceTheBoxIsTicked()
    {
        var root = StandIn.Copy();
        using var form = new SetupForm();
        var path = form.Controls.OfType<TextBox>().Single();
        var confirmation = form.Controls.OfType<CheckBox>().Single();
        var install = form.Controls.OfType<Button>().Single(button => button.Text == "Install PelneNo Server Files");

        // Validation runs as the text changes, so a valid folder alone leaves the button off until
        // the box is ticked.
        path.Text = root;
        Assert.False(install.Enabled);
        confirmation.Checked = true;
        Assert.True(install.Enabled);

        // The Server subfolder has no ProScore.exe, so the button turns off and a label shows the
        // validation message.
        path.Text = Path.Combine(root, "Server");
        Assert.False(install.Enabled);
        Assert.Contains(form.Controls.OfType<Label>(), label => label.Text == "ProScore.exe was not found in the selected folder.");
    }

    [Fact]
    public void InstallStaysDisabledWhileAnInstallRuns()
    {
        var root = StandIn.Copy();
        using var form = new SetupForm();
        var confirmation = form.Controls.OfType<CheckBox>().Single();
        var install = form.Controls.OfType<Button>().Single(button => button.Text == "Install PelneNo Server Files");
        form.Controls.OfType<TextBox>().Single().Text = root;
        confirmation.Checked = true;

        // No message loop runs here, so the install never resumes on this thread and stays running.
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        // InstallAsync is private and is called through reflection; its returned task is dropped
        // because it never completes here.
        typeof(SetupForm).GetMethod("InstallAsync", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(form, null);
        // Unticking and ticking again reruns the enabling logic, which must still see the running
        // install.
        confirmation.Checked = false;
        confirmation.Checked = true;
        Assert.False(install.Enabled);
    }
}
