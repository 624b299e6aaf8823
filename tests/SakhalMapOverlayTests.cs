/*
 * The tactical map's mouse and key handlers: marker selection, the zoom limits and closing.
 */
using System;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace SytaLin.Launcher.Tests
{
    /// <summary>
    /// Calls the tactical map's non-public input handlers directly through reflection, so
    /// selection, zoom and closing can be tested without a real mouse or keyboard. Private fields
    /// are read back the same way to check the results.
    /// </summary>
    public class SakhalMapOverlayTests
    {
        /// <summary>
        /// Looks up a non-public instance method by name and invokes it with the arguments. When no
        /// such method exists, it returns the value of the non-public field of that name instead.
        /// </summary>
        internal static object Private(object target, string name, params object[] arguments)
        {
            BindingFlags flags = BindingFlags.Instance | BindingFlags.NonPublic;
            MethodInfo method = target.GetType().GetMethod(name, flags);
            return method != null ? method.Invoke(target, arguments) : target.GetType().GetField(name, flags).GetValue(target);
        }

        [Fact]
        public void MarkersSelectZoomStaysWithinLimitsAndCloseIsRaised()
        {
            using (SakhalMapOverlay map = new SakhalMapOverlay(new Bitmap(8, 8)) { Size = new Size(1200, 760) })
            {
                int closes = 0;
                map.CloseRequested += delegate { closes++; };
                RectangleF mapRect = (RectangleF)Private(map, "GetMapRectangle");
                // World point (12895, 8087) goes through the same ToScreen mapping the control
                // draws with, so the click lands near that marker whatever the control's size.
                PointF town = (PointF)Private(map, "ToScreen", new PointF(12895f, 8087f), mapRect);
                Private(map, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, (int)town.X + 5, (int)town.Y - 5, 0));
                Assert.Equal(2, Private(map, "_selected"));
                // A click 40 px away from the marker must leave the selection at 2.
                Private(map, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, (int)town.X + 40, (int)town.Y, 0));
                Assert.Equal(2, Private(map, "_selected"));

                // Twenty wheel notches and twenty minus presses overshoot both ends, which shows
                // the zoom is kept within 1 to 5; one plus from 1 gives 1.25, a step of 0.25.
                for (int i = 0; i < 20; i++) Private(map, "OnMouseWheel", new MouseEventArgs(MouseButtons.None, 0, 400, 400, 120));
                Assert.Equal(5f, Private(map, "_zoom"));
                for (int i = 0; i < 20; i++) Private(map, "OnKeyDown", new KeyEventArgs(Keys.Subtract));
                Assert.Equal(1f, Private(map, "_zoom"));
                Private(map, "OnKeyDown", new KeyEventArgs(Keys.Add));
                Assert.Equal(1.25f, Private(map, "_zoom"));

                // The click near the top-right corner and the Escape key each raise
                // CloseRequested, which is why the count is 2.
                Private(map, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, map.Width - 40, 30, 0));
                Private(map, "OnKeyDown", new KeyEventArgs(Keys.Escape));
                Assert.Equal(2, closes);
            }
        }
    }
}
