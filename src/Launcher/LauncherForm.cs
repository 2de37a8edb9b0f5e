/*
 * Shows the launcher window, runs one update on a background Task, then starts the game and waits
 * for its window. Start creates a CancellationTokenSource and an Updater and runs Updater.Run off
 * the UI thread; the updater reports through IReport, and each report is posted back to the UI
 * thread with BeginInvoke. Finished weighs the task's outcome together with the _closing and _skip
 * flags and then relaunches, plays, closes or shows the error with a Retry button. The caller
 * reads Result once the form has closed, and Arrange redoes the whole layout whenever the DPI
 * scale changes.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Timer = System.Windows.Forms.Timer;

namespace Lunar.Launcher
{
    // The launcher's whole UI: a title, two lines, a track and two buttons.
    internal sealed class LauncherForm : Form, IReport
    {
        static readonly Color Ground = Color.FromArgb(13, 17, 37);    // #0d1125
        static readonly Color Fore = ColorTranslator.FromHtml("#e6ecf7");
        static readonly Color Muted = ColorTranslator.FromHtml("#9ea3b3");
        static readonly Color Cyan = ColorTranslator.FromHtml("#56c8ff");
        static readonly Color Orange = ColorTranslator.FromHtml("#ff8b2c");
        static readonly Color Red = ColorTranslator.FromHtml("#ff4e6b");
        static readonly Color Edge = Color.FromArgb(104, 126, 196);
        static readonly Color Track = Color.FromArgb(30, 38, 66);

        // ---- DPI -----------------------------------------------------------------
        //
        // Everything here was authored as a 96 dpi pixel and scaled once.

        float _scale;
        /// <summary>
        /// Sent when the window moves to a monitor with another DPI; the low word of wParam holds
        /// the new DPI, and lParam points to a suggested RECT.
        /// </summary>
        const int WM_DPICHANGED = 0x2E0;

        [DllImport("user32.dll")] static extern uint GetDpiForWindow(IntPtr hwnd);
        [DllImport("user32.dll")] static extern bool IsWindowVisible(IntPtr hwnd);

        [StructLayout(LayoutKind.Sequential)]
        struct Rect { public int Left, Top, Right, Bottom; }

        readonly Options _o;
        readonly Layout _l;
        readonly Log _log;

        readonly Label _title;
        readonly Label _status;
        readonly Label _detail;
        readonly Line _line;
        readonly Button _left;
        readonly Button _right;

        readonly Timer _reveal;

        CancellationTokenSource _cts;
        Task<Outcome> _work;
        Updater _updater;
        /// <summary>
        /// _skip: the user asked to skip the update; _closing: a close was requested and overrides
        /// later outcomes; _failed: the error view is showing; _starting: the loop waiting for the
        /// game's window is running.
        /// </summary>
        bool _skip, _closing, _failed, _starting;
        /// <summary>
        /// What Retry runs: Start after an update failure, StartGame after a failed game start.
        /// </summary>
        Action _retry;

        public enum End { Close, Play, Relaunch, Failed }

        /// <summary>
        /// Read by the caller once the form has closed; Failed sets it to Failed and Play sets it
        /// to Play.
        /// </summary>
        public End Result = End.Close;

        public LauncherForm(Options o, Layout l, Log log)
        {
            _o = o;
            _l = l;
            _log = log;

            Text = "Lunar Protocol";
            // Forms.Scale applies the DPI ratio on top of Scale(), mostly doubling it, so every
            // control is placed in pixels that are already final.
            AutoScaleMode = AutoScaleMode.None;
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Ground;
            ForeColor = Fore;
            Icon = AppIcon();

            _title = new Label { Text = "LUNAR PROTOCOL", ForeColor = Fore, AutoSize = true };
            _status = new Label { Text = "", ForeColor = Fore, AutoSize = false };
            _line = new Line();
            _detail = new Label { Text = "", ForeColor = Muted, AutoSize = false };

            _right = MakeButton("Cancel");
            _left = MakeButton("");
            _left.Visible = false;

            _right.Click += (s, e) => OnRight();
            _left.Click += (s, e) => OnLeft();

            Controls.AddRange(new Control[] { _title, _status, _line, _detail, _left, _right });
            // An explicit --scale wins; otherwise the system scale is used here and refined per
            // window in OnHandleCreated.
            Arrange(_o.Scale > 0f ? _o.Scale : SystemScale());

            // The window appears once it knows what it is doing.
            Opacity = 0;
            // Until the timer fires, Opacity stays 0, so a run that closes within 350 ms is never
            // seen; Failed reveals the window at once.
            _reveal = new Timer { Interval = 350 };
            _reveal.Tick += (s, e) => { _reveal.Stop(); Opacity = 1; };
        }

        static Button MakeButton(string text)
        {
            return new Button
            {
                Text = text,
                FlatStyle = FlatStyle.Flat,
                BackColor = Ground,
                ForeColor = Fore,
                UseVisualStyleBackColor = false,
                FlatAppearance = { BorderColor = Edge, MouseOverBackColor = Track }
            };
        }

        /// <summary>
        /// Lays out every control from 96-dpi coordinates multiplied by s: at s = 1.5 the 480×178
        /// client becomes 720×267. Fonts are created anew on each call.
        /// </summary>
        void Arrange(float s)
        {
            _scale = s;
            SuspendLayout();

            Font = Px("Segoe UI", 12.5f, s);

            _title.Font = Px("Segoe UI Semibold", 18.5f, s);
            _title.Location = Pt(22, 16, s);

            // Taller than a line, because the text clips otherwise: a control's client area is slightly
            // smaller than its bounds, and AutoSize=false sizes the text by those client pixels.
            _status.Font = Px("Segoe UI", 13.5f, s);
            _status.Bounds = Box(24, 54, 432, 48, s);

            _line.Bounds = Box(24, 108, 432, 5, s);

            _detail.Font = Px("Segoe UI", 12.5f, s);
            _detail.Bounds = Box(24, 118, 432, 20, s);

            foreach (Button b in new[] { _left, _right })
            {
                b.Font = Px("Segoe UI", 12.5f, s);
                // The border is at least one pixel and follows the rounded scale: 1.25 gives 1 and
                // 2 gives 2.
                b.FlatAppearance.BorderSize = Math.Max(1, (int)Math.Round(s));
            }

            _left.Bounds = Box(266, 140, 90, 28, s);
            _right.Bounds = Box(366, 140, 90, 28, s);

            ClientSize = new Size(N(480, s), N(178, s));
            ResumeLayout(true);
        }

        /// <summary>
        /// Math.Round breaks ties to even, so 2.5 rounds to 2 and 3.5 to 4.
        /// </summary>
        static int N(float v, float s) { return (int)Math.Round(v * s); }
        static Point Pt(float x, float y, float s) { return new Point(N(x, s), N(y, s)); }
        static Rectangle Box(float x, float y, float w, float h, float s)
        {
            return new Rectangle(N(x, s), N(y, s), N(w, s), N(h, s));
        }
        /// <summary>
        /// The size is in pixels, not points, so the font scales only through s and not through the
        /// DPI that points are measured in.
        /// </summary>
        static Font Px(string family, float px, float s) { return new Font(family, px * s, GraphicsUnit.Pixel); }

        // The launcher runs before anything else, so there is no control to ask for its DPI.
        static float SystemScale()
        {
            try
            {
                using (Graphics g = Graphics.FromHwnd(IntPtr.Zero))
                {
                    // Never below 1, so a desktop under 96 dpi still gets the 96-dpi layout; if no
                    // Graphics can be obtained, the scale is also 1.
                    return Math.Max(1f, g.DpiX / 96f);
                }
            }
            catch (Exception)
            {
                return 1f;
            }
        }

        // The handle exists here but the size has not been committed yet, so the layout can be redone
        // before the first paint rather than scaling a window that is about to be drawn at another size.
        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            if (_o.Scale > 0f)
            {
                return;
            }

            try
            {
                float dpi = GetDpiForWindow(Handle) / 96f;
                // Re-lays out only when the window's DPI differs from the applied scale by more
                // than 0.01: 144 dpi gives 1.5.
                if (dpi > 0 && Math.Abs(dpi - _scale) > 0.01f)
                {
                    Arrange(dpi);
                }
            }
            catch (EntryPointNotFoundException)
            {
                // Windows before 10, which has no GetDpiForWindow
            }
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // Re-centres because OnHandleCreated may have resized the window after it was first
            // placed.
            CenterToScreen();
        }

        protected override void WndProc(ref Message m)
        {
            if (m.Msg == WM_DPICHANGED && _o.Scale <= 0f)
            {
                // For example, a wParam of 0x00900090 gives 144 dpi and a scale of 1.5.
                int dpi = (int)((long)m.WParam & 0xFFFF);
                Rect suggested = (Rect)Marshal.PtrToStructure(m.LParam, typeof(Rect));
                Arrange(dpi / 96f);
                // Only the suggested top-left corner is used; the size comes from the ClientSize
                // that Arrange set.
                SetDesktopLocation(suggested.Left, suggested.Top);
                // Zero marks the message handled, and base.WndProc is skipped.
                m.Result = IntPtr.Zero;
                return;
            }

            base.WndProc(ref m);
        }

        static Icon AppIcon()
        {
            try
            {
                using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("LunarProtocol.ico"))
                {
                    // Tries the embedded icon resource, then the executable's own icon; on any
                    // failure Icon is set to null.
                    return s != null ? new Icon(s) : Icon.ExtractAssociatedIcon(Application.ExecutablePath);
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // Starts only once the form is shown, so the handle exists when Ui calls BeginInvoke.
            Start();
        }

        /// <summary>
        /// Resets every flag and makes a new token source and Updater on each call, so Retry can
        /// run it again.
        /// </summary>
        void Start()
        {
            _failed = false;
            _skip = false;
            _starting = false;
            // Left and right do different things while the game is being started, so each stage
            // has to leave the buttons as it found them or the next one inherits them.
            _retry = Start;
            _status.ForeColor = Fore;
            _right.Text = "Cancel";
            _right.Enabled = true;
            _left.Visible = false;

            _reveal.Interval = 350;
            _reveal.Start();

            _cts = new CancellationTokenSource();
            CancellationToken ct = _cts.Token;
            // The task captures locals, so a later Start that replaces _cts or _updater does not
            // change what a running task uses.
            string own = Application.ExecutablePath;

            _updater = new Updater(_o, _l, this, _log);
            Updater updater = _updater;
            _work = Task.Run(() => updater.Run(own, ct));

            // Runs on the thread pool for every outcome, including faults and cancellation, then
            // moves to the UI thread through Ui.
            _work.ContinueWith(t => Ui(() => Finished(t)), TaskScheduler.Default);
        }

        void Finished(Task<Outcome> t)
        {
            // A run that completed without a close request relaunches the launcher on
            // Outcome.Relaunch and otherwise plays.
            if (t.Status == TaskStatus.RanToCompletion && !_closing)
            {
                if (t.Result == Outcome.Relaunch)
                {
                    Result = End.Relaunch;
                    _closing = true;
                    Close();
                    return;
                }
                Play();
                return;
            }

            // A completed run with a close request, a cancelled run, or any close request ends in
            // Close. The exception is a skip with no close request, which plays the installed game
            // even if the run faulted.
            if (t.Status == TaskStatus.RanToCompletion || t.IsCanceled || _closing || _skip)
            {
                if (_skip && !_closing)
                {
                    Play();
                    return;
                }
                Result = End.Close;
                _closing = true;
                Close();
                return;
            }

            // GetBaseException unwraps the task's AggregateException. A LauncherException message
            // is shown as written; any other exception gets a generic prefix.
            Exception e = t.Exception != null ? t.Exception.GetBaseException() : null;
            _log.Write("failed: " + e);
            Failed(e is LauncherException ? e.Message : "Something went wrong: " + (e != null ? e.Message : null), Start);
        }

        /// <summary>
        /// Shows the error at once, even during the reveal delay, and turns the buttons into Close
        /// and Retry; retry is what Retry will run.
        /// </summary>
        void Failed(string message, Action retry)
        {
            _failed = true;
            _starting = false;
            _retry = retry;
            Result = End.Failed;
            _reveal.Stop();
            Opacity = 1;

            _status.ForeColor = Red;
            _status.Text = message;
            _detail.Text = "";
            // Stopped greys out the line and halts its animation timer.
            _line.Value = Line.Stopped;

            _right.Text = "Close";
            _right.Enabled = true;
            _left.Text = "Retry";
            _left.Visible = true;
            _left.Enabled = true;
            _left.ForeColor = Orange;
        }

        void Play()
        {
            Result = End.Play;
            // With --no-launch the run ends here with Result Play, and the game is not started.
            if (_o.NoLaunch)
            {
                _closing = true;
                Close();
                return;
            }
            StartGame();
        }

        // Waits for the game's window, so a game that exits as it starts is reported rather than
        // left unseen. Right ends the wait; a failed start offers a retry on the left.
        async void StartGame()
        {
            Result = End.Play;
            _starting = true;
            _failed = false;
            _retry = StartGame;

            _status.ForeColor = Fore;
            _status.Text = "Starting Lunar Protocol";
            _detail.Text = "";
            _line.Value = Line.Marquee;
            _left.Visible = false;
            _right.Text = "Close";
            _right.Enabled = true;

            // A window that is still hidden gets a longer 1.2 s delay, so a game that shows its
            // window quickly closes the launcher before it appears.
            if (Opacity < 1)
            {
                _reveal.Stop();
                _reveal.Interval = 1200;
                _reveal.Start();
            }

            // Only used for the longer-start hint in the wait loop.
            bool updated = _updater != null && _updater.Installed;
            Stopwatch sw = Stopwatch.StartNew();

            Process game;
            try
            {
                ProcessStartInfo psi = new ProcessStartInfo(_l.Game, Program.CommandLine(_o.Game));
                psi.UseShellExecute = false;
                psi.WorkingDirectory = _l.GameDir;
                // Process.Start runs on a Task so a slow start does not block the UI; the await
                // resumes on the UI thread.
                game = await Task.Run(() => Process.Start(psi));
            }
            catch (Exception e)
            {
                _log.Write("start: " + e);
                // The form may have been closed during the await.
                if (!IsDisposed)
                {
                    Failed("Lunar Protocol did not start: " + e.Message, StartGame);
                }
                return;
            }
            _log.Write(string.Format("starting the game ({0:0.0} s to start its process)", sw.Elapsed.TotalSeconds));

            using (game)
            {
                // Polls every 250 ms until the form is disposed or _starting is cleared; there is
                // no timeout, and Close ends the wait.
                while (!IsDisposed && _starting)
                {
                    // Refresh discards cached process data, so HasExited and MainWindowHandle are
                    // read again.
                    game.Refresh();

                    if (game.HasExited)
                    {
                        _log.Write(string.Format("the game closed as it started (exit {0}, after {1:0.0} s)",
                                                 game.ExitCode, sw.Elapsed.TotalSeconds));
                        Failed("Lunar Protocol closed as it started.", StartGame);
                        return;
                    }

                    IntPtr window = game.MainWindowHandle;
                    // A window handle alone is not enough; the window must also be visible.
                    if (window != IntPtr.Zero && IsWindowVisible(window))
                    {
                        _log.Write(string.Format("the game's window after {0:0.0} s", sw.Elapsed.TotalSeconds));
                        _starting = false;
                        _closing = true;
                        Close();
                        return;
                    }

                    int seconds = (int)sw.Elapsed.TotalSeconds;
                    // From 2 s on, the detail line counts seconds. After an update it adds a note
                    // from 8 s: at 9 s it reads "9 s · a first start after an update takes
                    // longer".
                    if (seconds >= 2)
                    {
                        _detail.Text = seconds + " s" + (updated && seconds >= 8 ? " · a first start after an update takes longer" : "");
                    }
                    await Task.Delay(250);
                }
            }
        }

        /// <summary>
        /// After a failure the left button is Retry. Otherwise it is the skip that OfferSkip
        /// showed: it marks the skip and cancels the run, and Finished then plays the installed
        /// game.
        /// </summary>
        void OnLeft()
        {
            if (_failed)
            {
                (_retry ?? Start)();
                return;
            }
            _skip = true;
            _left.Enabled = false;
            if (_cts != null)
            {
                _cts.Cancel();
            }
        }

        /// <summary>
        /// Closes at once when nothing is running: after a failure, while the game starts, or once
        /// the run has ended. During the update it only disables itself and cancels, and Finished
        /// closes the form when the task ends.
        /// </summary>
        void OnRight()
        {
            if (_failed || _starting || _work == null || _work.IsCompleted)
            {
                _closing = true;
                Close();
                return;
            }
            _right.Enabled = false;
            _closing = true;
            if (_cts != null)
            {
                _cts.Cancel();
            }
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // A close during the run is refused and turned into cancellation; the Close from
            // Finished gets through because the task is complete by then.
            if (_work != null && !_work.IsCompleted)
            {
                e.Cancel = true;
                _closing = true;
                _cts.Cancel();
                return;
            }
            base.OnFormClosing(e);
        }

        // The updater reports from its own Task.
        void Ui(Action a)
        {
            // Reports that arrive after the form is disposed are dropped.
            if (IsDisposed)
            {
                return;
            }
            try
            {
                // BeginInvoke only posts the action, so the updater thread never waits for the UI.
                BeginInvoke(a);
            }
            catch (InvalidOperationException)
            {
                // the window handle is not created yet (can happen once, at startup)
            }
        }

        // ---- IReport ------------------------------------------------------------

        public void Status(string text) { Ui(() => _status.Text = text); }
        public void Detail(string text) { Ui(() => _detail.Text = text); }
        public void Fraction(double f) { Ui(() => _line.Value = f); }

        /// <summary>
        /// A null label hides the left button. The call is ignored while the error view owns that
        /// button.
        /// </summary>
        public void OfferSkip(string label)
        {
            Ui(() =>
            {
                if (_failed)
                {
                    return;
                }
                _left.Visible = label != null;
                _left.Enabled = true;
                _left.ForeColor = Fore;
                if (label != null)
                {
                    _left.Text = label;
                }
            });
        }

        // One strip that is grey when there is nothing to show, marching when there is no fraction
        // to show, and filling as the fraction grows.
        sealed class Line : Control
        {
            /// <summary>
            /// Negative sentinels: any value of 0 or above is a fraction, drawn clamped to 1.
            /// </summary>
            public const double Marquee = -1;
            public const double Stopped = -2;

            double _value = Marquee;
            float _sweep;
            readonly Timer _tick = new Timer { Interval = 30 };

            public Line()
            {
                SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint, true);
                // _sweep goes from 0 to 1.3 in steps of 0.012 every 30 ms, so one pass takes about
                // 108 ticks, or 3.25 s.
                _tick.Tick += (s, e) => { _sweep = (_sweep + 0.012f) % 1.3f; Invalidate(); };
                _tick.Start();
            }

            public double Value
            {
                get { return _value; }
                set
                {
                    _value = value;
                    // Any value between Stopped and 0, such as Marquee, animates; Stopped and all
                    // fractions stop the timer.
                    if (value < 0 && value > Stopped + 0.5)
                    {
                        _tick.Start();
                    }
                    else
                    {
                        _tick.Stop();
                    }
                    Invalidate();
                }
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                Graphics g = e.Graphics;
                using (SolidBrush track = new SolidBrush(Track))
                {
                    g.FillRectangle(track, ClientRectangle);
                }

                // At Stopped only the grey track is drawn.
                if (_value < Stopped + 0.5)
                {
                    return;
                }

                using (SolidBrush fill = new SolidBrush(Cyan))
                {
                    int width = ClientSize.Width, height = ClientSize.Height;
                    if (_value >= 0)
                    {
                        g.FillRectangle(fill, 0, 0, (int)(width * Math.Min(1, _value)), height);
                        return;
                    }
                    // A bar 30% wide whose left edge runs from -0.3 to 1.0 of the width, clipped
                    // at both ends. With width 432 and _sweep 0.1, start is -86.4, so 129.6 - 86.4
                    // = 43.2 pixels show at the left.
                    float start = (_sweep - 0.3f) * width;
                    g.FillRectangle(fill, Math.Max(0, start), 0,
                                    Math.Min(width * 0.3f, width - Math.Max(0, start)) + Math.Min(0, start), height);
                }
            }

            protected override void Dispose(bool disposing)
            {
                if (disposing)
                {
                    // The timer belongs to this control and is released with it.
                    _tick.Dispose();
                }
                base.Dispose(disposing);
            }
        }
    }
}
