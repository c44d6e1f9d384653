/*
 * A blank control that repaints fully on resize, double-buffered, with an accessible name.
 */
using System.Windows.Forms;

namespace Unterrichtszeiten
{
  internal sealed class Canvas : Control
  {
    public Canvas()
    {
      DoubleBuffered = true;
      ResizeRedraw = true;
      AccessibleName = "Unterrichtszeiten";
    }
  }
}
