/*
 * The small borderless dark window shown while the launcher starts. A timer fills its loading bar
 * over about a second and a half; Finished turns true when the bar is full.
 */
using System.Drawing;
using System.Windows.Forms;

namespace SytaLin.Launcher
{
    internal sealed class SplashForm : Form
    {
        /// <summary>
        /// Forty ticks at the 40 ms interval fill the bar in about 1.6 seconds. The timer is the
        /// Windows Forms one, so Tick, _step and Finished all run on the UI thread.
        /// </summary>
        private const int Steps = 40;
        private readonly Timer _timer;
        private int _step;

        public bool Finished { get; private set; }

        public SplashForm()
        {
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterScreen;
            ShowInTaskbar = false;
            Size = new Size(460, 220);
            BackColor = Theme.Background;
            Text = "SytaLin Launcher";
            DoubleBuffered = true;
            _timer = new Timer { Interval = 40 };
            _timer.Tick += delegate
            {
                _step++;
                // Stopping at Steps keeps _step at 40 or below, so the fill computed in OnPaint
                // never grows wider than the bar.
                if (_step >= Steps)
                {
                    _timer.Stop();
                    Finished = true;
                }
                Invalidate();
            };
            // Counting starts only when the form first appears, so the bar stays empty until the
            // window is visible.
            Shown += delegate { _timer.Start(); };
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            using (Pen border = new Pen(Color.FromArgb(90, Theme.Amber)))
            {
                // Width - 1 and Height - 1 keep the right and bottom edges inside the window,
                // because DrawRectangle covers one pixel more than the size it is given.
                g.DrawRectangle(border, 0, 0, Width - 1, Height - 1);
            }
            TextRenderer.DrawText(g, "SYTALIN", Theme.DisplayFont(28f, FontStyle.Bold), new Rectangle(0, 50, Width, 50), Theme.Text, TextFormatFlags.HorizontalCenter);
            TextRenderer.DrawText(g, "DAYZ  •  SAKHAL  •  ЗАГРУЗКА ЛАУНЧЕРА", Theme.Font(8.5f, FontStyle.Bold), new Rectangle(0, 108, Width, 24), Theme.Muted, TextFormatFlags.HorizontalCenter);
            Rectangle bar = new Rectangle(60, 160, Width - 120, 6);
            using (SolidBrush track = new SolidBrush(Color.FromArgb(32, 38, 40)))
            using (SolidBrush fill = new SolidBrush(Theme.Amber))
            {
                g.FillRectangle(track, bar);
                // Multiplying before dividing keeps integer precision. With the 460-wide form the
                // bar is 340 pixels, so step 10 gives 340 * 10 / 40 = 85 pixels. Dividing first
                // would give 10 / 40 = 0.
                g.FillRectangle(fill, bar.X, bar.Y, bar.Width * _step / Steps, bar.Height);
            }
        }

        protected override void Dispose(bool disposing)
        {
            // The timer was created without a container, so the form must dispose it here.
            if (disposing) _timer.Dispose();
            base.Dispose(disposing);
        }
    }
}
