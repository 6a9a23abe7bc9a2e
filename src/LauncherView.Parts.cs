/*
 * Draws the headline, the status and progress bar, the social buttons and the news cards, and
 * turns pointer input into hover, drag and click actions. Hit tests run on points converted by
 * ToDesign against the same rectangles the drawing uses, so PlayRect, MinRect, CloseRect, _social
 * and _cards serve both. The hover and press fields set by the pointer handlers are read on the
 * next paint, which each handler requests with InvalidateVisual. Clicks act on release, and
 * Backend.Play is reached only when the press also began on the button.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using System;

namespace MitaFen
{
    public partial class LauncherView
    {
        private void DrawHero(DrawingContext c)
        {
            Text(c, "HOLD THE LINE.", 46, FontWeight.Bold, Colors.White, new Point(54, 250));
            Text(c, "Armoured battles on the Torlevel front. The launcher keeps your client up to date, so you can roll out as soon as it says PLAY.",
                15, FontWeight.Normal, Muted, new Point(56, 316), 520);
        }

        private void DrawProgress(DrawingContext c)
        {
            // The transfer figures are measured first and right-aligned to the track's end. The
            // status gets the remaining width less an 8-unit gap, so the two never overlap.
            var info = Formatted(TransferInfo, 11.3, FontWeight.Normal, Muted);
            c.DrawText(info, new Point(ProgRect.Right - info.Width, 606));
            Text(c, Status, 11.3, FontWeight.Normal, Colors.White, new Point(ProgRect.X, 606), ProgRect.Width - info.Width - 8, true);

            c.DrawGeometry(new SolidColorBrush(Color.FromArgb(36, 255, 255, 255)), null, RoundedGeometry(ProgRect, Radius));
            Rect fill;
            if (Indeterminate)
            {
                // A segment a third of the track wide sweeps from off the left end to off the
                // right end as _indetPhase runs from 0 to 1.
                double w = ProgRect.Width / 3;
                // Worked: with a 300-wide track, w is 100, and at phase 0.5 the segment starts at
                // X - 100 + 400 × 0.5 = X + 100. Intersect trims whatever lies outside the track,
                // so a narrower piece shows near either end.
                fill = new Rect(ProgRect.X - w + (ProgRect.Width + w) * _indetPhase, ProgRect.Y, w, ProgRect.Height).Intersect(ProgRect);
            }
            else
                fill = new Rect(ProgRect.X, ProgRect.Y, ProgRect.Width * Math.Clamp(Progress, 0, 100) / 100, ProgRect.Height);
            // Zero-width fills are skipped rather than drawn as empty geometry. They come from
            // Progress 0, or from a segment outside the track; the clamp makes 150 fill the whole
            // track and -5 fill nothing.
            if (fill.Width > 0)
                c.DrawGeometry(new SolidColorBrush(Accent), null, RoundedGeometry(fill, Radius));
        }

        private void DrawSocials(DrawingContext c)
        {
            for (int i = 0; i < _social.Length; i++)
            {
                bool hover = _hoverSocial == i;
                // Hover raises the button's white overlay alpha from 26 to 60.
                c.DrawRectangle(new SolidColorBrush(Color.FromArgb((byte)(hover ? 60 : 26), 255, 255, 255)), null, new RoundedRect(_social[i], 10));
                Color ink = hover ? Accent : Colors.White;
                // Index 0 uses _iconX and every other index _iconDiscord. Index 2 ignores the icon
                // and draws the globe, and a null icon leaves its button blank.
                Geometry? icon = i == 0 ? _iconX : _iconDiscord;
                if (i == 2)
                    DrawGlobe(c, _social[i], ink);
                else if (icon is not null)
                    DrawSvg(c, icon, _social[i], 0.5, ink);
            }
        }

        private void DrawNews(DrawingContext c)
        {
            NewsItem[] news = News;
            // Drawing stops at the smaller of the news count and the card count, so with fewer
            // items the later card slots stay empty.
            for (int i = 0; i < news.Length && i < _cards.Length; i++)
            {
                Rect r = _cards[i];
                bool hover = _hoverCard == i;
                c.DrawRectangle(new SolidColorBrush(Card), new Pen(new SolidColorBrush(hover ? Accent : Color.FromArgb(48, 207, 238, 239)), 1), new RoundedRect(r, 12));
                var thumb = new Rect(r.X + 8, r.Y + 8, r.Width - 16, 110);
                // A thumbnail appears only after its bitmap has loaded, clipped to a rounded
                // rectangle inset 8 units from the card.
                if (NewsThumbs[i] is { } bitmap)
                    using (c.PushGeometryClip(RoundedGeometry(thumb, 8)))
                        c.DrawImage(bitmap, thumb);
                Text(c, news[i].Title, 13.3, FontWeight.Bold, hover ? AccentHi : Colors.White, new Point(r.X + 12, r.Y + 126), r.Width - 24, true);
                Text(c, news[i].Date, 10.6, FontWeight.Normal, Muted, new Point(r.X + 12, r.Y + 148));
            }
        }

        // ------------------------------------------------------------------
        // Pointer handling, all in design space.
        // ------------------------------------------------------------------
        private int SocialAt(Point p) => Array.FindIndex(_social, r => r.Contains(p));

        // Only cards that hold a news item count.
        private int CardAt(Point p)
        {
            int i = Array.FindIndex(_cards, r => r.Contains(p));
            // FindIndex gives -1 when no card is hit, which also passes through. With two news
            // items, a hit on card 2 yields -1 as well.
            return i < News.Length ? i : -1;
        }

        protected override void OnPointerMoved(PointerEventArgs e)
        {
            base.OnPointerMoved(e);
            Point p = ToDesign(e.GetPosition(this));
            // Every flag is recomputed on each move, so moving from one control to another clears
            // the old hover.
            _hoverPlay = PlayRect.Contains(p);
            _hoverMin = MinRect.Contains(p);
            _hoverClose = CloseRect.Contains(p);
            _hoverSocial = SocialAt(p);
            _hoverCard = CardAt(p);
            InvalidateVisual();
        }

        protected override void OnPointerExited(PointerEventArgs e)
        {
            base.OnPointerExited(e);
            // Clearing _playDown here means a press that leaves the view cannot fire Play on a
            // later release.
            _hoverPlay = _hoverMin = _hoverClose = _playDown = false;
            _hoverSocial = _hoverCard = -1;
            InvalidateVisual();
        }

        protected override void OnPointerPressed(PointerPressedEventArgs e)
        {
            base.OnPointerPressed(e);
            // Only the left button presses or drags; other buttons are ignored.
            if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
                return;
            Point p = ToDesign(e.GetPosition(this));
            // Play is armed on press and fired on release. A press on empty surface starts a
            // window drag, and presses on the other controls do nothing until release.
            if (PlayRect.Contains(p))
                _playDown = true;
            else if (!MinRect.Contains(p) && !CloseRect.Contains(p) && SocialAt(p) < 0 && CardAt(p) < 0)
                _window.BeginMoveDrag(e);
            InvalidateVisual();
        }

        // Controls act on release over them.
        protected override void OnPointerReleased(PointerReleasedEventArgs e)
        {
            base.OnPointerReleased(e);
            if (e.InitialPressMouseButton != MouseButton.Left)
                return;
            Point p = ToDesign(e.GetPosition(this));
            // _playDown is read and then cleared on every left release, so each press arms at most
            // one Play.
            bool wasDown = _playDown;
            _playDown = false;
            int social = SocialAt(p), card = CardAt(p);
            if (PlayRect.Contains(p))
            {
                // Both conditions are needed: a release over Play after pressing elsewhere does
                // nothing, and a disabled button (CHECKING, UPDATING) ignores the click.
                if (wasDown && PlayEnabled)
                    _backend.Play();
            }
            else if (MinRect.Contains(p))
                _window.WindowState = WindowState.Minimized;
            else if (CloseRect.Contains(p))
                CloseWindow();
            else if (social >= 0)
                OpenUrl(_socialUrl[social]);
            else if (card >= 0)
                OpenUrl(News[card].Url);
            InvalidateVisual();
        }
    }
}
