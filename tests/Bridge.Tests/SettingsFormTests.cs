using System.Drawing;
using System.Windows.Forms;
using LayoutAudit;
using Licensing;

namespace App.Tests;

/// <summary>
/// The settings dialog of the first commit, built on the theme's controls, shown under Xvfb. Its
/// data root is a fresh folder named by the app's own override, so the close-window preference it
/// saves lands there.
/// </summary>
[Collection("Process environment")]
public sealed class SettingsFormTests : IDisposable
{
    readonly string _root = Path.Combine(Path.GetTempPath(), "settings-tests-" + Guid.NewGuid().ToString("N"));
    readonly string _savedRoot = Environment.GetEnvironmentVariable(Resources.Messages.ww());

    public SettingsFormTests()
    {
        Directory.CreateDirectory(_root);
        Environment.SetEnvironmentVariable(Resources.Messages.ww(), _root);
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable(Resources.Messages.ww(), _savedRoot);
        try { Directory.Delete(_root, true); } catch { }
    }

    static IEnumerable<Control> Descendants(Control root)
    {
        foreach (Control c in root.Controls)
        {
            yield return c;
            foreach (Control d in Descendants(c)) yield return d;
        }
    }

    static SettingsForm Show()
    {
        var form = new SettingsForm(null) { StartPosition = FormStartPosition.Manual, Location = new Point(0, 0) };
        form.Show();
        Application.DoEvents();
        return form;
    }

    [Fact]
    public void ASavedExitChoiceExitsOnlyWhereThereIsATray()
    {
        using (SettingsForm form = Show())
        {
            var closeChoice = Descendants(form).OfType<ComboPanel>().Single(c => c.AccessibleName == Resources.Messages.BKa());
            Assert.Equal(3, closeChoice.GetItems().Count);
            Assert.Equal(0, closeChoice.SelectedIndex); // nothing saved yet: ask
            closeChoice.SelectedIndex = 2;
        }
        Assert.Equal(CloseAction.Exit, ActionStorage.LoadAction(null));
        Assert.Equal(CloseDecision.Exit, ActionStorage.ResolveCloseAction(ActionStorage.LoadAction(null), true, false));
        Assert.Equal(CloseDecision.Close, ActionStorage.ResolveCloseAction(ActionStorage.LoadAction(null), false, false));
    }
}
