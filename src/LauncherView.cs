/*
 * Draws the whole launcher screen in a fixed 1280x720 design space and scales it to whatever size
 * the control is given. The constructor lays out the card and social-button rectangles, loads
 * embedded artwork, parses the icon paths, starts a roughly 30 fps repaint timer and creates the
 * Backend. Render then paints layers in a fixed order: background, shading, wordmark, controls,
 * news and status bar, with the border last. Internal fields such as PlayEnabled, PlayText,
 * Progress and ServerStatus are the state Render reads. Refresh and CloseWindow post their work to
 * the UI thread, so code on any thread may call them.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;

namespace MitaFen
{
    // Artboard-scaled launcher. All drawing happens in a 1280x720 design
    // space; the view scales that space to the window's size, and
    // hit-tests in that space.
    public partial class LauncherView : Control
    {
        /// <summary>
        /// W and H are the design-space size that every Rect here is expressed in, and Radius
        /// rounds both the outer clip and the module panel.
        /// </summary>
        private const double W = 1280, H = 720, Radius = 18;

        // SVG path ports (24-unit viewBox) from the artboard.
        private const string PathX = "M18.901 1.153h3.68l-8.04 9.19L24 22.846h-7.406l-5.8-7.584-6.638 7.584H.474l8.6-9.83L0 1.154h7.594l5.243 6.932ZM17.61 20.644h2.039L6.486 3.24H4.298Z";
        private const string PathDiscord = "M20.317 4.3698a19.7913 19.7913 0 0 0-4.8851-1.5152.0741.0741 0 0 0-.0785.0371c-.211.3753-.4447.8648-.6083 1.2495-1.8447-.2762-3.68-.2762-5.4868 0-.1636-.3933-.4058-.8742-.6177-1.2495a.077.077 0 0 0-.0785-.037 19.7363 19.7363 0 0 0-4.8852 1.515.0699.0699 0 0 0-.0321.0277C.5334 9.0458-.319 13.5799.0992 18.0578a.0824.0824 0 0 0 .0312.0561c2.0528 1.5076 4.0413 2.4228 5.9929 3.0294a.0777.0777 0 0 0 .0842-.0276c.4616-.6304.8731-1.2952 1.226-1.9942a.076.076 0 0 0-.0416-.1057c-.6528-.2476-1.2743-.5495-1.8722-.8923a.077.077 0 0 1-.0076-.1277c.1258-.0943.2517-.1923.3718-.2914a.0743.0743 0 0 1 .0776-.0105c3.9278 1.7933 8.18 1.7933 12.0614 0a.0739.0739 0 0 1 .0785.0095c.1202.099.246.1981.3728.2924a.077.077 0 0 1-.0066.1276 12.2986 12.2986 0 0 1-1.873.8914.0766.0766 0 0 0-.0407.1067c.3604.698.7719 1.3628 1.225 1.9932a.076.076 0 0 0 .0842.0286c1.961-.6067 3.9495-1.5219 6.0023-3.0294a.077.077 0 0 0 .0313-.0552c.5004-5.177-.8382-9.6739-3.5485-13.6604a.061.061 0 0 0-.0312-.0286zM8.02 15.3312c-1.1825 0-2.1569-1.0857-2.1569-2.419 0-1.3332.9555-2.4189 2.157-2.4189 1.2108 0 2.1757 1.0952 2.1568 2.419 0 1.3332-.9555 2.4189-2.1569 2.4189zm7.9748 0c-1.1825 0-2.1569-1.0857-2.1569-2.419 0-1.3332.9554-2.4189 2.1569-2.4189 1.2108 0 2.1757 1.0952 2.1568 2.419 0 1.3332-.9554 2.4189-2.1568 2.4189Z";

        /// <summary>
        /// Colours are ARGB, so the first argument is alpha: Panel (238) and Card (244) are
        /// slightly see-through, and the rest are opaque.
        /// </summary>
        private static readonly Color Accent = Color.FromArgb(255, 104, 255, 64);
        private static readonly Color AccentHi = Color.FromArgb(255, 157, 255, 118);
        private static readonly Color Cyan = Color.FromArgb(255, 49, 218, 226);
        private static readonly Color InkOnAcc = Color.FromArgb(255, 5, 24, 15);
        private static readonly Color Muted = Color.FromArgb(255, 157, 177, 190);
        private static readonly Color Ink = Color.FromArgb(255, 5, 16, 23);
        private static readonly Color Panel = Color.FromArgb(238, 5, 18, 26);
        private static readonly Color Card = Color.FromArgb(244, 10, 27, 37);

        // Design-space geometry (matches the artboard).
        private static readonly Rect PlayRect = new Rect(54, 540, 316, 58);
        /// <summary>
        /// The two title-bar glyph boxes sit 6 units apart, and CloseRect ends at x 1266, 14 units
        /// inside the right edge.
        /// </summary>
        private static readonly Rect MinRect = new Rect(1196, 16, 32, 26);
        private static readonly Rect CloseRect = new Rect(1234, 16, 32, 26);
        private static readonly Rect ProgRect = new Rect(54, 628, 316, 8);

        private readonly Window _window;
        private Bitmap? _bg, _wordmark;
        /// <summary>
        /// Set from PathX and PathDiscord in the constructor, and left null if Geometry.Parse
        /// throws.
        /// </summary>
        private Geometry? _iconX, _iconDiscord;
        /// <summary>
        /// PlayEnabled decides which of the two button styles DrawPlay paints; while it is false,
        /// press feedback is ignored.
        /// </summary>
        internal bool PlayEnabled, Ready;
        internal int Progress;
        internal bool Indeterminate;
        /// <summary>
        /// Runs from 0 up to 1 and wraps; the repaint timer advances it.
        /// </summary>
        private double _indetPhase;
        /// <summary>
        /// Holds three link strings, the same count as _social and _cards.
        /// </summary>
        private readonly string[] _socialUrl = { "https://x.com/ExampleStudio", "https://discord.gg/example", "https://www.game.example" };
        private readonly Rect[] _social = new Rect[3];
        private readonly Rect[] _cards = new Rect[3];
        private bool _hoverPlay, _hoverMin, _hoverClose, _playDown;
        /// <summary>
        /// A value of -1 means nothing is hovered; otherwise the value is an index into _social or
        /// _cards.
        /// </summary>
        private int _hoverSocial = -1, _hoverCard = -1;
        internal string Status = "Starting...";
        internal string TransferInfo = "";
        internal string PlayText = "CHECKING";
        /// <summary>
        /// Only "online" and "offline" are recognised by DrawStatusBar, and any other value shows
        /// the checking state.
        /// </summary>
        internal string ServerStatus = "checking";
        internal NewsItem[] News = Array.Empty<NewsItem>();
        internal Bitmap?[] NewsThumbs = new Bitmap?[3];
        private readonly Backend _backend;

        public LauncherView(Window window)
        {
            _window = window;

            // Stacks the three cards vertically with a 14-unit gap, giving y 100, 286 and 472; the
            // last card ends at 644, above the status bar.
            int cw = 258, ch = 172, gap = 14, cx = 974, cy = 100;
            for (int i = 0; i < 3; i++)
                _cards[i] = new Rect(cx, cy + i * (ch + gap), cw, ch);

            // Places three 34-unit square buttons in a row at x 1032, 1076 and 1120, 10 units
            // apart.
            int rx = 1032, ry = 24, rs = 34, rg = 10;
            for (int i = 0; i < 3; i++)
                _social[i] = new Rect(rx + i * (rs + rg), ry, rs, rs);

            // A missing or undecodable resource leaves the field null, and Render falls back to a
            // plain fill (background) or skips drawing (wordmark).
            _bg = LoadEmbedded("bg.jpg");
            _wordmark = LoadEmbedded("wordmark.png");
            try { _iconX = Geometry.Parse(PathX); } catch { }
            try { _iconDiscord = Geometry.Parse(PathDiscord); } catch { }

            // Repaint clock: animates the indeterminate sweep and keeps
            // hover/press feedback current.
            var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(33) };
            timer.Tick += (_, __) =>
            {
                // With 0.025 per 33 ms tick, one full sweep takes 40 ticks, about 1.3 s;
                // subtracting 1 instead of resetting keeps the step even across the wrap.
                _indetPhase += 0.025;
                if (_indetPhase > 1) _indetPhase -= 1;
                InvalidateVisual();
            };
            timer.Start();

            // The Backend is given this view and started last, after the layout arrays and timer
            // are ready.
            _backend = new Backend(this);
            _backend.Start();
        }

        /// <summary>
        /// The name must match the manifest resource name exactly. A null stream, or any exception
        /// while decoding, yields null instead of an error.
        /// </summary>
        private static Bitmap? LoadEmbedded(string name)
        {
            try
            {
                using Stream? s = Assembly.GetExecutingAssembly().GetManifestResourceStream(name);
                return s is null ? null : new Bitmap(s);
            }
            catch { return null; }
        }

        /// <summary>
        /// Posting to the UI thread lets a caller on another thread request a repaint without
        /// touching the visual directly.
        /// </summary>
        internal void Refresh() => Dispatcher.UIThread.Post(InvalidateVisual);

        // ------------------------------------------------------------------
        // Drawing.
        // ------------------------------------------------------------------
        public override void Render(DrawingContext c)
        {
            // For example, a 1920x1080 bounds gives sx = sy = 1.5. Before layout, bounds can be
            // zero, and the checks below then use a scale of 1 instead of collapsing the drawing.
            double sx = Bounds.Width / W;
            double sy = Bounds.Height / H;
            using var _ = c.PushTransform(Matrix.CreateScale(sx <= 0 ? 1 : sx, sy <= 0 ? 1 : sy));

            var surface = new Rect(0, 0, W, H);
            // Clipping to a rounded rectangle leaves the corners unpainted, so they show whatever
            // the window lets through.
            using var __ = c.PushGeometryClip(RoundedGeometry(surface, Radius));

            // Background: the artwork, or a plain fill when it is missing.
            if (_bg is not null)
                c.DrawImage(_bg, surface);
            else
                c.FillRectangle(new SolidColorBrush(Color.FromArgb(255, 8, 24, 33)), surface);
            // A faint dark wash over the whole surface, applied over either background.
            c.FillRectangle(new SolidColorBrush(Color.FromArgb(30, 3, 19, 27)), surface);

            // Darkens the left side behind the text and controls, fading out towards x 700.
            var leftFade = new LinearGradientBrush
            {
                StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
                EndPoint = new RelativePoint(1, 0, RelativeUnit.Relative)
            };
            leftFade.GradientStops.Add(new GradientStop(Color.FromArgb(225, 3, 17, 25), 0));
            leftFade.GradientStops.Add(new GradientStop(Color.FromArgb(0, 3, 17, 25), 1));
            c.FillRectangle(leftFade, new Rect(0, 0, 700, H));

            // A radial darkening centred slightly above the middle (y 0.42) that grows from clear
            // at the centre to alpha 120 at the edge.
            var vig = new RadialGradientBrush
            {
                Center = new RelativePoint(0.5, 0.42, RelativeUnit.Relative),
                GradientOrigin = new RelativePoint(0.5, 0.42, RelativeUnit.Relative),
                RadiusX = new RelativeScalar(0.75, RelativeUnit.Relative),
                RadiusY = new RelativeScalar(0.85, RelativeUnit.Relative)
            };
            vig.GradientStops.Add(new GradientStop(Color.FromArgb(0, 2, 10, 15), 0));
            vig.GradientStops.Add(new GradientStop(Color.FromArgb(120, 2, 10, 15), 1));
            c.FillRectangle(vig, surface);

            if (_wordmark is not null)
            {
                const double ww = 246;
                // Keeps the wordmark's aspect ratio at a fixed 246-unit width; for example, a
                // 984x400 image is drawn 100 units tall.
                double wh = ww * _wordmark.Size.Height / _wordmark.Size.Width;
                c.DrawImage(_wordmark, new Rect(38, 24, ww, wh));
            }

            // Order matters, because each call paints over the ones before it.
            DrawHero(c);
            DrawGlyph(c, MinRect, _hoverMin, false);
            DrawGlyph(c, CloseRect, _hoverClose, true);
            DrawModulePanel(c, new Rect(28, 444, 370, 232));
            DrawLauncherState(c);
            DrawPlay(c);
            DrawProgress(c);
            DrawSocials(c);
            DrawNews(c);
            DrawStatusBar(c);

            // Drawn last so it sits on top. The 0.5 offset centres the 1-unit pen on the pixel
            // grid at a scale of 1.
            c.DrawRectangle(null, new Pen(new SolidColorBrush(Color.FromArgb(46, 255, 255, 255), 1), 1),
                new RoundedRect(new Rect(0.5, 0.5, W - 1, H - 1), Radius));
        }

        private void DrawModulePanel(DrawingContext c, Rect panel)
        {
            var grad = new LinearGradientBrush
            {
                StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
                EndPoint = new RelativePoint(1, 0, RelativeUnit.Relative)
            };
            grad.GradientStops.Add(new GradientStop(Panel, 0));
            grad.GradientStops.Add(new GradientStop(Color.FromArgb(228, 7, 23, 32), 1));
            c.DrawRectangle(grad, new Pen(new SolidColorBrush(Color.FromArgb(48, 207, 238, 239), 1), 1), new RoundedRect(panel, Radius));
        }

        private void DrawLauncherState(DrawingContext c)
        {
            // Fixed-position labels for the module panel drawn at (28, 444). When LocalVersion is
            // null or empty, "Not installed" is shown.
            Text(c, "GAME CLIENT", 10, FontWeight.Bold, Cyan, new Point(54, 466));
            string version = _backend.LocalVersion;
            if (string.IsNullOrEmpty(version))
                version = "Not installed";
            Text(c, "Torlevel Tanks", 18.6, FontWeight.Bold, Colors.White, new Point(54, 486));
            Text(c, "Client " + version + "  •  Launcher 1.0.0", 11.3, FontWeight.Normal, Muted, new Point(54, 516));
        }

        private void DrawPlay(DrawingContext c)
        {
            Rect r = PlayRect;
            // A press nudges the button down 2 units, but only while it is enabled.
            if (_playDown && PlayEnabled)
                r = new Rect(r.X, r.Y + 2, r.Width, r.Height);

            if (PlayEnabled)
            {
                var g = new LinearGradientBrush
                {
                    StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
                    EndPoint = new RelativePoint(1, 0, RelativeUnit.Relative)
                };
                g.GradientStops.Add(new GradientStop(_hoverPlay ? AccentHi : Accent, 0));
                g.GradientStops.Add(new GradientStop(_hoverPlay ? Accent : Color.FromArgb(255, 75, 224, 71), 1));
                c.DrawRectangle(g, null, new RoundedRect(r, 12));

                var ft = Formatted(PlayText, 18.6, FontWeight.Bold, InkOnAcc);
                double iconW = 16, gapW = 14;
                // Centres the icon, gap and label together as one group. For a 100-unit label,
                // total is 130 and startX = 54 + (316 - 130) / 2 = 147.
                double total = iconW + gapW + ft.Width;
                double startX = r.X + (r.Width - total) / 2;
                double cy = r.Y + r.Height / 2;
                // A filled triangle 16 wide and 20 tall, pointing right, vertically centred on the
                // button.
                var tri = new StreamGeometry();
                using (var gc = tri.Open())
                {
                    gc.BeginFigure(new Point(startX, cy - 10), true);
                    gc.LineTo(new Point(startX + iconW, cy));
                    gc.LineTo(new Point(startX, cy + 10));
                    gc.EndFigure(true);
                }
                c.DrawGeometry(new SolidColorBrush(InkOnAcc), null, tri);
                c.DrawText(ft, new Point(startX + iconW + gapW, cy - ft.Height / 2));
            }
            else
            {
                c.DrawRectangle(new SolidColorBrush(Color.FromArgb(26, 255, 255, 255), 1),
                    new Pen(new SolidColorBrush(Color.FromArgb(44, 255, 255, 255), 1), 1), new RoundedRect(r, 12));
                // The disabled style uses a muted, slightly larger label centred on its own, with
                // no icon.
                var ft = Formatted(PlayText, 20, FontWeight.Bold, Muted);
                c.DrawText(ft, new Point(r.X + (r.Width - ft.Width) / 2, r.Y + (r.Height - ft.Height) / 2));
            }
        }

        private void DrawStatusBar(DrawingContext c)
        {
            Text(c, "© TORLEVEL TANKS  •  SECURE CLIENT DELIVERY", 11.3, FontWeight.Normal, Muted, new Point(30, 694));

            string text;
            Color dot;
            if (ServerStatus == "online")
            {
                text = "Servers Online";
                dot = Accent;
            }
            else if (ServerStatus == "offline")
            {
                text = "Servers Offline";
                dot = Color.FromArgb(255, 235, 90, 80);
            }
            else
            {
                text = "Checking servers...";
                dot = Color.FromArgb(255, 210, 200, 90);
            }
            var ft = Formatted(text, 11.3, FontWeight.Normal, Muted);
            // Right-aligns the text 30 units from the right edge and centres it vertically in the
            // band from y 690 to 710. The dot is placed 12 units left of the text at y 702, so it
            // moves as the text width changes.
            double right = W - 30;
            double textX = right - ft.Width;
            c.DrawText(ft, new Point(textX, 690 + (20 - ft.Height) / 2));
            c.DrawEllipse(new SolidColorBrush(dot), null, new Point(textX - 12, 702), 4, 4);
        }

        // ------------------------------------------------------------------
        // Drawing helpers.
        // ------------------------------------------------------------------
        private static Typeface Face(FontWeight w) => new Typeface(FontFamily.Default, FontStyle.Normal, w);

        private static FormattedText Formatted(string text, double size, FontWeight weight, Color colour, double? maxWidth = null)
        {
            // Null text becomes an empty string. InvariantCulture keeps text shaping independent
            // of the user's locale.
            var ft = new FormattedText(text ?? "", System.Globalization.CultureInfo.InvariantCulture,
                FlowDirection.LeftToRight, Face(weight), size, new SolidColorBrush(colour));
            // Only when a maximum width is given does the text get clipped to that width with a
            // trailing ellipsis.
            if (maxWidth is { } mw)
            {
                ft.MaxTextWidth = mw;
                ft.Trimming = TextTrimming.CharacterEllipsis;
            }
            return ft;
        }

        private static void Text(DrawingContext c, string text, double size, FontWeight weight, Color colour, Point at, double? maxWidth = null, bool singleLine = false)
        {
            var ft = Formatted(text, size, weight, colour, maxWidth);
            // Limits wrapped text to its first line.
            if (singleLine) ft.MaxLineCount = 1;
            c.DrawText(ft, at);
        }

        private static Geometry RoundedGeometry(Rect r, double radius)
        {
            var g = new StreamGeometry();
            using (var gc = g.Open())
            {
                // The radius is clamped to half the shorter side. For example, the 8-unit-high
                // ProgRect with radius 18 gets a radius of 4, and the arcs never overlap.
                double rad = Math.Min(radius, Math.Min(r.Width, r.Height) / 2);
                // Traces clockwise from the end of the top-left corner, joining each straight edge
                // to the next with a quarter arc.
                gc.BeginFigure(new Point(r.X + rad, r.Y), true);
                gc.LineTo(new Point(r.Right - rad, r.Y));
                gc.ArcTo(new Point(r.Right, r.Y + rad), new Size(rad, rad), 0, false, SweepDirection.Clockwise);
                gc.LineTo(new Point(r.Right, r.Bottom - rad));
                gc.ArcTo(new Point(r.Right - rad, r.Bottom), new Size(rad, rad), 0, false, SweepDirection.Clockwise);
                gc.LineTo(new Point(r.X + rad, r.Bottom));
                gc.ArcTo(new Point(r.X, r.Bottom - rad), new Size(rad, rad), 0, false, SweepDirection.Clockwise);
                gc.LineTo(new Point(r.X, r.Y + rad));
                gc.ArcTo(new Point(r.X + rad, r.Y), new Size(rad, rad), 0, false, SweepDirection.Clockwise);
                gc.EndFigure(true);
            }
            return g;
        }

        // Draw an SVG-style geometry fitted inside a box.
        private static void DrawSvg(DrawingContext c, Geometry src, Rect box, double fill, Color colour)
        {
            Rect b = src.Bounds;
            // Empty or degenerate bounds would divide by zero in the scale, so nothing is drawn.
            if (b.Width <= 0 || b.Height <= 0) return;
            // Scales the longer side of the path to fill times the box width. For example, a
            // 24-unit path in a 34-unit box with fill 0.5 gets a scale of 17 / 24, about 0.71.
            double scale = (box.Width * fill) / Math.Max(b.Width, b.Height);
            // Applied left to right: move the path's centre to the origin, scale it, then move it
            // to the box centre.
            Matrix m = Matrix.CreateTranslation(-(b.X + b.Width / 2), -(b.Y + b.Height / 2))
                     * Matrix.CreateScale(scale, scale)
                     * Matrix.CreateTranslation(box.X + box.Width / 2, box.Y + box.Height / 2);
            using (c.PushTransform(m))
                c.DrawGeometry(new SolidColorBrush(colour), null, src);
        }

        private static void DrawGlobe(DrawingContext c, Rect box, Color colour)
        {
            // The globe diameter is 52% of the box width (about 17.7 for a 34-unit box). It is
            // drawn as an outline, a narrow meridian ellipse, an equator and two shorter latitude
            // lines at the quarter heights.
            double d = box.Width * 0.52;
            var r = new Rect(box.X + (box.Width - d) / 2, box.Y + (box.Height - d) / 2, d, d);
            var pen = new Pen(new SolidColorBrush(colour), 1.8);
            c.DrawEllipse(null, pen, r.Center, d / 2, d / 2);
            c.DrawEllipse(null, pen, r.Center, d / 6, d / 2);
            c.DrawLine(pen, new Point(r.X, r.Y + d / 2), new Point(r.Right, r.Y + d / 2));
            c.DrawLine(pen, new Point(r.X + d / 6, r.Y + d / 4), new Point(r.Right - d / 6, r.Y + d / 4));
            c.DrawLine(pen, new Point(r.X + d / 6, r.Bottom - d / 4), new Point(r.Right - d / 6, r.Bottom - d / 4));
        }

        private static void DrawGlyph(DrawingContext c, Rect r, bool hover, bool isClose)
        {
            // On hover, the close box gets an opaque red fill and the minimise box a faint white
            // one; the stroke also goes from alpha 225 to fully opaque.
            if (hover)
                c.DrawRectangle(new SolidColorBrush(isClose ? Color.FromArgb(255, 210, 70, 60) : Color.FromArgb(46, 255, 255, 255)), null, new RoundedRect(r, 7));
            var pen = new Pen(new SolidColorBrush(Color.FromArgb((byte)(hover ? 255 : 225), 255, 255, 255)), 1.7);
            double cx = r.X + r.Width / 2, cy = r.Y + r.Height / 2;
            if (isClose)
            {
                c.DrawLine(pen, new Point(cx - 6, cy - 6), new Point(cx + 6, cy + 6));
                c.DrawLine(pen, new Point(cx + 6, cy - 6), new Point(cx - 6, cy + 6));
            }
            else
            {
                c.DrawLine(pen, new Point(cx - 6, cy + 5), new Point(cx + 6, cy + 5));
            }
        }

        /// <summary>
        /// Reverses Render's scaling. In a 640-wide control, x 320 maps to design x 640. Math.Max
        /// with 1 avoids dividing by zero before layout.
        /// </summary>
        private Point ToDesign(Point p) => new(p.X * W / Math.Max(Bounds.Width, 1), p.Y * H / Math.Max(Bounds.Height, 1));

        internal static void OpenUrl(string url)
        {
            // Shell execute hands the URL to the desktop's opener: the shell association on
            // Windows, "open" on macOS, "xdg-open" from PATH on Linux. Start failures are swallowed.
            try { Process.Start(new ProcessStartInfo { FileName = url ?? "", UseShellExecute = true }); }
            catch { }
        }

        /// <summary>
        /// Posted to the UI thread because closing a window must happen there.
        /// </summary>
        internal void CloseWindow() => Dispatcher.UIThread.Post(() => _window.Close());
    }
}
