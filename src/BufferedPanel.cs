/*
 * Panel subclass that turns on double-buffered, user-drawn painting, with a full redraw on resize
 * and support for a transparent back color.
 */
using System.Windows.Forms;

namespace SytaLin.Launcher
{
    public class BufferedPanel : Panel
    {
        public BufferedPanel()
        {
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor | ControlStyles.UserPaint, true);
            UpdateStyles();
        }
    }
}
