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
    readonly bool _wasDark = Theme.IsDarkMode();

    public SettingsFormTests()
    {
        Directory.CreateDirectory(_root);
        Environment.SetEnvironmentVariable(Resources.Messages.ww(), _root);
        Theme.SetDarkMode(false);
    }

    public void Dispose()
    {
        Theme.SetDarkMode(_wasDark);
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
    public void LookPageShowsThemedCardDropdownsAndNavigationInBothThemes()
    {
        using SettingsForm form = Show();
        var all = Descendants(form).ToList();
        var page = all.OfType<ScrollBarHidingPanel>().Single(p => p.Visible);
        var themeChoice = all.OfType<ComboPanel>().Single(c => c.AccessibleName == Resources.Messages.TO());
        var nav = all.OfType<Theme.FlatButton>().Where(b => b.Parent != null && b.Parent.Name == Resources.Messages.Bjz()).ToList();

        Assert.True(page.Width > Theme.ScaleForDpi(200) && page.Height > Theme.MeasureLineHeight(Theme.BodyFont()));
        Assert.Equal(2, themeChoice.GetItems().Count);
        Assert.Equal(1, themeChoice.SelectedIndex); // light
        Assert.True(themeChoice.Visible && themeChoice.Width >= Theme.ScaleForDpi(100));
        Assert.Equal(5, nav.Count);
        Assert.All(nav, b => Assert.True(b.IsGhost && b.Width >= Theme.MeasureTextWidth(b.Text, b.Font) && b.Height >= Theme.MeasureLineHeight(b.Font)));
        Assert.Equal(Theme.Background(), form.BackColor);

        Theme.SetDarkMode(true);
        Theme.ApplyThemeRecursive(form);
        Application.DoEvents();
        Assert.Equal(Theme.Background(), form.BackColor);
        Assert.True(Theme.ContrastRatio(Theme.Text2(), form.BackColor) >= 4.5);
    }

    [Fact]
    public void CloseChoiceIsSavedAndReadBackByTheNextDialog()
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

        using SettingsForm again = Show();
        Assert.Equal(2, Descendants(again).OfType<ComboPanel>().Single(c => c.AccessibleName == Resources.Messages.BKa()).SelectedIndex);
    }
}
