/*
 * Draws a full-window map of Sakhal with GDI+: a square island image in a left map panel, six
 * selectable town markers, and an information column on the right. World coordinates from 0 to
 * 15360 are projected onto the current map rectangle. That rectangle is sized from MapArea, scaled
 * by _zoom and offset by _pan. Mouse clicks select markers, press the zoom buttons or start a
 * drag, while the wheel and the plus and minus keys zoom around a fixed screen point. Closing the
 * overlay and opening the web map are left to the host through two events.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace SytaLin.Launcher
{
    public sealed class SakhalMapOverlay : Control
    {
        /// <summary>
        /// Side length of the square world in game units; both axes of _worldPoints run from 0 to
        /// this value.
        /// </summary>
        private const float WorldSize = 15360f;

        private readonly Image _map;
        /// <summary>
        /// Kept in step with _worldPoints: entry i names the marker at _worldPoints[i], and
        /// _selected indexes both arrays.
        /// </summary>
        private readonly string[] _names = new string[] { "ПЕТРОПАВЛОВСК", "СЕВЕРОМОРСК", "АНИВА", "РУДНОГОРСК", "ВОСТОК", "ЯСНОМОРСК" };
        /// <summary>
        /// X grows east and Y grows north; ToScreen flips Y, so a larger Y is drawn higher on
        /// screen.
        /// </summary>
        private readonly PointF[] _worldPoints = new PointF[]
        {
            new PointF(4749f, 4665f),
            new PointF(9544f, 1704f),
            new PointF(12895f, 8087f),
            new PointF(13587f, 3208f),
            new PointF(13910f, 7023f),
            new PointF(6951f, 2029f)
        };
        /// <summary>
        /// SetZoom keeps this between 1 and 5; at 1 the map fills 94% of the smaller side of
        /// MapArea.
        /// </summary>
        private float _zoom = 1f;
        /// <summary>
        /// -1 means no town is selected, and the info column then shows its prompt text.
        /// </summary>
        private int _selected = -1;
        /// <summary>
        /// Screen-pixel offset of the map from its centered position, changed by dragging and by
        /// SetZoom and cleared by the 1:1 button.
        /// </summary>
        private PointF _pan;
        private bool _dragging;
        /// <summary>
        /// Mouse position and _pan at the start of a drag; each move sets _pan to _panOrigin plus
        /// the whole mouse offset since then, so rounding does not add up over many moves.
        /// </summary>
        private Point _dragOrigin;
        private PointF _panOrigin;

        /// <summary>
        /// Raised by the × button and by Escape; the host decides what closing means.
        /// </summary>
        public event EventHandler CloseRequested;
        /// <summary>
        /// Raised only by a click on the gold button in the info column.
        /// </summary>
        public event EventHandler FullWebMapRequested;

        public SakhalMapOverlay(Image map)
        {
            _map = map;
            TabStop = true;
            Cursor = Cursors.Default;
            // Opaque stops WinForms from painting a background, because OnPaint clears and fills
            // the whole client area itself; Selectable lets Focus give the control keyboard input.
            SetStyle(ControlStyles.UserPaint | ControlStyles.Opaque | ControlStyles.ResizeRedraw | ControlStyles.Selectable | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        }

        private Rectangle MapArea
        {
            // Left map panel below the 88 px header; it never shrinks below 320×280 px, even when
            // the control is smaller than that.
            get { return new Rectangle(22, 88, Math.Max(320, Width - 390), Math.Max(280, Height - 112)); }
        }

        private Rectangle InfoArea
        {
            // Right column, 324 px wide and 22 px from the right edge, with the same top and
            // height as MapArea.
            get { return new Rectangle(Width - 346, 88, 324, Math.Max(280, Height - 112)); }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // Low interpolation while dragging keeps repaints of the scaled image cheap; high
            // quality returns on the first repaint after the drag ends.
            g.InterpolationMode = _dragging ? InterpolationMode.Low : InterpolationMode.HighQualityBilinear;
            g.Clear(Color.FromArgb(5, 9, 12));

            using (LinearGradientBrush header = new LinearGradientBrush(new Rectangle(0, 0, Width, 72), Color.FromArgb(20, 24, 25), Color.FromArgb(6, 10, 13), 0f))
            {
                g.FillRectangle(header, 0, 0, Width, 72);
            }
            using (Pen line = new Pen(Color.FromArgb(125, Theme.Amber)))
            {
                g.DrawLine(line, 22, 71, Width - 22, 71);
            }
            DrawText(g, "DAYZ JALRINO  //  ТАКТИЧЕСКАЯ КАРТА", Theme.DisplayFont(18f, FontStyle.Bold), Theme.Text, new Rectangle(24, 13, 650, 30), ContentAlignment.MiddleLeft);
            DrawText(g, "SAKHAL  •  15.36 × 15.36 КМ  •  КОЛЕСО — МАСШТАБ  •  ЛКМ — ПЕРЕМЕЩЕНИЕ", Theme.Font(8f, FontStyle.Bold), Theme.Amber, new Rectangle(25, 43, 740, 20), ContentAlignment.MiddleLeft);

            Rectangle closeRect = CloseRect();
            using (SolidBrush closeBrush = new SolidBrush(Color.FromArgb(42, 46, 48)))
            {
                g.FillRectangle(closeBrush, closeRect);
            }
            DrawText(g, "×", Theme.DisplayFont(17f, FontStyle.Regular), Theme.Text, closeRect, ContentAlignment.MiddleCenter);

            Rectangle mapArea = MapArea;
            using (SolidBrush background = new SolidBrush(Color.FromArgb(3, 7, 9)))
            {
                g.FillRectangle(background, mapArea);
            }
            // The clip keeps the zoomed or panned image, grid and markers inside the map panel; it
            // is reset before the border and buttons are drawn.
            g.SetClip(mapArea);
            RectangleF mapRect = GetMapRectangle();
            if (_map != null)
            {
                g.DrawImage(_map, mapRect);
            }
            // A semi-transparent black layer darkens the image so the amber grid and markers stand
            // out.
            using (SolidBrush shade = new SolidBrush(Color.FromArgb(42, 0, 0, 0)))
            {
                g.FillRectangle(shade, mapArea);
            }
            DrawGrid(g, mapRect);
            DrawMarkers(g, mapRect);
            g.ResetClip();
            using (Pen border = new Pen(Color.FromArgb(90, 185, 151, 64)))
            {
                g.DrawRectangle(border, mapArea.X, mapArea.Y, mapArea.Width - 1, mapArea.Height - 1);
            }
            DrawMapControls(g, mapArea);
            DrawInformation(g, InfoArea);
        }

        /// <summary>
        /// Seven dashed lines on each axis split the map rectangle into 8×8 cells, each 1920 world
        /// units across (15360 / 8). The lines come from mapRect, so they zoom and pan with the
        /// image.
        /// </summary>
        private void DrawGrid(Graphics g, RectangleF mapRect)
        {
            using (Pen pen = new Pen(Color.FromArgb(42, Theme.Amber), 1f))
            {
                pen.DashStyle = DashStyle.Dash;
                for (int i = 1; i < 8; i++)
                {
                    float x = mapRect.Left + mapRect.Width * i / 8f;
                    float y = mapRect.Top + mapRect.Height * i / 8f;
                    g.DrawLine(pen, x, mapRect.Top, x, mapRect.Bottom);
                    g.DrawLine(pen, mapRect.Left, y, mapRect.Right, y);
                }
            }
        }

        private void DrawMarkers(Graphics g, RectangleF mapRect)
        {
            for (int i = 0; i < _worldPoints.Length; i++)
            {
                PointF point = ToScreen(_worldPoints[i], mapRect);
                bool selected = i == _selected;
                // The selected marker is drawn larger (radius 12 against 9) and filled amber; its
                // glow reaches 7 px beyond the outline.
                float radius = selected ? 12f : 9f;
                using (SolidBrush glow = new SolidBrush(Color.FromArgb(selected ? 100 : 52, Theme.Amber)))
                {
                    g.FillEllipse(glow, point.X - radius - 7f, point.Y - radius - 7f, (radius + 7f) * 2f, (radius + 7f) * 2f);
                }
                using (SolidBrush fill = new SolidBrush(selected ? Theme.Amber : Color.FromArgb(16, 21, 22)))
                using (Pen outline = new Pen(Theme.Amber, 2f))
                {
                    g.FillEllipse(fill, point.X - radius, point.Y - radius, radius * 2f, radius * 2f);
                    g.DrawEllipse(outline, point.X - radius, point.Y - radius, radius * 2f, radius * 2f);
                }
                using (SolidBrush dot = new SolidBrush(selected ? Color.FromArgb(18, 16, 8) : Theme.Amber))
                {
                    g.FillEllipse(dot, point.X - 2.5f, point.Y - 2.5f, 5f, 5f);
                }
                // Every marker gets a label once zoom reaches 1.15, which one wheel step (1.18) is
                // enough for; at zoom 1 only the selected town is labeled.
                if (_zoom >= 1.15f || selected)
                {
                    Rectangle labelRect = new Rectangle((int)point.X + 13, (int)point.Y - 12, 150, 24);
                    TextRenderer.DrawText(g, _names[i], Theme.Font(7.3f, FontStyle.Bold), labelRect, Theme.Text, TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                }
            }
        }

        /// <summary>
        /// These button rectangles must match MapMinusRect, MapResetRect and MapPlusRect, which
        /// OnMouseDown uses for hit testing, so change them together.
        /// </summary>
        private void DrawMapControls(Graphics g, Rectangle area)
        {
            DrawControl(g, new Rectangle(area.Right - 150, area.Bottom - 48, 40, 34), "−");
            DrawControl(g, new Rectangle(area.Right - 106, area.Bottom - 48, 54, 34), "1:1");
            DrawControl(g, new Rectangle(area.Right - 48, area.Bottom - 48, 34, 34), "+");
            DrawText(g, "X / Z  •  ВЫБЕРИТЕ МАРКЕР ПРИБРЕЖНОГО ГОРОДА", Theme.Font(7.3f, FontStyle.Bold), Color.FromArgb(215, 220, 221), new Rectangle(area.X + 15, area.Bottom - 44, 430, 28), ContentAlignment.MiddleLeft);
        }

        private void DrawControl(Graphics g, Rectangle rect, string text)
        {
            using (SolidBrush fill = new SolidBrush(Color.FromArgb(225, 11, 16, 18)))
            {
                g.FillRectangle(fill, rect);
            }
            using (Pen border = new Pen(Color.FromArgb(145, Theme.Amber)))
            {
                g.DrawRectangle(border, rect);
            }
            DrawText(g, text, Theme.DisplayFont(10f, FontStyle.Bold), Theme.Text, rect, ContentAlignment.MiddleCenter);
        }

        private void DrawInformation(Graphics g, Rectangle rect)
        {
            using (SolidBrush fill = new SolidBrush(Color.FromArgb(238, 7, 12, 15)))
            {
                g.FillRectangle(fill, rect);
            }
            using (Pen border = new Pen(Color.FromArgb(88, Theme.Amber)))
            {
                g.DrawRectangle(border, rect.X, rect.Y, rect.Width - 1, rect.Height - 1);
            }
            DrawText(g, "КАРТА ПРОЕКТА", Theme.Font(7.5f, FontStyle.Bold), Theme.Amber, new Rectangle(rect.X + 20, rect.Y + 18, rect.Width - 40, 22), ContentAlignment.MiddleLeft);
            DrawText(g, "САХАЛ", Theme.DisplayFont(24f, FontStyle.Bold), Theme.Text, new Rectangle(rect.X + 18, rect.Y + 48, rect.Width - 36, 42), ContentAlignment.MiddleLeft);
            DrawText(g, "11 075 ТОЧЕК  /  60 ЛОКАЦИЙ", Theme.Font(8f, FontStyle.Bold), Theme.Muted, new Rectangle(rect.X + 20, rect.Y + 92, rect.Width - 40, 24), ContentAlignment.MiddleLeft);
            using (Pen divider = new Pen(Color.FromArgb(65, Theme.Muted)))
            {
                g.DrawLine(divider, rect.X + 20, rect.Y + 126, rect.Right - 20, rect.Y + 126);
            }

            if (_selected < 0)
            {
                DrawText(g, "ВЫБЕРИТЕ ТОЧКУ", Theme.DisplayFont(16f, FontStyle.Bold), Theme.Text, new Rectangle(rect.X + 20, rect.Y + 150, rect.Width - 40, 32), ContentAlignment.MiddleLeft);
                DrawText(g, "Нажмите на золотой маркер. Карта покажет координаты приморского города и параметры появления персонажа.", Theme.Font(9f, FontStyle.Regular), Color.FromArgb(202, 209, 212), new Rectangle(rect.X + 20, rect.Y + 195, rect.Width - 40, 88), ContentAlignment.TopLeft);
            }
            else
            {
                // Coordinates are cut to whole units and padded to five digits, so 4749 is shown
                // as 04749.
                PointF world = _worldPoints[_selected];
                DrawText(g, _names[_selected], Theme.DisplayFont(15f, FontStyle.Bold), Theme.Text, new Rectangle(rect.X + 20, rect.Y + 148, rect.Width - 40, 38), ContentAlignment.MiddleLeft);
                DrawText(g, "X " + ((int)world.X).ToString("00000") + "  /  Z " + ((int)world.Y).ToString("00000"), Theme.Font(9f, FontStyle.Bold), Theme.Amber, new Rectangle(rect.X + 20, rect.Y + 190, rect.Width - 40, 25), ContentAlignment.MiddleLeft);
                DrawText(g, "БЕЗОПАСНОЕ ПОЯВЛЕНИЕ", Theme.Font(8f, FontStyle.Bold), Theme.Green, new Rectangle(rect.X + 20, rect.Y + 235, rect.Width - 40, 22), ContentAlignment.MiddleLeft);
                DrawText(g, "Сервер подберёт свободную позицию в радиусе 120–280 метров рядом с выбранным населённым пунктом.", Theme.Font(8.6f, FontStyle.Regular), Color.FromArgb(205, 212, 215), new Rectangle(rect.X + 20, rect.Y + 263, rect.Width - 40, 72), ContentAlignment.TopLeft);
                DrawText(g, "ПОВТОРНЫЙ ВЫБОР: 30 МИНУТ", Theme.Font(8f, FontStyle.Bold), Theme.RedBright, new Rectangle(rect.X + 20, rect.Y + 350, rect.Width - 40, 24), ContentAlignment.MiddleLeft);
            }

            // FullMapRect is also used by OnMouseDown, so the drawn button and its click area
            // always match.
            Rectangle button = FullMapRect();
            using (LinearGradientBrush buttonBrush = new LinearGradientBrush(button, Theme.Amber, Color.FromArgb(185, 125, 15), 90f))
            {
                g.FillRectangle(buttonBrush, button);
            }
            DrawText(g, "ОТКРЫТЬ ПОЛНУЮ WEB-КАРТУ  ›", Theme.DisplayFont(9f, FontStyle.Bold), Color.FromArgb(20, 17, 8), button, ContentAlignment.MiddleCenter);
            DrawText(g, "Слои лута, животных, воды, PvP-зон и поиск координат", Theme.Font(7.2f, FontStyle.Regular), Theme.Muted, new Rectangle(rect.X + 18, button.Bottom + 8, rect.Width - 36, 34), ContentAlignment.TopCenter);
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            // Taking focus on any click lets OnKeyDown receive Escape and the zoom keys.
            Focus();
            if (e.Button == MouseButtons.Left)
            {
                // The zoom buttons lie inside MapArea, so they are tested here after the markers:
                // a click within 20 px of a marker selects it, even when that marker lies under a
                // button.
                if (MapArea.Contains(e.Location))
                {
                    int hit = HitMarker(e.Location);
                    if (hit >= 0)
                    {
                        _selected = hit;
                        Invalidate();
                        return;
                    }
                    if (MapMinusRect().Contains(e.Location))
                    {
                        // At zoom 1 the minus button clamps back to 1, and SetZoom returns without
                        // a repaint.
                        SetZoom(_zoom / 1.3f, e.Location);
                        return;
                    }
                    if (MapResetRect().Contains(e.Location))
                    {
                        _zoom = 1f;
                        _pan = PointF.Empty;
                        Invalidate();
                        return;
                    }
                    if (MapPlusRect().Contains(e.Location))
                    {
                        SetZoom(_zoom * 1.3f, e.Location);
                        return;
                    }
                    // Any other left click on the map starts a drag, which lasts until the next
                    // mouse-up.
                    _dragging = true;
                    _dragOrigin = e.Location;
                    _panOrigin = _pan;
                    Cursor = Cursors.SizeAll;
                }
                else if (CloseRect().Contains(e.Location))
                {
                    if (CloseRequested != null) CloseRequested(this, EventArgs.Empty);
                }
                else if (FullMapRect().Contains(e.Location) && FullWebMapRequested != null)
                {
                    FullWebMapRequested(this, EventArgs.Empty);
                }
            }
            base.OnMouseDown(e);
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            if (_dragging)
            {
                // Example: pan starting at (0,0) with a drag from (400,300) to (430,290) gives pan
                // (30,−10), so the map moves with the cursor.
                _pan = new PointF(_panOrigin.X + e.X - _dragOrigin.X, _panOrigin.Y + e.Y - _dragOrigin.Y);
                Invalidate();
            }
            base.OnMouseMove(e);
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            // Any button release ends the drag. No repaint is requested here.
            _dragging = false;
            Cursor = Cursors.Default;
            base.OnMouseUp(e);
        }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            if (MapArea.Contains(e.Location))
            {
                // One step in multiplies by 1.18 and one step out by 0.85; together they give
                // about 1.003, so zoom drifts slightly over many in-and-out steps until a clamp
                // limit is hit.
                SetZoom(_zoom * (e.Delta > 0 ? 1.18f : 0.85f), e.Location);
            }
            base.OnMouseWheel(e);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            // Escape raises CloseRequested without returning, so the zoom keys are still tested
            // and the base handler still runs.
            if (e.KeyCode == Keys.Escape && CloseRequested != null)
            {
                CloseRequested(this, EventArgs.Empty);
            }
            // Keyboard zoom anchors at the middle of MapArea, so the map point under the panel
            // center stays in place.
            Point center = new Point(MapArea.X + MapArea.Width / 2, MapArea.Y + MapArea.Height / 2);
            if (e.KeyCode == Keys.Add || e.KeyCode == Keys.Oemplus)
            {
                SetZoom(_zoom * 1.25f, center);
            }
            if (e.KeyCode == Keys.Subtract || e.KeyCode == Keys.OemMinus)
            {
                SetZoom(_zoom * 0.8f, center);
            }
            base.OnKeyDown(e);
        }

        /// <summary>
        /// Clamps the new zoom to 1–5 and changes _pan so the map point under anchor stays put.
        /// Example: MapArea center (200,200), pan 0, anchor (300,200), zoom 1 to 1.3. The point is
        /// 100 px right of the map center, and 130 px after scaling. The new pan X is 300 − 130 −
        /// 200 = −30, so the map center moves to 170 and the point is still drawn at 300.
        /// </summary>
        private void SetZoom(float value, Point anchor)
        {
            float zoom = Math.Max(1f, Math.Min(5f, value));
            // Changes under 0.001, such as zooming past a limit, leave the view alone and skip the
            // repaint.
            if (Math.Abs(zoom - _zoom) < 0.001f)
            {
                return;
            }
            float factor = zoom / _zoom;
            Rectangle area = MapArea;
            float centerX = area.X + area.Width / 2f;
            float centerY = area.Y + area.Height / 2f;
            PointF mapCenter = new PointF(centerX + _pan.X, centerY + _pan.Y);
            _pan = new PointF(anchor.X - (anchor.X - mapCenter.X) * factor - centerX, anchor.Y - (anchor.Y - mapCenter.Y) * factor - centerY);
            _zoom = zoom;
            Invalidate();
        }

        /// <summary>
        /// Returns the first marker, in array order, whose center lies within 20 px of the mouse
        /// (400 is 20 squared), or −1 if none does. It uses the same projection as DrawMarkers, so
        /// it follows zoom and pan.
        /// </summary>
        private int HitMarker(Point mouse)
        {
            RectangleF mapRect = GetMapRectangle();
            for (int i = 0; i < _worldPoints.Length; i++)
            {
                PointF point = ToScreen(_worldPoints[i], mapRect);
                float dx = point.X - mouse.X;
                float dy = point.Y - mouse.Y;
                if (dx * dx + dy * dy <= 400f)
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// Builds a square 94% of MapArea's smaller side, scaled by _zoom, centered in MapArea and
        /// shifted by _pan. Example: a 600×400 area at zoom 2 gives 376 × 2 = 752 px, and its left
        /// edge is area.X + (600 − 752) / 2 = area.X − 76 before panning.
        /// </summary>
        private RectangleF GetMapRectangle()
        {
            Rectangle area = MapArea;
            float baseSize = Math.Min(area.Width, area.Height) * 0.94f;
            float size = baseSize * _zoom;
            return new RectangleF(area.X + (area.Width - size) / 2f + _pan.X, area.Y + (area.Height - size) / 2f + _pan.Y, size, size);
        }

        /// <summary>
        /// Scales world units linearly into mapRect and flips Y. Example: with mapRect at (100,100)
        /// and 500 px wide, the point (4749, 4665) lands at about (254.6, 448.1).
        /// </summary>
        private PointF ToScreen(PointF world, RectangleF mapRect)
        {
            return new PointF(mapRect.Left + world.X / WorldSize * mapRect.Width, mapRect.Top + (WorldSize - world.Y) / WorldSize * mapRect.Height);
        }

        /// <summary>
        /// Top-right close button, shared by OnPaint and OnMouseDown.
        /// </summary>
        private Rectangle CloseRect()
        {
            return new Rectangle(Width - 62, 16, 40, 38);
        }

        private Rectangle FullMapRect()
        {
            Rectangle info = InfoArea;
            return new Rectangle(info.X + 18, info.Bottom - 91, info.Width - 36, 48);
        }

        private Rectangle MapMinusRect()
        {
            Rectangle area = MapArea;
            return new Rectangle(area.Right - 150, area.Bottom - 48, 40, 34);
        }

        private Rectangle MapResetRect()
        {
            Rectangle area = MapArea;
            return new Rectangle(area.Right - 106, area.Bottom - 48, 54, 34);
        }

        private Rectangle MapPlusRect()
        {
            Rectangle area = MapArea;
            return new Rectangle(area.Right - 48, area.Bottom - 48, 34, 34);
        }

        /// <summary>
        /// Turns the few ContentAlignment values used here into TextFormatFlags; any other
        /// alignment, TopLeft included, draws from the top left. Every call wraps words and adds no
        /// padding.
        /// </summary>
        private static void DrawText(Graphics g, string text, Font font, Color color, Rectangle bounds, ContentAlignment alignment)
        {
            TextFormatFlags flags = TextFormatFlags.WordBreak | TextFormatFlags.NoPadding;
            if (alignment == ContentAlignment.MiddleCenter)
            {
                flags |= TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter;
            }
            else if (alignment == ContentAlignment.TopCenter)
            {
                flags |= TextFormatFlags.HorizontalCenter;
            }
            else if (alignment == ContentAlignment.MiddleLeft)
            {
                flags |= TextFormatFlags.VerticalCenter;
            }
            TextRenderer.DrawText(g, text, font, bounds, color, flags);
        }
    }
}
