/*
 * Draws tool strips flat, with no border and a plain background, filling hovered, pressed or
 * checked buttons with a colour and setting text colours to suit.
 */
using System.Drawing;
using System.Windows.Forms;

namespace Unterrichtszeiten
{
  internal sealed class PolishedRenderer : ToolStripProfessionalRenderer
  {
    public PolishedRenderer()
    {
      RoundedEdges = false;
    }

    static bool Dark(ToolStripItem item)
    {
      // Dark means BackColor brightness below 0.40; an item without an owner counts as light.
      return item.Owner is { } bar && bar.BackColor.GetBrightness() < .40f;
    }

    protected override void OnRenderToolStripBorder(ToolStripRenderEventArgs e) { }

    // The strip is flat in its own BackColor, which follows the theme.
    protected override void OnRenderToolStripBackground(ToolStripRenderEventArgs e) => e.Graphics.Clear(e.BackColor);

    protected override void OnRenderButtonBackground(ToolStripItemRenderEventArgs e)
    {
      bool isChecked = e.Item is ToolStripButton { Checked: true };
      if (!e.Item.Selected && !e.Item.Pressed && !isChecked)
        return;
      // The close item gets red whenever it is filled, even if checked.
      Color fill = e.Item.Name switch
      {
        "close" => Color.FromArgb(194, 45, 48),
        _ when isChecked => Color.FromArgb(245, 214, 0),
        _ when Dark(e.Item) => Color.FromArgb(64, 69, 65),
        _ => Color.FromArgb(224, 226, 220),
      };
      using var b = new SolidBrush(fill);
      // Insets one pixel per side horizontally and two vertically, so a 24-pixel-high item gets a
      // 20-pixel fill.
      e.Graphics.FillRectangle(b, new Rectangle(1, 2, e.Item.Width - 2, e.Item.Height - 4));
    }

    protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
    {
      // Dark text on the yellow checked fill, white on the red close fill.
      if (e.Item is ToolStripButton { Checked: true })
        e.TextColor = Color.FromArgb(32, 35, 34);
      else if (e.Item.Name == "close" && (e.Item.Selected || e.Item.Pressed))
        e.TextColor = Color.White;
      base.OnRenderItemText(e);
    }
  }
}
