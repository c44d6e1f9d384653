/*
 * Checks that a clock window's toolbar choices (full screen, pin, theme) survive closing and are
 * restored by a new window, and that leaving full screen brings back the earlier windowed bounds.
 */
using System.Windows.Forms;
using Unterrichtszeiten;

public class ClockWindowTests
{
    [Fact]
    public void SettingsOutliveARestart()
    {
        var home = Path.Combine(Path.GetTempPath(), "Unterrichtszeiten.Tests");
        // Deleting the folder before pointing XDG_CONFIG_HOME at it means the first window finds
        // no state left over from earlier runs.
        if (Directory.Exists(home)) Directory.Delete(home, true);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", home);
        var window = new ClockWindow();
        window.Show();
        var small = window.Bounds;
        var items = window.Controls.OfType<ToolStrip>().Single().Items;
        // The theme is clicked twice, and the later asserts expect the dark "☾" theme. Close must
        // dispose the window so the next window reads what was saved.
        foreach (var name in new[] { "full", "pin", "theme", "theme", "close" }) items[name].PerformClick();
        Assert.True(window.IsDisposed);

        using var again = new ClockWindow();
        again.Show();
        var strip = again.Controls.OfType<ToolStrip>().Single();
        Assert.Equal((true, FormBorderStyle.None, Screen.PrimaryScreen.Bounds), (((ToolStripButton)strip.Items["full"]).Checked, again.FormBorderStyle, again.Bounds));
        Assert.True(again.TopMost);
        Assert.Equal("☾", strip.Items["theme"].Text);
        Assert.True(strip.BackColor.GetBrightness() < .4f);
        strip.Items["full"].PerformClick();
        // The bounds captured before full screen must come back, so the windowed size has to be
        // kept alongside the full-screen flag.
        Assert.Equal((FormBorderStyle.Sizable, small), (again.FormBorderStyle, again.Bounds));
    }
}
