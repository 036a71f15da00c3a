/*
 * Paints the launcher's single screen and turns left clicks into its events. Each paint clears the
 * control, applies a scale transform, and draws only the panels whose Func returns a value. A
 * timer invalidates the control every 250 ms while the native handle exists. OnMouseClick maps a
 * click back into layout units and tests it against the same rectangles the painter uses, so
 * moving a rectangle moves its picture and its click area together.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace GardaLin.Launcher
{
    // The whole launcher screen, painted by hand so it looks the same at any DPI. It reads its
    // data through the Funcs on every paint and only raises events; LauncherForm does the work.
    // Everything is laid out in the form's 600 x 548 units and scaled to the control's size.
    sealed class LauncherStage : Control
    {
        // The form's palette, so the stage and the window around it match.
        static readonly Color Back = LauncherForm.Back, Gold = LauncherForm.Gold, Fore = LauncherForm.Fore;
        /// <summary>
        /// Panel fills the boxes, the empty bar and a disabled Play button. Dim draws the vote
        /// track, the disabled Play edge and the greyed Play label.
        /// </summary>
        static readonly Color Panel = Color.FromArgb(40, 33, 25);
        static readonly Color Dim = Color.FromArgb(110, 100, 90);

        /// <summary>
        /// OnPaint scales by Width / W and Height / H, and OnMouseClick divides by the same values.
        /// Every rectangle below must fit inside 600 x 548.
        /// </summary>
        const float W = 600f, H = 548f;
        /// <summary>
        /// The rectangles do not overlap, so any click point falls in at most one of them and the
        /// order of the tests in OnMouseClick only decides which test runs first.
        /// </summary>
        static readonly Rectangle Rail = new Rectangle(0, 0, 600, 200);
        static readonly Rectangle VoteBox = new Rectangle(12, 212, 282, 104);
        static readonly Rectangle ContestBox = new Rectangle(306, 212, 282, 140);
        static readonly Rectangle StreakBox = new Rectangle(12, 324, 282, 28);
        static readonly Rectangle BoostBox = new Rectangle(12, 364, 282, 28);
        static readonly Rectangle ReferLink = new Rectangle(306, 364, 130, 28);
        static readonly Rectangle AuctionLink = new Rectangle(458, 364, 130, 28);
        static readonly Rectangle StatusBox = new Rectangle(12, 410, 424, 74);
        /// <summary>
        /// BarBox is 424 units wide, so the marquee block is 424 / 4 = 106 units and a full bar is
        /// 424.
        /// </summary>
        static readonly Rectangle BarBox = new Rectangle(12, 496, 424, 14);
        static readonly Rectangle PlayBox = new Rectangle(458, 410, 130, 74);
        /// <summary>
        /// FullBox covers both the tick square and its label, so a click on either one toggles full
        /// screen.
        /// </summary>
        static readonly Rectangle FullBox = new Rectangle(458, 494, 130, 18);

        // Pixel sizes in layout units, so the scale transform sizes the text with everything else.
        readonly Font title = new Font("Segoe UI", 40f, FontStyle.Bold, GraphicsUnit.Pixel);
        readonly Font head = new Font("Segoe UI", 13f, FontStyle.Bold, GraphicsUnit.Pixel);
        readonly Font text = new Font("Segoe UI", 12f, GraphicsUnit.Pixel);
        readonly Font button = new Font("Segoe UI", 18f, FontStyle.Bold, GraphicsUnit.Pixel);
        /// <summary>
        /// This is a Windows Forms timer, so Tick runs on the UI thread and may call Invalidate
        /// directly.
        /// </summary>
        readonly Timer repaint = new Timer { Interval = 250 };

        /// <summary>
        /// These are read on every paint, four times a second. Vote, Contest, Streak and
        /// PlayEnabled are read again on each click, so a panel is clickable only while its Func
        /// returns a value at the moment of the click.
        /// </summary>
        public Func<string> StatusText;
        public Func<int> Percent;
        public Func<bool> PlayEnabled;
        public Func<bool> FullScreen;
        public Func<Image> Announce;
        public Func<VoteProgress> Vote;
        public Func<LoginStreak> Streak;
        public Func<DoubleExpEvent> DoubleExp;
        public Func<ContestInfo> Contest;

        /// <summary>
        /// Each click raises at most one event, with no arguments. An event with no subscriber
        /// leaves the click with no effect beyond a repaint.
        /// </summary>
        public event Action PlayClicked, FullScreenToggled, AnnounceClicked, VoteClicked, ReferClicked,
                            AuctionClicked, StreakClicked, ContestClicked;

        public LauncherStage()
        {
            // ResizeRedraw repaints the whole control on resize, which the scale transform needs.
            // Double buffering keeps the 250 ms repaints from flickering.
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer |
                     ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
            // Two quick clicks are two clicks, so a fast double click toggles full screen twice.
            SetStyle(ControlStyles.StandardDoubleClick, false);
            BackColor = Back;
            // The marquee, the boost notice and the countdowns all move with the clock.
            repaint.Tick += (s, e) => Invalidate();
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            // Starting the timer here and stopping it in OnHandleDestroyed ties the repaints to
            // the native window's life. If the handle is recreated, the timer starts again.
            repaint.Start();
        }

        protected override void OnHandleDestroyed(EventArgs e)
        {
            repaint.Stop();
            base.OnHandleDestroyed(e);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // The timer and the four fonts belong to this control and are released only on an
                // explicit Dispose.
                repaint.Dispose();
                title.Dispose(); head.Dispose(); text.Dispose(); button.Dispose();
            }
            base.Dispose(disposing);
        }

        // An unset Func reads as its default; a null result hides its part.
        static T Get<T>(Func<T> f) { return f != null ? f() : default(T); }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            // Clearing before the transform fills every pixel of the client area. The two axes
            // scale separately, so a control with a different aspect ratio stretches the layout.
            // Example: at 1200 x 1096 both factors are 2, and PlayBox's left edge at 458 lands on
            // pixel 916.
            g.Clear(Back);
            g.ScaleTransform(Width / W, Height / H);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;

            using (var fore = new SolidBrush(Fore))
            using (var gold = new SolidBrush(Gold))
            using (var dim = new SolidBrush(Dim))
            using (var panel = new SolidBrush(Panel))
            using (var line = new Pen(Gold))
            {
                // The announcement image is stretched to Rail whatever its own size; with no
                // image, the title text is centred there instead. The gold line along Rail's
                // bottom edge is drawn in both cases.
                Image img = Get(Announce);
                if (img != null) g.DrawImage(img, Rail);
                else
                {
                    using (var sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                        g.DrawString("RalmeNia", title, gold, Rail, sf);
                }
                g.DrawLine(line, Rail.Left, Rail.Bottom - 1, Rail.Right, Rail.Bottom - 1);

                VoteProgress v = Get(Vote);
                if (v != null)
                {
                    Box(g, panel, line, VoteBox);
                    // An empty or missing month from the data falls back to
                    // VoteProgress.CurrentMonth.
                    string month = string.IsNullOrEmpty(v.Month) ? VoteProgress.CurrentMonth() : v.Month;
                    g.DrawString(month + " votes: " + v.Votes + " / " + v.Goal, head, gold, VoteBox.X + 8, VoteBox.Y + 6);
                    var track = new Rectangle(VoteBox.X + 8, VoteBox.Y + 28, VoteBox.Width - 16, 8);
                    g.FillRectangle(dim, track);
                    // Votes are capped at Goal, so the fill never runs past the track, and the
                    // divisor is at least 1, so a goal of zero cannot divide by zero. Example: the
                    // track is 282 - 16 = 266 units, and 3 of 10 votes fills 266 * 3 / 10 = 79
                    // units after integer division.
                    g.FillRectangle(gold, track.X, track.Y, track.Width * Math.Min(v.Votes, v.Goal) / Math.Max(1, v.Goal), track.Height);
                    // A reached goal takes precedence over the countdown. A negative DaysLeft
                    // leaves the line blank, and exactly one day uses the singular form.
                    string left = v.Done ? "Goal reached, the reward is yours!"
                                : v.DaysLeft >= 0 ? v.DaysLeft + (v.DaysLeft == 1 ? " day left" : " days left") : "";
                    g.DrawString(left, text, fore, VoteBox.X + 8, VoteBox.Y + 42);
                    g.DrawString("Reward " + VoteProgress.Cps(v.Reward) + " CPs (" + VoteProgress.Cps(v.Total) + " in all)",
                                 text, fore, VoteBox.X + 8, VoteBox.Y + 60);
                    g.DrawString("Vote now »", text, gold, VoteBox.X + 8, VoteBox.Y + 80);
                }

                ContestInfo c = Get(Contest);
                if (c != null)
                {
                    Box(g, panel, line, ContestBox);
                    g.DrawString("Contest: " + c.Phase, head, gold, ContestBox.X + 8, ContestBox.Y + 6);
                    int y = ContestBox.Y + 28;
                    // Each row moves y down 18 units, so when an optional row is skipped the later
                    // rows close up. The fifth possible row starts 100 units below the box's top,
                    // inside its 140-unit height.
                    Action<string> row = s => { g.DrawString(s, text, fore, ContestBox.X + 8, y); y += 18; };
                    row("Prize: " + VoteProgress.Cps(c.PrizeCps) + " CPs" + (c.PrizeKai ? " and the Kai" : ""));
                    string time = c.TimeText();
                    // An empty TimeText is skipped rather than drawn as a blank row; the same
                    // applies to a negative count or a null winner below.
                    if (time.Length > 0) row(time);
                    if (c.Contestants >= 0) row("Contestants: " + c.Contestants + " of " + c.MinContestants);
                    if (c.Videos >= 0) row("Videos: " + c.Videos);
                    if (c.Winner != null) row("Winner: " + c.Winner);
                }

                LoginStreak s0 = Get(Streak);
                if (s0 != null)
                {
                    Box(g, panel, line, StreakBox);
                    g.DrawString("Login streak: " + s0.Days + (s0.Days == 1 ? " day" : " days"), text, fore, StreakBox.X + 8, StreakBox.Y + 6);
                }

                DoubleExpEvent ev = Get(DoubleExp);
                // The boost box is drawn only when DoubleExp gives an event whose Notice is not
                // null.
                string notice = ev != null ? ev.Notice : null;
                if (notice != null)
                {
                    Box(g, panel, line, BoostBox);
                    g.DrawString(notice, text, gold, BoostBox.X + 8, BoostBox.Y + 6);
                }

                // The underlined link font is built from text on each paint and disposed straight
                // after.
                using (var link = new Font(text, FontStyle.Underline))
                {
                    g.DrawString("Refer a friend", link, gold, ReferLink.X, ReferLink.Y + 6);
                    g.DrawString("Auction", link, gold, AuctionLink.X, AuctionLink.Y + 6);
                }

                // Wrapped inside its box; a message too long for three lines ends in "…".
                using (var sf = new StringFormat { Trimming = StringTrimming.EllipsisWord })
                    g.DrawString(Get(StatusText) ?? "", text, fore, StatusBox, sf);

                g.FillRectangle(panel, BarBox);
                // A negative Percent selects the moving marquee. Zero or more fills that share of
                // the bar, capped at 100. Example: 45 fills 424 * 45 / 100 = 190 units.
                int pct = Get(Percent);
                if (pct < 0)
                {
                    // Marquee: a block that sweeps across once every two seconds.
                    int w = BarBox.Width / 4;
                    // Masking TickCount keeps it non-negative after it wraps, so the fraction
                    // stays between 0 and 1. That fraction is the position within a two-second
                    // cycle. It is spread over the bar width plus the block width and shifted left
                    // by w, so the block enters from the left edge and leaves past the right one.
                    // Example: halfway through a cycle, x = 0.5 * 530 - 106 = 159.
                    int x = (int)((Environment.TickCount & int.MaxValue) / 2000.0 % 1 * (BarBox.Width + w)) - w;
                    // Intersect clips the block at the ends of the bar, and an empty intersection
                    // is not drawn.
                    Rectangle r = Rectangle.Intersect(BarBox, new Rectangle(BarBox.X + x, BarBox.Y, w, BarBox.Height));
                    if (r.Width > 0) g.FillRectangle(gold, r);
                }
                else g.FillRectangle(gold, BarBox.X, BarBox.Y, BarBox.Width * Math.Min(100, pct) / 100, BarBox.Height);
                g.DrawRectangle(line, BarBox);

                // The same PlayEnabled value picks the button's face, edge and label colours here
                // and gates the click in OnMouseClick.
                bool canPlay = Get(PlayEnabled);
                using (var face = new SolidBrush(canPlay ? Color.FromArgb(60, 45, 25) : Panel))
                using (var edge = new Pen(canPlay ? Gold : Dim, 2f))
                using (var sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                {
                    g.FillRectangle(face, PlayBox);
                    g.DrawRectangle(edge, PlayBox);
                    g.DrawString("Play", button, canPlay ? Brushes.White : dim, PlayBox, sf);
                }

                // The 14-unit tick square sits 2 units below FullBox's top, and the check mark's
                // three points lie inside it.
                var tick = new Rectangle(FullBox.X, FullBox.Y + 2, 14, 14);
                g.DrawRectangle(line, tick);
                if (Get(FullScreen))
                    using (var check = new Pen(Gold, 2f))
                        g.DrawLines(check, new[] { new Point(tick.X + 3, tick.Y + 7), new Point(tick.X + 6, tick.Y + 11), new Point(tick.X + 11, tick.Y + 3) });
                g.DrawString("Full screen", text, fore, FullBox.X + 20, FullBox.Y + 1);
            }
        }

        static void Box(Graphics g, Brush fill, Pen edge, Rectangle r)
        {
            g.FillRectangle(fill, r);
            g.DrawRectangle(edge, r);
        }

        protected override void OnMouseClick(MouseEventArgs e)
        {
            base.OnMouseClick(e);
            // Only left clicks count. A zero-size control is skipped because the conversion below
            // divides by Width and Height.
            if (e.Button != MouseButtons.Left || Width <= 0 || Height <= 0) return;
            // Back from pixels to layout units.
            var p = new Point((int)(e.X * W / Width), (int)(e.Y * H / Height));
            // The click point is converted with the inverse of the paint transform. Example: on a
            // 1200 x 1096 control, pixel (1040, 894) becomes (520, 447), which is inside PlayBox.
            // The Vote, Contest and Streak boxes respond only while their Func returns a value, so
            // a hidden panel cannot be clicked.
            Action a = null;
            // A click on a disabled Play still lands in PlayBox and ends the search, so nothing is
            // raised.
            if (PlayBox.Contains(p)) { if (Get(PlayEnabled)) a = PlayClicked; }
            else if (FullBox.Contains(p)) a = FullScreenToggled;
            else if (ReferLink.Contains(p)) a = ReferClicked;
            else if (AuctionLink.Contains(p)) a = AuctionClicked;
            else if (Rail.Contains(p)) a = AnnounceClicked;
            else if (VoteBox.Contains(p) && Get(Vote) != null) a = VoteClicked;
            else if (ContestBox.Contains(p) && Get(Contest) != null) a = ContestClicked;
            else if (StreakBox.Contains(p) && Get(Streak) != null) a = StreakClicked;
            // The handler runs first and the repaint is requested afterwards, for every click
            // whether or not it hit a region.
            if (a != null) a();
            Invalidate();
        }
    }
}
