// Stand-in for the HighDpiMode API of newer Windows Forms, which net48 lacks: Mono's Windows Forms
// has no per-monitor DPI mode to set, so SetHighDpiMode does nothing.
namespace System.Windows.Forms
{
    public enum HighDpiMode { PerMonitorV2 }

    public static class HighDpiModeStandIn
    {
        extension(Application)
        {
            public static void SetHighDpiMode(HighDpiMode mode) { }
        }
    }
}
