/*
 * Runs a borderless desktop text reader. A file is split into lines and shown either as one
 * horizontally scrolling stream (_mod 0) or as a stack of word-wrapped TextBlocks scrolled by
 * pixels (_mod 1). Most moves set _currentLine and call ReadLine, which skips blank lines, records
 * history and rebuilds the view for the active mode. One DispatcherTimer drives auto-scroll and
 * smooth multi-line scrolling, and speech events advance voice reading line by line. Settings,
 * window bounds, reading offsets and per-file JSON bookmarks live in SqliteStore keys, saved every
 * two seconds and on close.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Speech.Synthesis;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;
using Newtonsoft.Json;
using Ixtara.Model;
using Ixtara.Utils;
using RalbeTra.Dialogs;
using RalbeTra.Membership;
using RalbeTra.Settings;
using RalbeTra.Storage;
using RalbeTra.Update;

namespace RalbeTra
{
    public partial class MainWindow : Window
    {
        public string StartupFile;
        /// <summary>
        /// Filled top-down by BindChapter, so entries are ordered by Line; CurrentChapterIndex
        /// relies on that order when it scans for the last chapter at or before the cursor.
        /// </summary>
        private readonly List<ChapterInfo> _chapters = new List<ChapterInfo>();
        /// <summary>
        /// One timer serves both auto-scroll and the stepwise multi-line voice scroll;
        /// AutoReadCycle decides which runs on each tick, and SetAutoTimerInterval sets its period
        /// from CfgAutoSpeed.
        /// </summary>
        private readonly DispatcherTimer _autoTimer;

        /// <summary>
        /// Calls SaveRuntimeState(false) every two seconds, so window bounds and reading position
        /// survive a crash; errors during these saves are not logged.
        /// </summary>
        private readonly DispatcherTimer _stateSaveTimer;

        private readonly SqliteStore _store;
        private MembershipClient _member;
        private System.Windows.Forms.NotifyIcon _nIcon;
        private string _currentFile;
        /// <summary>
        /// -1 until a file has been opened, then 0. ToggleAuto, ToggleVoice and BindChapter require
        /// 0; FocusTick and the auto-hide thread do nothing while it is -1.
        /// </summary>
        private int _readFlag = -1;
        /// <summary>
        /// The file text split on '\n' only, so lines can keep a trailing '\r'; null until a file
        /// loads, and most reading actions return early while it is null.
        /// </summary>
        private string[] _fileLines;
        /// <summary>
        /// Zero-based index into _fileLines; ReadLine moves it forward past blank lines, and in
        /// multi-line mode it is the line at the top of the viewport.
        /// </summary>
        private int _currentLine;
        private int _totalLine;
        /// <summary>
        /// 0 is the single-line stream, 1 the multi-line panel; stored under Ixtara.Sys/Mod and
        /// switched only through SetMode.
        /// </summary>
        private int _mod;
        private LineInfo _currentLineInfo = LineInfo.Empty;
        /// <summary>
        /// 0 idle, 1 silent auto-scroll, 2 voice reading. StopAuto clears only 1 and StopSpeak
        /// clears only 2, so each toggle leaves the other mode's state alone.
        /// </summary>
        private int _autoMod;
        /// <summary>
        /// Pixel height of one display row, font size plus twice the line spacing (set in
        /// InitStyle). Scroll code falls back to 25 when it is not positive.
        /// </summary>
        private int _mutHeight = 25;
        /// <summary>
        /// Whole rows that fit the multi-line window, recomputed from the height in InitModStyle
        /// and Window_SizeChanged; never below 1.
        /// </summary>
        private int _mutLineCnt = 5;
        /// <summary>
        /// True while book text is on screen. SetMsg clears it, and the auto timer, focus mode and
        /// auto-hide check all skip while it is false.
        /// </summary>
        private bool _goFlag;
        /// <summary>
        /// Set when the pointer left and the text grid was hidden; MouseEnter or ShowWindow make
        /// the grid visible again and clear it.
        /// </summary>
        private bool _hideTextWhenMove;
        private bool _rightNext;
        private bool _inkRootsWired = false;
        /// <summary>
        /// LineInfo objects bound to the tbMut slots, in slot order, so entry 0 is the top of the
        /// viewport. Blank lines are never added, and each entry's TextLine gives its wrapped row
        /// count for pixel math.
        /// </summary>
        private readonly List<LineInfo> _mutLines = new List<LineInfo>();
        /// <summary>
        /// MoveRight counts appended lines here and remembers the label width before the last
        /// append; StopAuto zeroes both.
        /// </summary>
        private int _appendCount;
        private double _lastWidth;
        /// <summary>
        /// CfgIndent spaces put in front of every multi-line paragraph before wrapping, so the
        /// indent counts toward the row count.
        /// </summary>
        private string _indentText = "";
        /// <summary>
        /// Context text for single-line voice mode: up to about 50 characters before and after the
        /// spoken line, gathered by FillLastWord and FillNextWord.
        /// </summary>
        private string _lastWord = "";
        private string _nextWord = "";
        private bool _windowLoaded;
        private bool _restoringWindowBounds;
        /// <summary>
        /// Multi-line window height snapped to whole rows plus 5 px, e.g. 11 rows of 24 px gives
        /// 269; saved as Style/Height.
        /// </summary>
        private int _thisHeight;
        /// <summary>
        /// Row-based scroll offset used by the page-up/page-down helpers and SyncCursorToViewport;
        /// the pixel-based smooth scroll zeroes it in BeginMutSmooth.
        /// </summary>
        private int _spMutPy;
        private SpeechSynthesizer _speech;
        private SettingsModel _cfg;
        private int CfgFontSize;
        private int CfgFontWeight;
        private int CfgFontAtpa;
        private int CfgBackAtpa;
        private int CfgLineSpace;
        private int CfgIndent;
        private int CfgAutoSpeed;
        private int CfgVoiceSpeed;
        private int CfgWarp;
        private int CfgShowLine;
        private int CfgSectionSpace;
        private int CfgWheelSpeed;
        private string CfgFontColor;
        private string CfgFontHighColor;
        private string CfgBackColor;
        /// <summary>
        /// Focus mode hides the text after _focusIdleSec seconds with no input; _focusTimer checks
        /// this every five seconds and _lastActive holds the time of the last input.
        /// </summary>
        private bool _focusEnabled;
        private int _focusIdleSec = 45;
        private readonly DispatcherTimer _focusTimer = new DispatcherTimer();
        private DateTime _lastActive = DateTime.Now;
        private IntPtr _hwnd = IntPtr.Zero;
        private bool _focusOn;
        private bool _topmostBeforeFocus;
        /// <summary>
        /// The first StartSpeak call speaks a silent blank so the engine's start-up delay is not
        /// heard on the first real line.
        /// </summary>
        private bool _speechWarmed;
        /// <summary>
        /// EtaText uses these three fields: reading speed is measured from the line and time at
        /// which the file was opened, and the last computed seconds per line is kept.
        /// </summary>
        private DateTime _readingSince = DateTime.Now;
        private int _readingStartLine = -1;
        private double _secPerLine;
        /// <summary>
        /// True while the ink popup menu is open; wheel scrolling, Escape and clicks consult it so
        /// they close the menu instead of acting on the text.
        /// </summary>
        private bool _inkOpen;
        private RadioButton[] _inkRoots;
        /// <summary>
        /// The bookmarks of the current file only; LoadBookmarks replaces the list whenever the
        /// file changes or the bookmark dialog opens.
        /// </summary>
        private List<BookMark> _marks = new List<BookMark>();
        private readonly List<CommandItem> _commandItems = new List<CommandItem>();
        /// <summary>
        /// Five menu groups keyed 0-4 that match inkRoot0-4. BuildInkMenu rebuilds them, because
        /// labels and enabled states are evaluated when they are built.
        /// </summary>
        private readonly Dictionary<int, (string Title, CommandItem[] Items)> _inkGroups = new Dictionary<int, (string Title, CommandItem[] Items)>();
        private int _mutNudgeLeft;
        /// <summary>
        /// Pixels still to scroll so that the next spoken line reaches the top in multi-line voice
        /// mode; TickMutSmooth consumes it one step per timer tick.
        /// </summary>
        private int _voiceScrollPx;
        /// <summary>
        /// These two fields stop EnsureReadable from opening the membership dialog while it is
        /// already open, or more than once every three seconds.
        /// </summary>
        private bool _openingMembership;
        private DateTime _lastMemberPrompt = DateTime.MinValue;
        /// <summary>
        /// SaveBookmarks refuses to write an empty list over stored bookmarks unless this is set;
        /// only deliberate deletion and clearing set it, and they reset it in a finally block.
        /// </summary>
        private bool _allowEmptyBookmarkWrite;

        /// <summary>
        /// Sequential layout that matches the native RECT, so GetWindowRect can fill it directly.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct RECT
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }

        /// <summary>
        /// Serialized with Json.NET as a list per file under Ixtara.Bookmark; Line is zero-based
        /// and Time is local time to the minute.
        /// </summary>
        private sealed class BookMark
        {
            public string FilePath { get; set; }
            public int Line { get; set; }
            public string Preview { get; set; }
            public string Time { get; set; }
        }

        /// <summary>
        /// One entry of the ink menu or the command list. Id is what RunCommand switches on, and
        /// Enabled is fixed when the item is built.
        /// </summary>
        private sealed class CommandItem
        {
            public string Id;
            public string Group;
            public string Label;
            public string Keys;
            public string Desc;
            public bool Enabled = true;

            public override string ToString()
            {
                return Label;
            }
        }

        /// <summary>
        /// Win32 window and input calls used to bring the window to the foreground from the tray, a
        /// hotkey or another process's request.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true)]
        private static extern int SetWindowPos(IntPtr h, int after, int x, int y, int w, int hh, int flags);
        [DllImport("user32.dll", EntryPoint = "ShowWindow")]
        private static extern bool ShowWindowNative(IntPtr hWnd, int nCmdShow);
        [DllImport("user32.dll")]
        private static extern bool BringWindowToTop(IntPtr hWnd);
        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);
        [DllImport("user32.dll")]
        private static extern IntPtr GetForegroundWindow();
        [DllImport("user32.dll")]
        private static extern uint GetWindowThreadProcessId(IntPtr hWnd, IntPtr processId);
        [DllImport("kernel32.dll")]
        private static extern uint GetCurrentThreadId();
        [DllImport("user32.dll")]
        private static extern bool AttachThreadInput(uint idAttach, uint idAttachTo, bool attach);

        /// <summary>
        /// Every process that registers the same string gets the same message id, which is how the
        /// show-existing request is recognised in WndProc.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern uint RegisterWindowMessage(string lpString);

        private const int WM_HOTKEY = 0x312;

        /// <summary>
        /// Zero when registration failed; WndProc then never treats a message as the show request.
        /// </summary>
        private uint _showExistingMsg;

        /// <summary>
        /// Global hotkeys use ids 100-102 (boss key, auto-scroll, voice); the same ids are
        /// unregistered in OnClosed, ShowShortcutHelp and RegisterHotKeys.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern bool RegisterHotKey(IntPtr h, int id, uint mod, uint vk);
        [DllImport("user32.dll")]
        private static extern bool UnregisterHotKey(IntPtr h, int id);

        public MainWindow(SqliteStore store)
        {
            // Settings are read before any window property is set, because the transparency,
            // resize mode and taskbar choices below come from _cfg.
            _store = store;
            LoadSettings();
            // WPF only accepts AllowsTransparency before the window is first shown, so this choice
            // is made in the constructor. Screen-protect mode uses an opaque window without a
            // resize grip.
            if (_cfg.ScreenProtect == 1)
            {
                AllowsTransparency = false;
                ResizeMode = System.Windows.ResizeMode.NoResize;
            }
            else
            {
                AllowsTransparency = true;
                ResizeMode = _cfg.SizeFlag == 1 ? System.Windows.ResizeMode.CanResizeWithGrip : System.Windows.ResizeMode.NoResize;
            }

            // A transparent WPF window requires WindowStyle.None; the window is borderless in both
            // branches, so the custom chrome, dragging and snapping code applies everywhere.
            WindowStyle = WindowStyle.None;
            // The taskbar button is dropped only when the tray icon is shown and the taskbar-hide
            // option is on, so the window is never left with neither entry point.
            ShowInTaskbar = _cfg.ShowIcon == 0 || _cfg.HideTaskbar == 0;
            // Must come before InitTray and InitStyle because both touch named controls. InitStyle
            // runs after InitTray so the tray tooltip gets the configured title.
            InitializeComponent();
            InitTray();
            InitStyle();
            // The focus timer only checks idle time; FocusTick decides whether to hide the text.
            _focusTimer.Interval = TimeSpan.FromSeconds(5);
            _focusTimer.Tick += delegate { FocusTick(); };
            _focusTimer.Start();

            // SetAutoTimerInterval did nothing when InitStyle called it above because the timer
            // did not exist yet, so it is called again here once the timer is created.
            _autoTimer = new DispatcherTimer();
            _autoTimer.Tick += AutoReadCycle;
            SetAutoTimerInterval();
            _autoTimer.Start();


            _stateSaveTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
            _stateSaveTimer.Tick += delegate { SaveRuntimeState(false); };
            _stateSaveTimer.Start();

            // Warm up the default speech synthesizer off the UI thread so the
            // first voice read does not freeze on engine initialization.
            new Thread(delegate ()
            {
                try
                {
                    using (SpeechSynthesizer warm = new SpeechSynthesizer())
                    {
                        warm.SetOutputToDefaultAudioDevice();
                        // Volume 0 keeps the warm-up utterance silent; the thread is a background
                        // thread so it never keeps the process alive.
                        warm.Volume = 0;
                        warm.Speak(" ");
                    }
                }
                catch
                {
                }
            })
            { IsBackground = true }.Start();
        }

        public void OpenStartupFile()
        {
            // Membership identity is refreshed locally only. No Session() (that
            // registers as the active device and could sign out an existing terminal).
            RefreshMembershipOnStartup();
            RalbeTra.Update.UpdateCheck.Silent(this, _store);
            if (!string.IsNullOrEmpty(StartupFile) && File.Exists(StartupFile))
            {
                OpenText(StartupFile, 0);
                return;
            }

            // AutoResume 0 turns off reopening the last book. A null _cfg falls through to
            // resuming.
            if (_cfg != null && _cfg.AutoResume == 0)
                return;

            try
            {
                // Only the first entry is used, and only when its path still exists; the stored
                // line is clamped by OpenText if the file has shrunk.
                List<TxtInfo> history = _store.GetTxtHistory(1);
                if (history == null || history.Count == 0)
                    return;

                TxtInfo last = history[0];
                if (string.IsNullOrEmpty(last.FilePath) || !File.Exists(last.FilePath))
                    return;

                OpenText(last.FilePath, last.Line);
                EngineServices.Current.Log.Log("[resume] " + last.FilePath + " line=" + last.Line);
            }
            catch (Exception ex)
            {
                Util.AddLog("resume: " + ex.Message);
            }
        }


        /// <summary>
        /// Limits the startup login prompt to once per run, even if PromptLoginOnStartup is called
        /// again.
        /// </summary>
        private bool _startupLoginPrompted;

        /// <summary>
        /// Invariant culture matches SaveSettingsDouble's "R" format, so saved window coordinates
        /// read back the same under any regional settings.
        /// </summary>
        private static bool TryDouble(string text, out double value)
        {
            return double.TryParse(text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out value);
        }

        /// <summary>
        /// Returns true without prompting when membership is off, the user is logged in, or the
        /// prompt was already shown. Otherwise it opens the membership dialog once and returns the
        /// login state after the dialog closes.
        /// </summary>
        private bool PromptLoginOnStartup()
        {
            if (!MembershipEnabled)
                return true;

            if (Member.LoggedIn)
                return true;

            if (_startupLoginPrompted)
                return true;

            _startupLoginPrompted = true;
            try
            {
                OpenMembership("请先用微信扫码登录");
            }
            catch (Exception ex)
            {
                Util.AddLog("PromptLoginOnStartup: " + ex.Message);
            }

            return Member.LoggedIn;
        }

        /// <summary>
        /// Reads settings into fields. The fix-ups below only change stored keys, before the model
        /// reads them, and AutoSpeedFixed2 marks that the speed reset has run so it happens once.
        /// </summary>
        private void LoadSettings()
        {
            try
            {
                // Repair old default colours once.
                if (string.Equals(_store.GetKey("Ixtara.Style", "BackGroundColor", ""), "#FF4169E1", StringComparison.OrdinalIgnoreCase))
                    _store.SetKey("Ixtara.Style", "BackGroundColor", "#FFF5DEB3");
                if (string.Equals(_store.GetKey("Ixtara.Style", "FontColor", ""), "#FFFFFFFF", StringComparison.OrdinalIgnoreCase))
                    _store.SetKey("Ixtara.Style", "FontColor", "#FF000000");
                // Reset the saved AutoSpeed to 2 once.
                if (_store.GetKey("Ixtara.Other", "AutoSpeedFixed2", "0") != "1")
                {
                    _store.SetKey("Ixtara.Other", "AutoSpeed", "2");
                    _store.SetKey("Ixtara.Other", "AutoSpeedFixed2", "1");
                }
            }
            catch { }
            // SettingsModel reads the store only after the one-time key changes above, so it sees
            // the rewritten values.
            _cfg = SettingsModel.Load(_store);
            CfgFontSize = _cfg.FontSize;

            CfgFontColor = _cfg.FontColor;
            CfgFontHighColor = _cfg.FontHighColor;
            CfgBackColor = _cfg.BackGroundColor;
            CfgBackAtpa = _cfg.BackGroundAtpa;
            CfgFontAtpa = _cfg.FontAtpa;
            CfgFontWeight = _cfg.FontWeight;
            CfgLineSpace = _cfg.LineSpace;
            CfgIndent = _cfg.Indent;
            CfgAutoSpeed = _cfg.AutoSpeed;
            CfgWheelSpeed = _cfg.WheelSpeed;
            CfgVoiceSpeed = _cfg.VoiceSpeed;
            CfgWarp = _cfg.Warp;
            CfgShowLine = _cfg.ShowCurrentLine;
            CfgSectionSpace = _cfg.SectionSpace;
            // Read through Get, so the section becomes "Ixtara.Sys"; an unset or non-numeric value
            // gives 0, the single-line mode.
            _mod = Int(Get("Sys", "Mod", "0"));
            // The width read here is replaced in InitStyle by Style/Width, which SaveRuntimeState
            // keeps up to date.
            Width = _cfg.Width;
            _thisHeight = _cfg.Height;
            // Published to the shared services object so other code reads the same setting.
            EngineServices.Current.ShowCurrentLine = CfgShowLine;
            _focusEnabled = Int(Get("UI", "FocusMode", "0")) != 0;
            // Clamped to at least five seconds; a missing or non-numeric value parses as 0 and
            // becomes 5.
            _focusIdleSec = Math.Max(5, Int(Get("UI", "FocusIdleSec", "45")));
        }

        /// <summary>
        /// Adds the "Ixtara." prefix when it is missing, e.g. "UI" becomes "Ixtara.UI". Null or
        /// empty is returned unchanged.
        /// </summary>
        private static string Sec(string s)
        {
            if (string.IsNullOrEmpty(s))
                return s;
            if (!s.StartsWith("Ixtara.", StringComparison.Ordinal))
                return "Ixtara." + s;
            return s;
        }

        private string Get(string s, string k, string d)
        {
            return _store.GetKey(Sec(s), k, d);
        }

        /// <summary>
        /// Returns 0 for null, empty or non-numeric text, e.g. "abc" gives 0; callers treat 0 as
        /// the "off" or default value.
        /// </summary>
        private static int Int(string s)
        {
            int v;
            return int.TryParse(s, out v) ? v : 0;
        }

        private void SaveSettingsInt(string s, string k, int v)
        {
            _store.SetKey(Sec(s), k, v.ToString());
        }

        private void SaveSettingsDouble(string s, string k, double v)
        {
            // "R" keeps enough digits for the double to read back exactly through TryDouble.
            _store.SetKey(Sec(s), k, v.ToString("R", System.Globalization.CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Returns null, meaning keep the XAML font, for an empty name, the "system" choice, a name
        /// that matches no installed family, or any error. A name is accepted when it equals,
        /// ignoring case, any localized name of an installed family.
        /// </summary>
        private System.Windows.Media.FontFamily ResolveFontFamily()
        {
            string name = _cfg == null ? null : _cfg.FontFamily;
            if (string.IsNullOrWhiteSpace(name))
                return null;

            name = name.Trim();
            if (name == "系统" || string.Equals(name, "System", StringComparison.OrdinalIgnoreCase))
                return null;

            try
            {
                System.Windows.Media.FontFamily fam = new System.Windows.Media.FontFamily(name);
                foreach (System.Windows.Media.FontFamily f in System.Windows.Media.Fonts.SystemFontFamilies)
                {
                    foreach (string n in f.FamilyNames.Values)
                    {
                        if (string.Equals(n, name, StringComparison.OrdinalIgnoreCase))
                            return fam;
                    }
                }
                return null;
            }
            catch
            {
                return null;
            }
        }

        private void InitStyle()
        {
            // Row height for the multi-line layout and the label line height, e.g. font 18 with
            // spacing 3 gives 24 px.
            _mutHeight = CfgFontSize + CfgLineSpace * 2;
            _indentText = new string(' ', CfgIndent);
            Title = DisplayTitle(_cfg.WindowTitle);
            if (_nIcon != null)
                _nIcon.Text = Title;
            if (!string.IsNullOrEmpty(_cfg.WindowIcoPath) && File.Exists(_cfg.WindowIcoPath))
            {
                try { Icon = new System.Windows.Media.Imaging.BitmapImage(new Uri(_cfg.WindowIcoPath)); }
                catch { }
            }

            // Colours come from strings in the settings; the highlight colour is used only by
            // lblFocus, the spoken word or line.
            System.Windows.Media.Color fg = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(CfgFontColor);
            System.Windows.Media.Color fgHi = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(CfgFontHighColor);
            System.Windows.Media.Color bg = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(CfgBackColor);
            System.Windows.Media.FontFamily fam = ResolveFontFamily();

            // The three single-line labels share size, weight and line height so the voice layout
            // lines them up on one baseline.
            foreach (TextBlock t in new[] { lblInfo, lblFocus, lblLast })
            {
                t.FontSize = CfgFontSize;
                t.FontWeight = CfgFontWeight == 1 ? FontWeights.Bold : FontWeights.Normal;
                t.LineHeight = _mutHeight;
                if (fam != null)
                    t.FontFamily = fam;
            }

            lblInfo.Foreground = new SolidColorBrush(fg);
            lblLast.Foreground = new SolidColorBrush(fg);
            lblFocus.Foreground = new SolidColorBrush(fgHi);
            // Opacity settings are percentages, e.g. 80 gives 0.8. lblFocus is left fully opaque
            // so the highlighted word stands out.
            lblInfo.Opacity = lblLast.Opacity = CfgFontAtpa / 100.0;

            Background = new SolidColorBrush(bg);
            lblFocus.Background = new SolidColorBrush(bg);
            // Only the background brush gets the background opacity, so the window can be
            // see-through while the text keeps its own opacity.
            Background.Opacity = CfgBackAtpa / 100.0;

            // The same styling is applied to every multi-line slot TextBlock in spMut; other
            // children are skipped.
            foreach (object o in spMut.Children)
            {
                TextBlock tb = o as TextBlock;
                if (tb == null)
                    continue;
                tb.LineHeight = _mutHeight;
                tb.FontSize = CfgFontSize;
                tb.FontWeight = CfgFontWeight == 1 ? FontWeights.Bold : FontWeights.Normal;
                tb.Foreground = new SolidColorBrush(fg);
                tb.Opacity = CfgFontAtpa / 100.0;
                if (fam != null)
                    tb.FontFamily = fam;
            }

            // Width comes from the stored Style/Width, default 525, which SaveRuntimeState and
            // PersistWindowSize keep current.
            Width = Int(Get("Style", "Width", "525"));
            ApplyResizeGrip();
            // InitModStyle needs the _mutHeight computed above, and SetAutoTimerInterval picks up
            // a changed speed after settings reload.
            InitModStyle();
            SetAutoTimerInterval();
        }

        private void SetAutoTimerInterval()
        {
            // Higher "AutoSpeed" value = faster. 1 = slowest, 9 = fastest.
            if (_autoTimer != null)
                _autoTimer.Interval = TimeSpan.FromMilliseconds(20 * (10 - Math.Max(1, Math.Min(9, CfgAutoSpeed))));
        }

        private void InitModStyle()
        {
            // Single-line mode fixes the height to one row plus 5 px by setting MinHeight and
            // MaxHeight to it, so the window cannot be resized vertically.
            if (_mod == 0)
            {
                Height = _mutHeight + 5;
                MinHeight = MaxHeight = Height;
                return;
            }

            // The stored height is cut down to whole rows, e.g. 275 px with 24 px rows gives 11
            // rows and a window of 11 * 24 + 5 = 269 px.
            int h = _thisHeight > 0 ? _thisHeight : Int(Get("Style", "Height", "275"));
            _mutLineCnt = Math.Max(1, h / _mutHeight);
            MinHeight = _mutHeight + 5;
            MaxHeight = 1080;
            _thisHeight = _mutLineCnt * _mutHeight + 5;
            Height = _thisHeight;
        }

        private void InitTray()
        {
            // The tray icon is a WinForms NotifyIcon; its menu items run on the UI thread, so they
            // can call window methods directly.
            _nIcon = new System.Windows.Forms.NotifyIcon();
            _nIcon.Text = "透明阅读";
            _nIcon.Icon = LoadAppIcon() ?? System.Drawing.SystemIcons.Application;
            // The icon is created in every case but is visible only when ShowIcon is positive;
            // ReloadAndApplySettings changes this later.
            _nIcon.Visible = _cfg.ShowIcon > 0;
            _nIcon.DoubleClick += delegate { ShowWindow(); };
            System.Windows.Forms.MenuItem miSettings = new System.Windows.Forms.MenuItem("阅读器设置");
            // The window is shown first, so the settings and about dialogs, owned by this window,
            // open on a visible owner.
            miSettings.Click += delegate { ShowWindow(); OpenSettings(); };
            System.Windows.Forms.MenuItem miAbout = new System.Windows.Forms.MenuItem("关于");
            miAbout.Click += delegate { ShowWindow(); ShowAbout(); };
            System.Windows.Forms.MenuItem miExit = new System.Windows.Forms.MenuItem("退出");
            miExit.Click += delegate { Close(); };
            _nIcon.ContextMenu = new System.Windows.Forms.ContextMenu(new[] { miSettings, miAbout, miExit });
        }

        // ---- Window styles / move ----

        /// <summary>Tray icon — prefer embedded art over a bare exe icon.</summary>
        private static System.Drawing.Icon LoadAppIcon()
        {
            try
            {
                System.Windows.Resources.StreamResourceInfo res = System.Windows.Application.GetResourceStream(
                    new Uri("pack://application:,,,/app.ico"));
                // A null result makes InitTray fall back to the system application icon.
                if (res == null || res.Stream == null)
                    return null;
                using (Stream stream = res.Stream)
                {
                    return new System.Drawing.Icon(stream);
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Entry point for an external single-instance request; it does the same full restore as a
        /// tray double-click.
        /// </summary>
        internal void RestoreFromSingleInstanceRequest()
        {
            ShowWindow();
        }

        private void ShowWindow()
        {
            // Topmost is captured first and restored in the finally block, so bringing the window
            // forward leaves the user's topmost choice unchanged.
            bool oldTopmost = Topmost;
            if (WindowState == System.Windows.WindowState.Minimized)
                WindowState = System.Windows.WindowState.Normal;
            Show();
            Visibility = System.Windows.Visibility.Visible;
            Activate();

            // The WPF calls above may not take focus from another application, so the native show,
            // bring-to-top and foreground calls follow.
            IntPtr self = new System.Windows.Interop.WindowInteropHelper(this).Handle;
            ShowWindowNative(self, 9);
            BringWindowToTop(self);
            SetForegroundWindow(self);

            // Windows limits foreground changes to the thread that owns the foreground window.
            // Attaching this thread's input to that thread lets the second round of calls take
            // effect, and the finally block detaches it again.
            IntPtr foreground = GetForegroundWindow();
            uint currentThread = GetCurrentThreadId();
            uint foregroundThread = foreground == IntPtr.Zero ? 0 : GetWindowThreadProcessId(foreground, IntPtr.Zero);
            bool attached = foregroundThread != 0 && foregroundThread != currentThread
                && AttachThreadInput(currentThread, foregroundThread, true);
            try
            {
                BringWindowToTop(self);
                SetForegroundWindow(self);
                Focus();
            }
            finally
            {
                if (attached)
                    AttachThreadInput(currentThread, foregroundThread, false);
                Topmost = oldTopmost;
            }

            // An explicit show also undoes hide-on-mouse-leave, so the text is visible even if the
            // pointer is not over the window.
            if (_hideTextWhenMove)
            {
                gdMain.Visibility = System.Windows.Visibility.Visible;
                _hideTextWhenMove = false;
            }
        }

        // ---- Hot keys ------------------------------------------------------
        //
        // A plain WPF Window has no message loop of its own, so we hook its
        // message queue through HwndSource to receive WM_HOTKEY.

        protected override void OnSourceInitialized(EventArgs e)
        {
            // The native handle first exists here, which is why the hotkeys, the sizing frame and
            // the message hook are set up in this override rather than in the constructor.
            base.OnSourceInitialized(e);
            try
            {
                _showExistingMsg = RegisterWindowMessage("ralbetra.ShowExisting");
            }
            catch { }
            try
            {
                _hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
                // Only resizable configurations get the native sizing frame; screen-protect and
                // fixed-size modes stay without it.
                if (ResizeMode != System.Windows.ResizeMode.NoResize)
                    EnsureResizableFrame();
                RegisterHotKeys();
                // Hooking the HwndSource lets WndProc see WM_HOTKEY and the registered show
                // message. Any failure is logged and the window runs without hotkeys.
                System.Windows.Interop.HwndSource src = System.Windows.PresentationSource.FromVisual(this) as System.Windows.Interop.HwndSource;
                src.AddHook(new System.Windows.Interop.HwndSourceHook(WndProc));
            }
            catch (Exception ex)
            {
                Util.AddLog("HotKey: " + ex.Message);
            }
        }

        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            try
            {
                if (_hwnd != IntPtr.Zero)
                {
                    // Releases the three ids registered by RegisterHotKeys; system-wide hotkeys
                    // are tied to this window handle.
                    for (int i = 100; i <= 102; i++)
                    {
                        UnregisterHotKey(_hwnd, i);
                    }
                }
            }
            catch { }
        }


        // Borderless WPF windows are often non-resizable at the WndProc level even when
        // ResizeMode says otherwise. Add the native sizing frame style bit.
        private void EnsureResizableFrame()
        {
            try
            {
                // Needs the handle, so it does nothing when called before OnSourceInitialized has
                // stored _hwnd.
                if (_hwnd == IntPtr.Zero)
                    return;
                const int GWL_STYLE = -16;
                long style = GetWindowLongPtr(_hwnd, GWL_STYLE).ToInt64();
                const long WS_SIZEBOX = 0x00040000; // WS_THICKFRAME
                // The bit is added only when missing, so calling this again leaves the style
                // unchanged.
                if ((style & WS_SIZEBOX) == 0)
                    SetWindowLongPtr(_hwnd, GWL_STYLE, (IntPtr)(style | WS_SIZEBOX));
            }
            catch (Exception ex)
            {
                Util.AddLog("EnsureResizableFrame: " + ex.Message);
            }
        }

        /// <summary>
        /// The Ptr-sized export exists only in 64-bit user32, so 32-bit processes fall back to the
        /// 32-bit GetWindowLong and widen the result.
        /// </summary>
        private static IntPtr GetWindowLongPtr(IntPtr hWnd, int nIndex)
        {
            return IntPtr.Size == 8 ? GetWindowLongPtr64(hWnd, nIndex) : new IntPtr(GetWindowLong32(hWnd, nIndex));
        }

        private static IntPtr SetWindowLongPtr(IntPtr hWnd, int nIndex, IntPtr value)
        {
            return IntPtr.Size == 8 ? SetWindowLongPtr64(hWnd, nIndex, value) : new IntPtr(SetWindowLong32(hWnd, nIndex, value.ToInt32()));
        }

        [DllImport("user32.dll", EntryPoint = "GetWindowLongPtr", CharSet = CharSet.Auto)]
        private static extern IntPtr GetWindowLongPtr64(IntPtr hWnd, int nIndex);
        [DllImport("user32.dll", EntryPoint = "SetWindowLongPtr", CharSet = CharSet.Auto)]
        private static extern IntPtr SetWindowLongPtr64(IntPtr hWnd, int nIndex, IntPtr dwNewLong);
        [DllImport("user32.dll", EntryPoint = "GetWindowLong", CharSet = CharSet.Auto)]
        private static extern int GetWindowLong32(IntPtr hWnd, int nIndex);
        [DllImport("user32.dll", EntryPoint = "SetWindowLong", CharSet = CharSet.Auto)]
        private static extern int SetWindowLong32(IntPtr hWnd, int nIndex, int dwNewLong);

        [DllImport("user32.dll")]
        private static extern bool GetWindowRect(IntPtr hWnd, out RECT lpRect);

        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handle)
        {
            // Show request from another process: the named manual-reset event is set so anything
            // waiting on that name is released, and then the window is restored.
            if (_showExistingMsg != 0 && msg == (int)_showExistingMsg)
            {
                try
                {
                    using (EventWaitHandle reply = new EventWaitHandle(false, EventResetMode.ManualReset, "ralbetra.ShowReply"))
                    {
                        reply.Set();
                    }
                }
                catch { }
                ShowWindow();
                handle = true;
                return IntPtr.Zero;
            }
            // wParam carries the id given to RegisterHotKey: 100 toggles hiding, 101 auto-scroll,
            // 102 voice. Hotkey messages are not marked handled, so they also reach default
            // processing.
            if (msg == WM_HOTKEY)
            {
                switch ((int)wParam)
                {
                    case 100:
                        if (Visibility == System.Windows.Visibility.Visible) Hide(); else ShowWindow();
                        break;
                    case 101:
                        ToggleAuto();
                        break;
                    case 102:
                        ToggleVoice();
                        break;
                }
            }
            return IntPtr.Zero;
        }

        // ---- Reading -------------------------------------------------------

        private void OpenText(string path, int line)
        {
            // The membership gate comes first, so a blocked account changes no reader state.
            if (!EnsureReadable()) return;
            // Normalizing the path keeps history, ReadPos and bookmark keys the same however the
            // file was reached (dialog, drop, history).
            path = SqliteStore.NormalizeFilePath(path);
            _readFlag = 0;
            _currentFile = path;
            _fileLines = null;
            _chapters.Clear();

            // On a read error the message is shown and the method returns with _fileLines null, so
            // later actions see that no book is open.
            try
            {
                string txt = Util.GetFileString(path);
                _fileLines = txt.Split('\n');
            }
            catch (Exception ex)
            {
                SetMsg("打开失败: " + ex.Message);
                return;
            }

            _totalLine = _fileLines.Length;
            ShowEmptyHint(false);
            _currentLine = Math.Max(0, Math.Min(line, Math.Max(0, _totalLine - 1)));
            _readingStartLine = _currentLine;
            _readingSince = DateTime.Now;
            _secPerLine = 0;
            // The order matters: chapters and bookmarks need _fileLines and _currentFile, ReadLine
            // builds _currentLineInfo and the multi-line slots, RestoreBookViewport measures
            // those, and BuildInkMenu then sees the loaded state.
            BindChapter();
            LoadBookmarks();
            RepairEmptyPreviews();
            _store.UpdateTxtHistory(path, _currentLine);
            ReadLine(false);
            RestoreBookViewport(path);
            BuildInkMenu();
        }

        private LineInfo GetActCurrentLine()
        {
            // Returns the first non-blank line at or after _currentLine. Past the last line it
            // returns Empty with the last index, which ReadLine treats as the end of the book.
            for (int i = _currentLine; i < _fileLines.Length; i++)
            {
                LineInfo li = new LineInfo(GetLineData(i), i);
                if (li.Type != LineType.Empty)
                    return li;
            }
            LineInfo end = LineInfo.Empty;
            end.LineIndex = _fileLines.Length - 1;
            return end;
        }

        private LineInfo GetLastLine(int line)
        {
            for (int i = line; i > 0; i--)
            {
                LineInfo li = new LineInfo(GetLineData(i - 1), i - 1);
                if (li.Type != LineType.Empty)
                    return li;
            }
            LineInfo start = LineInfo.Empty;
            start.LineIndex = 0;
            return start;
        }

        private LineInfo GetNextLine(int line)
        {
            // Looks strictly after line; Empty with the last index means no later text.
            for (int i = line + 1; i < _fileLines.Length; i++)
            {
                LineInfo li = new LineInfo(GetLineData(i), i);
                if (li.Type != LineType.Empty)
                    return li;
            }
            LineInfo end = LineInfo.Empty;
            end.LineIndex = _fileLines.Length - 1;
            return end;
        }

        private string GetLineData(int line)
        {
            // Out-of-range or no file gives null, and callers turn that into a LineInfo without
            // text.
            if (_fileLines != null && line >= 0 && line < _fileLines.Length)
                return _fileLines[line];
            return null;
        }

        private void RestoreBookViewport(string path)
        {
            try
            {
                path = SqliteStore.NormalizeFilePath(path);
                // Multi-line mode restores a pixel offset within the top line's block. It is
                // clamped below that block's height, e.g. a 2-row block of 24 px allows at most
                // 47, so the offset never reaches into the next line.
                if (_mod == 1)
                {
                    int multiPx;
                    if (!int.TryParse(_store.GetKey("Ixtara.ReadPos.Multi", path, "0"), out multiPx) || multiPx <= 0)
                        return;
                    int linePx = _mutHeight > 0 ? _mutHeight : 25;
                    int curPx = _mutLines.Count > 0 ? Math.Max(1, _mutLines[0].TextLine) * linePx : linePx;
                    _multiAutoPx = Math.Max(0, Math.Min(multiPx, Math.Max(0, curPx - 1)));
                    // The panel scrolls by a negative top margin; ApplyMutClip keeps the shifted
                    // content inside the grid.
                    spMut.Margin = new Thickness(5, 5 - _multiAutoPx, 5, 5);
                    ApplyMutClip();
                    return;
                }

                int pos;
                if (!int.TryParse(_store.GetKey("Ixtara.ReadPos", path, "0"), out pos) || pos <= 0)
                    return;

                // The saved offset is dropped when the text from this line onward would not fill
                // about one window width past it, which would leave the end of the stream showing
                // blank space.
                if (RemainingWidthFrom(_currentLine) - pos < Width * 1.02)
                    pos = 0;

                double curTxtW = MeasureTextWidth(_currentLineInfo != null ? _currentLineInfo.GetTxt() : "");
                // An offset beyond the line's own width is pulled back to leave max(40, 20% of
                // width) of it visible, e.g. width 800 and line width 300 give 300 - 160 = 140.
                if (pos > curTxtW)
                    pos = (int)Math.Max(0, curTxtW - Math.Max(40, Width * 0.2));

                if (pos > 0)
                    lblInfo.Margin = new Thickness(5 - pos, 5, 0, 0);
            }
            catch { }
        }

        private void ReadLine(bool appendFlag)
        {
            if (_currentFile == null || _fileLines == null)
                return;

            try
            {
                // Every read records the current line in the history table, so any move is
                // remembered even before the timed save runs.
                _store.UpdateTxtHistory(_currentFile, _currentLine);
            }
            catch { }
            if (_mod == 0)
            {
                // Blank lines are skipped before display, so _currentLine may move forward here.
                _currentLineInfo = GetActCurrentLine();
                _currentLine = _currentLineInfo.LineIndex;
                if (_currentLineInfo.Type == LineType.Empty)
                {
                    SetMsg(">>> 本次阅读已经结束 <<<");
                    return;
                }

                // appendFlag skips SetContent, leaving the label text as it is; only MoveRight
                // passes true.
                if (!appendFlag)
                    SetContent();
                UpdateProgress();
            }
            else
            {
                // Multi-line mode rebinds all slots from _currentLine and handles the end-of-book
                // message itself.
                BindMutLineData();
                UpdateProgress();
            }
        }

        private void ReadLineUp()
        {
            if (_fileLines == null)
                return;

            if (_mod == 0)
            {
                // Single-line mode steps to the previous non-blank line, stops speech and resets
                // the stream so scrolling forward is allowed again.
                LineInfo li = GetLastLine(_currentLine);
                if (li.Type == LineType.Empty)
                    return;
                _currentLine = li.LineIndex;
                StopSpeak();
                ReadLine(false);
                _streamAtEnd = false;
                InitStreamTracking();
            }
            else
            {
                // Multi-line mode does not move the cursor here; it only rebinds the slots from
                // the current top line.
                BindMutLineData();
                UpdateProgress();
            }
        }

        private void SetContent()
        {
            // Marks the window as showing text, which the auto timer and focus checks require.
            _goFlag = true;
            // Voice layout: the spoken line starts at the middle of the window with upcoming text
            // after it, earlier text ends at the middle on the left, and speaking starts at once.
            if (_autoMod == 2)
            {
                ApplyVoiceLayout();
                _nextWord = "";
                // The leading space is kept as a separator, and FillLastWord prepends whole lines
                // in front of it.
                _lastWord = " ";
                FillNextWord();
                FillLastWord();
                lblInfo.Text = _currentLineInfo.Txt + " " + _nextWord;
                lblFocus.Text = "";
                lblLast.Text = _lastWord;
                SpeakCurrent();
                return;
            }

            string info = _currentLineInfo.GetTxt();
            // Any scroll offset is dropped and the stream restarts with only the current line;
            // AdvanceContinuous appends later lines character by character.
            lblInfo.Margin = new Thickness(5, 5, 0, 0);
            lblInfo.Text = info;
            InitStreamTracking();
            lblFocus.Text = "";
            lblLast.Text = "";
            UpdateLinkInfo();
        }

        // ================== 单行 / 多行 切换 ==================
        private int _multiAutoPx = 0;


        /// <summary>
        /// Single-line stream state. _streamText is the text currently in lblInfo. _streamLineIdx
        /// and _streamLineStartChar pair each file line in it with its start character.
        /// _streamAppendLine and _streamAppendOffset point at the next character to append,
        /// _streamNeedGap asks for spacing before the next line, and _streamAtEnd stops scrolling
        /// at the end of the file.
        /// </summary>
        private double _streamScrolled = 0;
        private int _streamStartChar = 0;
        private readonly List<int> _streamLineIdx = new List<int>();
        private readonly List<double> _streamStarts = new List<double>();
        private readonly List<double> _streamEnds = new List<double>();

        private string _streamText = "";
        private readonly List<int> _streamLineStartChar = new List<int>();
        private int _streamAppendLine = -1;
        private int _streamAppendOffset = 0;
        private bool _streamNeedGap = false;
        private bool _streamAtEnd = false;

        private double LineGapWidth()
        {
            // Gap between lines in the stream is 30% of the window width; before layout gives a
            // usable width, 800 is assumed, i.e. 240 px.
            double w = Width;
            if (w <= 10) w = 800;
            return w * 0.3;
        }

        private void FillLineGap()
        {
            double gap = LineGapWidth();
            if (gap <= 0)
                return;
            // The gap is built from spaces, e.g. 240 px with 5 px spaces gives 48. If a space
            // measures 0.5 px or less, half the font size is used as its width.
            double spaceW = MeasureTextWidth(" ");
            if (spaceW <= 0.5)
                spaceW = (CfgFontSize > 0 ? CfgFontSize : 18) * 0.5;
            int n = Math.Max(1, (int)Math.Round(gap / spaceW));
            _streamText += new string(' ', n);
            lblInfo.Text = _streamText;
        }

        private void InitStreamTracking()
        {
            // Clears all tracking and seeds it with the current line at character 0 and pixel 0;
            // an Empty current line leaves an empty stream.
            _streamLineIdx.Clear();
            _streamStarts.Clear();
            _streamEnds.Clear();
            _streamLineStartChar.Clear();
            _streamScrolled = 0;
            _streamStartChar = 0;
            _streamAtEnd = false;
            _streamAppendLine = -1;
            _streamAppendOffset = 0;
            _streamNeedGap = false;
            if (_currentLineInfo == null || _currentLineInfo.Type == LineType.Empty)
            {
                _streamText = "";
                return;
            }

            _streamText = _currentLineInfo.GetTxt();
            double w = MeasureTextWidth(_streamText);
            _streamLineIdx.Add(_currentLineInfo.LineIndex);
            _streamStarts.Add(0);
            _streamEnds.Add(w);
            _streamLineStartChar.Add(0);
        }

        /// <summary>
        /// Records a line's index and pixel span only; the character-start list is not extended
        /// here.
        /// </summary>
        private void AppendStreamTracking(int lineIndex, double oldWidth, double newWidth)
        {
            _streamLineIdx.Add(lineIndex);
            _streamStarts.Add(oldWidth);
            _streamEnds.Add(newWidth);
        }

        private void SyncCursorToStream()
        {
            // Needs matching index and character-start lists, because the pick below indexes both.
            if (_mod != 0 || _streamLineIdx.Count == 0)
                return;
            if (_streamLineStartChar.Count != _streamLineIdx.Count)
                return;

            // The cursor is estimated from the stream width: scroll is how much text lies beyond
            // the visible width. It is turned into a character count using the average character
            // width, and the last line starting at or before that count becomes current. Example:
            // 2000 px total, width 810, 100 characters: scroll 1200, 20 px per char, char 60; with
            // lines starting at 0, 40 and 80, the second is picked.
            double total = MeasureTextWidth(_streamText ?? "");
            double playStart = Math.Max(1, Width - 10);
            double scroll = total - playStart;
            if (scroll < 0) scroll = 0;

            double charW = total / Math.Max(1, (_streamText ?? "").Length);
            int approx = charW > 0.1 ? (int)Math.Round(scroll / charW) : 0;
            if (approx < 0) approx = 0;

            int pick = 0;
            for (int i = 0; i < _streamLineStartChar.Count; i++)
            {
                if (_streamLineStartChar[i] > approx)
                    break;
                pick = i;
            }
            _currentLine = _streamLineIdx[pick];
            // The stream is rebuilt from the chosen line, so voice reading starts where the text
            // was.
            ReadLine(false);
            InitStreamTracking();
        }

        private double MeasureTextWidth(string text)
        {
            if (string.IsNullOrEmpty(text))
                return 0;
            try
            {
                // Measures with lblInfo's typeface and the configured font size at the window's
                // DPI, the same way the stream is drawn.
                System.Windows.Media.Typeface tf = new System.Windows.Media.Typeface(lblInfo.FontFamily, lblInfo.FontStyle, lblInfo.FontWeight, lblInfo.FontStretch);
                System.Windows.Media.FormattedText ft = new System.Windows.Media.FormattedText(
                    text,
                    System.Globalization.CultureInfo.CurrentCulture,
                    System.Windows.FlowDirection.LeftToRight,
                    tf,
                    CfgFontSize > 0 ? CfgFontSize : lblInfo.FontSize,
                    lblInfo.Foreground,
                    System.Windows.Media.VisualTreeHelper.GetDpi(this).PixelsPerDip);
                return ft.Width;
            }
            catch
            {
                // Fallback estimate when measurement throws: one font size per character.
                return text.Length * (CfgFontSize > 0 ? CfgFontSize : 18);
            }
        }
        private void UpdateLinkInfo()
        {
            // Link lines get a tooltip with the URL and an underline, only in single-line mode;
            // anything else clears both.
            if (_currentLineInfo.Type == LineType.Link && _mod == 0)
            {
                lblInfo.ToolTip = _currentLineInfo.Url;
                lblInfo.TextDecorations = System.Windows.TextDecorations.Underline;
            }
            else
            {
                lblInfo.ToolTip = null;
                lblInfo.TextDecorations = null;
            }
        }

        private void AppendContent(string txt)
        {
            // Tab-joined append; _streamText is kept equal to the label so the stream width
            // measurements stay right.
            lblInfo.Text = lblInfo.Text + "\t" + txt;
            _streamText = lblInfo.Text;
        }

        private static string DisplayTitle(string saved)
        {
            // An empty title, or the one particular stored title compared here, shows the default
            // title instead.
            string v = (saved ?? "").Trim();
            if (v.Length == 0 || v == "智捷阅读")
                return "透明阅读";
            return v;
        }

        private void ShowEmptyHint(bool show)
        {
            if (emptyHint == null)
                return;
            emptyHint.Visibility = show ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        }

        private void SetMsg(string msg)
        {
            // A message is not book text: _goFlag and _currentLineInfo are cleared so timers and
            // voice treat the reader as idle until the next ReadLine.
            _goFlag = false;
            _currentLineInfo = LineInfo.Empty;
            if (_mod == 0)
            {
                lblInfo.Margin = new Thickness(5, 5, 0, 0);
                lblInfo.Text = msg;
                lblFocus.Text = "";
                lblLast.Text = "";
            }
            else
            {
                // Multi-line mode empties every slot and shows the message in the first one.
                ClearMutContent();
                tbMut0.Text = msg;
            }
        }

        private int ContinuousStep()
        {
            // Pixels per manual step in the stream. A wheel speed under 2 means automatic: 1.6
            // times the font, e.g. 18 gives 29. The result is capped at 120.
            int ws = CfgWheelSpeed;
            if (ws < 2)
                ws = (int)Math.Round((CfgFontSize > 0 ? CfgFontSize : 18) * 1.6);
            if (ws < 2)
                ws = 6;
            if (ws > 120)
                ws = 120;
            return ws;
        }

        private static int AutoScrollStep()
        {
            // Auto-scroll moves 4 px per tick, e.g. 25 px per second at the 160 ms interval.
            return 4;
        }

        private int ManualScrollStep()
        {
            // Smooth multi-line step, never more than one row. The automatic default is max(12,
            // row / 2), e.g. 12 for 24 px rows.
            int lh = _mutHeight > 0 ? _mutHeight : 25;
            int ws = CfgWheelSpeed;
            if (ws < 2)
                ws = Math.Max(12, lh / 2);
            if (ws > lh)
                ws = lh;
            return ws;
        }

        private double RemainingWidthFrom(int line)
        {
            try
            {
                double sum = 0;
                int n = 0;
                // Adds the widths of up to 12 non-blank lines from line onward and stops once the
                // sum reaches the window width. Returns 0 on any error, e.g. when no file is
                // loaded.
                for (int i = line; i < _fileLines.Length && n < 12; i++)
                {
                    string t = (_fileLines[i] ?? "").Trim();
                    if (t.Length == 0)
                        continue;
                    sum += MeasureTextWidth(t);
                    n++;
                    if (sum >= Width)
                        break;
                }
                return sum;
            }
            catch
            {
                return 0;
            }
        }

        private void SaveStreamPosition()
        {
            try
            {
                if (_currentFile == null || _fileLines == null)
                    return;
                int n = Math.Min(_streamLineIdx.Count, _streamLineStartChar.Count);
                if (n == 0)
                    return;

                // The label starts at margin 5 and moves left as it scrolls, so scroll is how far
                // the stream has moved, clamped at 0.
                double scroll = -lblInfo.Margin.Left;
                if (scroll < 0)
                    scroll = 0;

                int line = _streamLineIdx[0];
                double lineScrollStart = 0;
                // Finds the last stream line whose start (measured from the text before it) is at
                // or left of the scroll position; that line is at the left edge.
                for (int i = 0; i < n; i++)
                {
                    int sc = _streamLineStartChar[i];
                    if (sc < 0 || sc > (_streamText ?? "").Length)
                        continue;
                    double w = MeasureTextWidth((_streamText ?? "").Substring(0, sc));
                    if (w <= scroll)
                    {
                        line = _streamLineIdx[i];
                        lineScrollStart = w;
                        continue;
                    }
                    break;
                }

                if (line < 0) line = 0;
                if (line >= _fileLines.Length)
                    line = _fileLines.Length - 1;

                // The saved history line is moved back up to 8 lines until the text from there
                // fills 95% of the width, so reopening starts with a full window of text.
                const int MaxPad = 8;
                int pad = 0;
                while (pad < MaxPad && line - pad > 0)
                {
                    if (RemainingWidthFrom(line - pad) >= Width * 0.95)
                        break;
                    pad++;
                }

                int saveLine = line - pad;
                if (saveLine < 0) saveLine = 0;

                // The cursor becomes the line at the left edge, while history gets the padded line
                // and ReadPos gets the pixels into the edge line.
                _currentLine = line;
                _currentLineInfo = new LineInfo(GetLineData(line), line);
                _store.UpdateTxtHistory(_currentFile, saveLine);
                int pos = (int)Math.Round(scroll - lineScrollStart);
                if (pos < 0) pos = 0;
                try { _store.SetKey("Ixtara.ReadPos", _currentFile, pos.ToString()); } catch { }
            }
            catch { }
        }

        private void AdvanceContinuous()
        {
            AdvanceContinuous(ContinuousStep());
        }

        private void AdvanceContinuous(int step)
        {
            if (_fileLines == null)
                return;
            if (!EnsureReadable()) return;
            // After the stream has run out, further advances are ignored until an up or back move
            // clears _streamAtEnd.
            if (_streamAtEnd)
                return;

            lblInfo.Margin = new Thickness(lblInfo.Margin.Left - step, 5, 0, 0);
            _streamScrolled += step;
            // The position is saved on every step, so the stored position follows the visible
            // text.
            SaveStreamPosition();

            // Characters are appended until the stream's right end reaches the window edge, at
            // most 40 per call. Running out of file marks the end instead.
            double end = lblInfo.Margin.Left + MeasureTextWidth(_streamText);
            double playStart = Width - 5;
            int guard = 0;
            while (end < playStart && guard++ < 40)
            {
                if (!AppendNextChar())
                {
                    _streamAtEnd = true;
                    return;
                }
                end = lblInfo.Margin.Left + MeasureTextWidth(_streamText);
            }
        }

        private bool AppendNextChar()
        {
            const int guard = 200;
            // Each call appends exactly one character; the guard bounds how many blank lines and
            // line switches one call may pass.
            for (int g = 0; g < guard; g++)
            {
                // First append after a reset: the stream continues at the line after the current
                // one, which is registered at the stream's current length, with a gap before it.
                if (_streamAppendLine < 0)
                {
                    _streamAppendLine = _currentLine + 1;
                    _streamAppendOffset = 0;
                    _streamNeedGap = true;
                    _streamLineIdx.Add(_streamAppendLine);
                    _streamLineStartChar.Add((_streamText ?? "").Length);
                    _streamStarts.Add(MeasureTextWidth(_streamText ?? ""));
                }

                if (_streamNeedGap)
                {
                    FillLineGap();
                    _streamNeedGap = false;
                }

                LineInfo li = new LineInfo(GetLineData(_streamAppendLine), _streamAppendLine);
                // Blank lines are skipped without being shown; stepping past the last line reports
                // the end of file.
                if (li.Type == LineType.Empty || _streamAppendLine >= _fileLines.Length)
                {
                    _streamAppendLine++;
                    _streamAppendOffset = 0;
                    if (_streamAppendLine >= _fileLines.Length)
                        return false;
                    continue;
                }

                string txt = li.GetTxt() ?? "";
                // The end of the line was reached: move to the next line, register where it starts
                // and ask for a gap before its first character.
                if (_streamAppendOffset >= txt.Length)
                {
                    _streamAppendLine++;
                    _streamAppendOffset = 0;
                    _streamNeedGap = true;
                    if (_streamAppendLine >= _fileLines.Length)
                        return false;
                    _streamLineIdx.Add(_streamAppendLine);
                    _streamLineStartChar.Add((_streamText ?? "").Length);
                    _streamStarts.Add(MeasureTextWidth(_streamText ?? ""));
                    continue;
                }

                _streamText += txt.Substring(_streamAppendOffset, 1);
                _streamAppendOffset++;
                lblInfo.Text = _streamText;
                return true;
            }
            return false;
        }

        private void MoveRight(bool confirm, int speed = 30, double panThreshold = 125)
        {
            // While the label's right end lies more than panThreshold inside the right edge, this
            // only slides the label left by speed.
            if (lblInfo.Margin.Left + lblInfo.ActualWidth > Width - panThreshold)
            {
                lblInfo.Margin = new Thickness(lblInfo.Margin.Left - speed, 5, 0, 0);
                return;
            }

            // After more than 9 appends with the previous width scrolled off, or after 20 in any
            // case, the label is reset to the current line. The margin is shifted by the last
            // measured width so the text does not jump.
            if ((lblInfo.Margin.Left + _lastWidth < 0d && _appendCount > 9) || _appendCount > 19)
            {
                lblInfo.Margin = new Thickness(lblInfo.Margin.Left + _lastWidth, 5, 0, 0);
                lblInfo.Text = _currentLineInfo.GetTxt();
                _lastWidth = 0;
                _appendCount = 0;
            }

            _lastWidth = lblInfo.ActualWidth;
            _currentLine++;
            ReadLine(true);
            _appendCount++;
        }

        private void ClearMutContent()
        {
            // Slots are emptied rather than removed; the XAML-defined tbMut TextBlocks are reused
            // by name.
            foreach (object o in spMut.Children)
            {
                TextBlock tb = o as TextBlock;
                if (tb != null)
                {
                    tb.Text = "";
                    tb.Margin = new Thickness(0);
                }
            }

            spMut.Margin = new Thickness(5, 5, 5, 5);
            _spMutPy = 0;
            _mutLines.Clear();
        }

        /// <summary>
        /// Word-wraps text by measuring one more character at a time, breaking just before the
        /// character that makes the line wider than width and adding "\r\n" per row; a row's first
        /// character stays even when it alone is wider. Returns textLine plus the rows produced,
        /// and an empty text still counts as one row. Example: with textLine 0, a text that needs
        /// two breaks returns 3.
        /// </summary>
        private int FormatTbMutText(string text, System.Windows.Media.Typeface typeFace, double fontSize, int width, int textLine, ref string fText)
        {
            string lineText = "";
            for (int i = 0; i < text.Length; i++)
            {
                lineText += text[i];
                System.Windows.Media.FormattedText ft = new System.Windows.Media.FormattedText(
                    lineText,
                    System.Globalization.CultureInfo.CurrentUICulture,
                    System.Windows.FlowDirection.LeftToRight,
                    typeFace,
                    fontSize,
                    System.Windows.Media.Brushes.Black);

                // The i > 0 condition keeps at least one character per row, so each recursive call
                // gets a shorter text and the recursion ends.
                if (ft.Width > width && i > 0)
                {
                    fText += text.Substring(0, i) + "\r\n";
                    return FormatTbMutText(text.Substring(i), typeFace, fontSize, width, textLine + 1, ref fText);
                }
            }

            fText += lineText + "\r\n";
            return textLine + 1;
        }

        private void BindTbMut(TextBlock tb, LineInfo li)
        {
            // DataContext is set even for Empty so HighlightMutSpeakingLine can read the line
            // index; Empty lines are not added to _mutLines.
            tb.DataContext = li;
            if (li.Type == LineType.Empty)
            {
                tb.ToolTip = null;
                tb.TextDecorations = null;
                return;
            }

            if (li.Type == LineType.Link)
            {
                tb.ToolTip = li.Url;
                tb.TextDecorations = System.Windows.TextDecorations.Underline;
            }
            else
            {
                tb.ToolTip = null;
                tb.TextDecorations = null;
            }

            int textLine;
            // The formatted text ends with "\r\n", which is trimmed; the row count is kept on the
            // LineInfo for the pixel scroll math.
            li.DisplayText = MeasureDisplay(li, out textLine).TrimEnd();
            li.TextLine = textLine;
            tb.Text = li.DisplayText;
            // With section spacing on, a line followed by a blank line (or the last line) gets 0.6
            // of a row of bottom margin.
            if (CfgSectionSpace > 0 && IsParagraphBreak(li.LineIndex))
                tb.Margin = new Thickness(0, 0, 0, _mutHeight * 0.6);
            else
                tb.Margin = new Thickness(0);
            _mutLines.Add(li);
        }

        private bool IsParagraphBreak(int lineIndex)
        {
            if (_fileLines == null)
                return false;
            // The last line of the file counts as a paragraph end.
            if (lineIndex + 1 >= _fileLines.Length)
                return true;
            string next = _fileLines[lineIndex + 1] ?? "";
            return next.Trim().Length == 0;
        }

        private void BindMutLineData()
        {
            _goFlag = true;
            // Same blank-skipping and end message as single-line mode; the first non-blank line at
            // or after the cursor becomes the top slot.
            _currentLineInfo = GetActCurrentLine();
            _currentLine = _currentLineInfo.LineIndex;
            if (_currentLineInfo.Type == LineType.Empty)
            {
                SetMsg(">>> 本次阅读已经结束 <<<");
                return;
            }

            ClearMutContent();
            BindTbMut(tbMut0, _currentLineInfo);
            int height = 0;
            int idx = _currentLine;
            // Auto-scroll and voice bind 8 extra rows below the visible area so scrolling does not
            // show empty space before the next shift.
            int aheadLines = (_autoMod == 1 || _autoMod == 2) ? 8 : 0;
            // Fills tbMut1 onward with the following non-blank lines until their rows cover the
            // view. The row count of the top line itself is not added to height.
            for (int n = 1; n < 50; n++)
            {
                if (height >= _mutLineCnt + aheadLines)
                    break;
                TextBlock sub = FindName("tbMut" + n) as TextBlock;
                LineInfo next = GetNextLine(idx);
                idx = next.LineIndex;
                if (next.Type == LineType.Empty)
                    break;
                BindTbMut(sub, next);
                height += next.TextLine;
            }

            // In voice mode the top line is highlighted and spoken as soon as it is bound.
            if (_autoMod == 2)
            {
                HideVoiceOverlay();
                HighlightMutSpeakingLine();
                SpeakCurrent();
            }
        }

        /// <summary>Desktop multi-line voice: highlight colour on the line being spoken.</summary>
        private void HighlightMutSpeakingLine()
        {
            if (_mod != 1 || spMut == null)
                return;
            // Highlight and normal brushes come from lblFocus and lblInfo, so the colours follow
            // whatever InitStyle applied.
            System.Windows.Media.Brush gold = lblFocus.Foreground;
            System.Windows.Media.Brush normal = lblInfo.Foreground;
            bool voiceOn = _autoMod == 2;
            foreach (object o in spMut.Children)
            {
                TextBlock tb = o as TextBlock;
                if (tb == null)
                    continue;
                LineInfo li = tb.DataContext as LineInfo;
                // Only the slot whose LineInfo has the current line's index is highlighted, and
                // only while voice is on; empty slots stay normal.
                bool hilite = voiceOn && li != null && _currentLineInfo != null
                    && li.LineIndex == _currentLineInfo.LineIndex && !string.IsNullOrEmpty(tb.Text);
                tb.Foreground = hilite ? gold : normal;
            }
        }
        private void HideVoiceOverlay()
        {
            lblFocus.Text = "";
            lblLast.Text = "";
        }

        private string MeasureDisplay(LineInfo li, out int textLine)
        {
            System.Windows.Media.Typeface tf = new System.Windows.Media.Typeface(
                tbMut0.FontFamily, tbMut0.FontStyle, tbMut0.FontWeight, tbMut0.FontStretch);
            // Before layout, spMut has no width, so the window width minus 20 is used for
            // wrapping.
            int w = (int)spMut.ActualWidth;
            if (w <= 10)
                w = (int)Width - 20;
            string formatted = "";
            textLine = FormatTbMutText(_indentText + li.Txt, tf, tbMut0.FontSize, w, 0, ref formatted);
            return formatted;
        }

        private void MultPageUp()
        {
            // If at least a page of rows is hidden above, the panel just scrolls back by one page
            // of rows.
            if (_spMutPy >= _mutLineCnt)
            {
                _spMutPy -= _mutLineCnt;
                spMut.Margin = new Thickness(5, 5 - _spMutPy * _mutHeight, 5, 5);
                return;
            }

            if (_currentLine <= 0)
            {
                spMut.Margin = new Thickness(5, 5, 5, 5);
                _spMutPy = 0;
                return;
            }

            int h = 0;
            int line = -1;
            int lp = 0;
            int cur = _currentLine;
            // Otherwise earlier lines are measured, walking backward, until they cover a page plus
            // the rows already hidden. Example: 5 rows, 2 hidden, previous lines of 2 rows each: 2
            // + 2 = 4 < 5, 4 + 2 = 6 >= 5, so that line becomes the top with 1 row hidden.
            while (cur > 0)
            {
                LineInfo li = GetLastLine(cur);
                if (li.Type == LineType.Empty)
                    break;
                int textLine;
                MeasureDisplay(li, out textLine);
                h += textLine;
                if (h + _spMutPy >= _mutLineCnt)
                {
                    line = li.LineIndex;
                    lp = h + _spMutPy - _mutLineCnt;
                    break;
                }
                cur = li.LineIndex;
            }

            if (line != -1)
            {
                if (_currentLine != line)
                {
                    _currentLine = line;
                    ReadLine(false);
                }
                _spMutPy = lp;
                spMut.Margin = new Thickness(5, 5 - _spMutPy * _mutHeight, 5, 5);
                return;
            }

            // No earlier line covered a page, so the view goes back to the start of the file.
            _currentLine = 0;
            ReadLine(false);
        }

        private void MultPageDown()
        {
            int h = 0;
            int line = -1;
            int lp = 0;
            // Finds the slot holding the first row after the current page. Example: 5 rows, none
            // hidden, lines of 2, 2 and 3 rows: the sums are 2, 4 and 7, so the third line becomes
            // the top with 3 - (7 - 5) = 1 row hidden.
            for (int i = 0; i < _mutLines.Count; i++)
            {
                h += _mutLines[i].TextLine;
                if (h == _mutLineCnt + _spMutPy)
                {
                    // An exact fit starts the next page at the following file line; if that line
                    // is blank, ReadLine moves on to the next text.
                    line = _mutLines[i].LineIndex + 1;
                    break;
                }
                else if (h > _mutLineCnt + _spMutPy)
                {
                    line = _mutLines[i].LineIndex;
                    lp = _mutLines[i].TextLine - (h - _mutLineCnt - _spMutPy);
                    break;
                }
            }

            if (line != -1)
            {
                if (_currentLine != line)
                {
                    _currentLine = line;
                    ReadLine(false);
                }
                _spMutPy = lp;
                spMut.Margin = new Thickness(5, 5 - _spMutPy * _mutHeight, 5, 5);
            }
        }

        private void MultMoveDown()
        {
            if (!EnsureReadable()) return;
            BeginMutSmooth();
            // Scrolls by the rest of the top block so the next line reaches the top, e.g. a 2-row
            // block of 24 px scrolled by 10 moves 38 px.
            int step = _mutHeight > 0 ? _mutHeight : 25;
            int px = step;
            if (_mutLines.Count > 0)
                px = Math.Max(1, _mutLines[0].TextLine) * step - _multiAutoPx;
            if (px < 1)
                px = step;
            NudgeMutSmooth(px);
        }

        private void MultMoveUp()
        {
            BeginMutSmooth();
            int step = _mutHeight > 0 ? _mutHeight : 25;
            // Moving up first undoes the partial offset; when already aligned, it moves one row.
            int px = _multiAutoPx > 0 ? _multiAutoPx : step;
            NudgeMutSmooth(-px);
        }

        private void AutoReadCycle(object sender, EventArgs e)
        {
            try
            {
                // A pending smooth scroll takes precedence over auto-scroll. Both count as
                // activity, so focus mode and auto-hide do not trigger during playback.
                if (_goFlag && _mod == 1 && (_mutNudgeLeft != 0 || _voiceScrollPx > 0))
                {
                    FormActive();
                    TickMutSmooth();
                }
                else if (_autoMod == 1 && _goFlag)
                {
                    FormActive();
                    if (_mod == 0)
                        AdvanceContinuous(AutoScrollStep());
                    else
                        AdvanceMultiAuto();
                }
            }
            catch (Exception ex)
            {
                // Failures are logged inside the tick so they are not thrown out of the dispatcher
                // timer.
                Util.AddLog("autoRead: " + ex.Message);
            }
        }

        private void FormActive()
        {
            _lastActive = DateTime.Now;
        }

        private void SaveRuntimeState(bool finalSave)
        {
            try
            {
                // Bounds are saved only after loading and in the normal state, so minimized or
                // maximized geometry is never stored; height is stored only in multi-line mode.
                if (_windowLoaded && WindowState == WindowState.Normal)
                {
                    SaveSettingsDouble("Window", "Left", Left);
                    SaveSettingsDouble("Window", "Top", Top);
                    SaveSettingsInt("Style", "Width", (int)Math.Round(ActualWidth > 0 ? ActualWidth : Width));
                    if (_mod == 1)
                        SaveSettingsInt("Style", "Height", _thisHeight > 0 ? _thisHeight : (int)Math.Round(Height));
                }

                SaveSettingsInt("Sys", "Mod", _mod);
                if (!string.IsNullOrEmpty(_currentFile) && _fileLines != null)
                {
                    // Single-line voice mode saves the line with a zero offset because the voice
                    // layout's margin is not a scroll position; plain single-line mode saves the
                    // stream offset.
                    if (_mod == 0)
                    {
                        if (_autoMod == 2)
                        {
                            _store.UpdateTxtHistory(_currentFile, _currentLine);
                            _store.SetKey("Ixtara.ReadPos", _currentFile, "0");
                        }
                        else
                            SaveStreamPosition();
                    }
                    else
                    {
                        // Multi-line mode saves the top line and the pixel offset into it, which
                        // RestoreBookViewport reads back.
                        _store.UpdateTxtHistory(_currentFile, _currentLine);
                        _store.SetKey("Ixtara.ReadPos.Multi", _currentFile, Math.Max(0, _multiAutoPx).ToString());
                    }
                }
            }
            catch (Exception ex)
            {
                // Periodic saves fail silently; only the final save on close logs an error.
                if (finalSave)
                    Util.AddLog("SaveRuntimeState: " + ex.Message);
            }
        }

        private void RestoreWindowBounds()
        {
            double left;
            double top;
            // Set for the duration of the restore so Window_LocationChanged ignores the moves made
            // here.
            _restoringWindowBounds = true;
            try
            {
                bool hasLeft = TryDouble(Get("Window", "Left", ""), out left);
                bool hasTop = TryDouble(Get("Window", "Top", ""), out top);
                // No saved position: the window is centred in the primary work area.
                if (!hasLeft || !hasTop)
                {
                    Rect work = SystemParameters.WorkArea;
                    Left = work.Left + Math.Max(0, (work.Width - Width) / 2);
                    Top = work.Top + Math.Max(0, (work.Height - Height) / 2);
                    return;
                }

                // Screen areas are in physical pixels, the saved position in device-independent
                // units.
                DpiScale dpi = System.Windows.Media.VisualTreeHelper.GetDpi(this);
                // The saved position is kept only if, on some screen, at least 40 px across and 24
                // px down overlap its working area. Screen areas are divided by the DPI scale
                // first, e.g. at 150% a right edge of 2880 px becomes 1920.
                bool visible = System.Linq.Enumerable.Any(System.Windows.Forms.Screen.AllScreens, screen =>
                {
                    System.Drawing.Rectangle wa = screen.WorkingArea;
                    return left < wa.Right / dpi.DpiScaleX - 40 && left + Width > wa.Left / dpi.DpiScaleX + 40 &&
                           top < wa.Bottom / dpi.DpiScaleY - 24 && top + Height > wa.Top / dpi.DpiScaleY + 24;
                });
                if (visible)
                {
                    Left = left;
                    Top = top;
                }
                else
                {
                    Rect work = SystemParameters.WorkArea;
                    Left = work.Left + Math.Max(0, (work.Width - Width) / 2);
                    Top = work.Top + Math.Max(0, (work.Height - Height) / 2);
                }
            }
            finally
            {
                _restoringWindowBounds = false;
            }
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // The bounds are restored before _windowLoaded is set, so the first timed save cannot
            // store default coordinates.
            RestoreWindowBounds();
            _windowLoaded = true;
            _hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
            ApplyWindowChrome();
            if (_cfg.ScreenProtect == 1)
            {
                try
                {
                    // Screen-protect asks Windows to show this window only on the monitor, which
                    // keeps its content out of screen captures; failures are ignored.
                    SetWindowDisplayAffinity(_hwnd, WDA_MONITOR);
                }
                catch { }
            }

            StartActiveCheck();
            // The command list and menu are built only once controls and settings exist;
            // LoadBookmarks here sees no file unless one was opened earlier.
            BuildCommands();
            BuildInkMenu();
            LoadBookmarks();
            ApplyChromeMode();
            // A saved multi-line mode is applied through SetMode; otherwise a placeholder message
            // is shown until a file opens.
            if (_mod == 1)
                SwitchToMulti(false);
            else
                SetMsg("透明阅读  右键打开菜单");
            UpdateProgress();
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            // The timer is stopped first so no periodic save runs during or after the final one.
            try { _stateSaveTimer.Stop(); } catch { }
            SaveRuntimeState(true);
            try
            {
                _nIcon.Visible = false;
                _nIcon.Dispose();
            }
            catch { }
            // Ends the process outright, which also stops the auto-hide background thread and the
            // tray icon's message handling.
            Environment.Exit(0);
        }

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            // Escape closes an open menu before anything else; other keys need a file to be open.
            if (_inkOpen && e.Key == Key.Escape)
            {
                CloseInkMenu();
                return;
            }

            if (string.IsNullOrEmpty(_currentFile))
                return;

            FormActive();

            // While focus mode has hidden the text, the first key only brings it back and is
            // otherwise ignored.
            if (_focusOn)
            {
                ExitFocus();
                return;
            }

            if (_mod == 0)
            {
                // Each key checks both the arrow key and the configured letter, and any navigation
                // key stops auto-scroll first.
                if (e.Key == Key.Right || IsCfgKey(e.Key, _cfg.KeyRight))
                {
                    StopAuto();
                    AdvanceContinuous();
                    return;
                }

                if (e.Key == Key.Left || IsCfgKey(e.Key, _cfg.KeyLeft))
                {
                    StopAuto();
                    // Left pulls the stream back 30 px, but only while it is scrolled past its
                    // start position of 5.
                    if (lblInfo.Margin.Left < 5)
                        lblInfo.Margin = new Thickness(lblInfo.Margin.Left + 30, 5, 0, 0);
                    return;
                }

                if (e.Key == Key.Down || IsCfgKey(e.Key, _cfg.KeyDown))
                {
                    StopAuto();
                    OnKeyDown();
                    return;
                }

                if (e.Key == Key.Up || IsCfgKey(e.Key, _cfg.KeyUp))
                {
                    StopAuto();
                    OnKeyUp();
                    return;
                }

                if (e.Key == Key.Escape)
                {
                    StopAuto();
                    StopSpeak();
                    return;
                }
            }
            else
            {
                if (e.Key == Key.Down || IsCfgKey(e.Key, _cfg.KeyDown))
                {
                    StopAuto();
                    MultMoveDown();
                    return;
                }

                if (e.Key == Key.Up || IsCfgKey(e.Key, _cfg.KeyUp))
                {
                    StopAuto();
                    MultMoveUp();
                    return;
                }

                // Key.Next and Key.Prior are PageDown and PageUp; in multi-line mode they scroll
                // one page of pixels.
                if (e.Key == Key.Next)
                {
                    StopAuto();
                    NudgeMutSmooth(MutPagePixels());
                    return;
                }

                if (e.Key == Key.Prior)
                {
                    StopAuto();
                    NudgeMutSmooth(-MutPagePixels());
                }
            }
        }

        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Configured page keys are handled in the preview phase and marked handled, so they
            // win over the same keys in Window_KeyDown and in child controls.
            if (_cfg != null && IsCfgKey(e.Key, _cfg.KeyPageUp))
            {
                if (_mod == 1)
                {
                    StopAuto();
                    NudgeMutSmooth(-MutPagePixels());
                }
                else
                {
                    ReadLineUp();
                }
                e.Handled = true;
                return;
            }

            if (_cfg != null && IsCfgKey(e.Key, _cfg.KeyPageDown))
            {
                if (_mod == 1)
                {
                    StopAuto();
                    NudgeMutSmooth(MutPagePixels());
                }
                else
                {
                    OnKeyDown();
                }
                e.Handled = true;
                return;
            }

            if (e.Key == Key.F2)
            {
                ShowBookmarks();
                e.Handled = true;
                return;
            }

            if (e.Key == Key.F1)
            {
                ShowShortcutHelp();
                e.Handled = true;
                return;
            }

            // An unmodified '/' key also opens the shortcut help, next to F1.
            if (Keyboard.Modifiers == ModifierKeys.None && e.Key == Key.OemQuestion)
            {
                ShowShortcutHelp();
                e.Handled = true;
            }
        }

        private void OnKeyDown()
        {
            if (!EnsureReadable()) return;
            StopAuto();
            AdvanceLineForward();
        }

        private void AdvanceLineForward()
        {
            if (!EnsureReadable()) return;
            if (string.IsNullOrEmpty(_currentFile) || _fileLines == null)
                return;

            // With wrap paging on and the line wider than the window, a forward step first moves
            // within the line by one window width less two font sizes, e.g. 800 - 36 = 764 px.
            if (CfgWarp > 0 && lblInfo.Margin.Left + lblInfo.ActualWidth > Width)
            {
                lblInfo.Margin = new Thickness(lblInfo.Margin.Left - Width + CfgFontSize * 2, 5, 0, 0);
                return;
            }

            _rightNext = false;
            _currentLine++;
            // The next non-blank line is shown and its index stored in history.
            ReadLine(false);
            if (_currentFile != null)
                _store.UpdateTxtHistory(_currentFile, _currentLine);
        }

        private void OnKeyUp()
        {
            StopAuto();
            if (CfgWarp > 0)
            {
                // The reverse of the paging in AdvanceLineForward: move back one page within the
                // line, or snap to the line start when less than a page remains.
                if (lblInfo.Margin.Left < 5)
                {
                    if (lblInfo.Margin.Left + Width - CfgFontSize * 2 < 5)
                    {
                        lblInfo.Margin = new Thickness(lblInfo.Margin.Left + Width - CfgFontSize * 2, 5, 0, 0);
                        return;
                    }

                    lblInfo.Margin = new Thickness(5, 5, 0, 0);
                    return;
                }
            }

            // Moving up clears the end-of-stream stop so the stream can scroll forward again.
            _streamAtEnd = false;
            if (_currentLine > 0)
                ReadLineUp();
        }

        private void Window_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            // Marked handled after running the wheel logic, so inner controls never scroll on
            // their own.
            Window_MouseWheel(sender, e);
            e.Handled = true;
        }

        private void Window_MouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (_inkOpen)
                return;
            if (string.IsNullOrEmpty(_currentFile))
                return;
            FormActive();
            if (_mod == 0)
            {
                // Wheel up pulls the stream back by one step; once it passes the start it snaps to
                // 5 and steps to the previous line.
                if (e.Delta > 0)
                {
                    _rightNext = false;
                    _streamAtEnd = false;
                    lblInfo.Margin = new Thickness(lblInfo.Margin.Left + ContinuousStep(), 5, 0, 0);
                    if (lblInfo.Margin.Left >= 5)
                    {
                        lblInfo.Margin = new Thickness(5, 5, 0, 0);
                        if (_currentLine > 0)
                            ReadLineUp();
                    }
                }
                else
                {
                    AdvanceContinuous();
                    UpdateProgress();
                }
            }
            else
            {
                StopAuto();
                // With MouseWheelFlag on, one notch scrolls a page; otherwise it scrolls one
                // continuous step, at least 8 px.
                int step = _cfg.MouseWheelFlag > 0 ? MutPagePixels() : ContinuousStep();
                if (step < 2)
                    step = 8;
                NudgeMutSmooth(e.Delta > 0 ? -step : step);
            }
        }

        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (_inkOpen)
            {
                CloseInkMenu();
                return;
            }
            // DragMove returns once the mouse button is released, so the snap runs on the dropped
            // position; its exceptions are ignored.
            try { DragMove(); } catch { }
            TrySnapToEdge();
        }

        private void Window_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            FormActive();
            if (_focusOn)
                ExitFocus();
            // A right click brings back text hidden by mouse-leave before the menu opens.
            if (gdMain.Visibility != System.Windows.Visibility.Visible)
                gdMain.Visibility = System.Windows.Visibility.Visible;
            OpenInkMenuPublic();
            e.Handled = true;
        }

        /// <summary>Tap on the dimmed shield closes the ink menu (desktop touch / mouse).</summary>
        private void InkShield_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // The shield behind the menu catches clicks outside it, and marking them handled keeps
            // them from starting a drag.
            CloseInkMenu();
            e.Handled = true;
        }


        // ================== 水墨菜单 ==================

        private void Window_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // 双击隐藏: hides the reader as the boss key does.
            if (_cfg != null && _cfg.HideDbClick == 1)
                RunCommand("boss");
            // Marked handled even when double-click hiding is off, so the double click does
            // nothing else.
            e.Handled = true;
        }

        private void Window_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (_mod == 1)
            {
                // Row count and stored height follow manual resizing, e.g. 269 px with 24 px rows
                // gives 11 rows.
                _mutLineCnt = Math.Max(1, (int)Height / _mutHeight);
                _thisHeight = (int)Height;
            }
        }

        private void Window_LocationChanged(object sender, EventArgs e)
        {
            if (!_windowLoaded || _restoringWindowBounds)
                return;
            if (WindowState != WindowState.Normal)
                return;
        }

        private void Window_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            // The text is not hidden while the menu is open. Otherwise it is hidden on leave only
            // when the option is on, the tray icon is shown and nothing is playing.
            if (_inkOpen || inkMenu.IsOpen)
                return;
            if (_cfg.HideTextWhenMove == 1 && _cfg.ShowIcon == 1 && _autoMod == 0)
            {
                _hideTextWhenMove = true;
                gdMain.Visibility = System.Windows.Visibility.Hidden;
            }
        }

        private void Window_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            FormActive();
            if (!_hideTextWhenMove)
                return;

            bool show = false;
            System.Windows.Forms.Keys mods = System.Windows.Forms.Control.ModifierKeys;
            // 0 shows the text on any entry; 1, 2 and 3 require Ctrl, Shift or Alt to be held; any
            // other value keeps it hidden.
            switch (_cfg.ShowTextWhenMoveKey)
            {
                case 0: show = true; break;
                case 1: show = (mods & System.Windows.Forms.Keys.Control) == System.Windows.Forms.Keys.Control; break;
                case 2: show = (mods & System.Windows.Forms.Keys.Shift) == System.Windows.Forms.Keys.Shift; break;
                case 3: show = (mods & System.Windows.Forms.Keys.Alt) == System.Windows.Forms.Keys.Alt; break;
            }
            if (show)
            {
                gdMain.Visibility = System.Windows.Visibility.Visible;
                _hideTextWhenMove = false;
            }
        }

        private void LblInfo_MouseDown(object sender, MouseButtonEventArgs e)
        {
            FormActive();
        }

        private void tbMut_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            FormActive();
        }

        /// <summary>
        /// Extensions accepted by drag-and-drop, compared in lower case.
        /// </summary>
        private static readonly string[] DropExts = new[] { ".txt", ".epub", ".mobi", ".config" };

        private void Window_DragOver(object sender, DragEventArgs e)
        {
            e.Effects = DragDropEffects.None;
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                string[] files = e.Data.GetData(DataFormats.FileDrop) as string[];
                if (files != null && files.Length > 0)
                {
                    // Only the first dragged file decides the cursor, while Window_Drop opens the
                    // first file with an accepted extension.
                    string ext = Path.GetExtension(files[0]).ToLowerInvariant();
                    if (DropExts.Contains(ext)) e.Effects = DragDropEffects.Copy;
                }
            }
            e.Handled = true;
        }

        private void Window_Drop(object sender, DragEventArgs e)
        {
            if (!EnsureReadable()) return;
            if (!e.Data.GetDataPresent(DataFormats.FileDrop))
                return;
            string[] files = e.Data.GetData(DataFormats.FileDrop) as string[];
            if (files == null || files.Length == 0)
                return;

            string f = files.FirstOrDefault(p => DropExts.Contains(Path.GetExtension(p).ToLowerInvariant()));
            if (f != null)
                OpenText(f, 0);
        }

        // ---- UI chrome ----

        private void ApplyChromeMode()
        {
            prgRead.Visibility = _mod == 1 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        }

        private void HideChromeNow()
        {
        }

        private void UpdateProgress()
        {
            // Percent of lines read, one decimal, e.g. index 49 of 200 lines gives 25.0; 0 with no
            // file.
            double pct = _totalLine > 0 ? Math.Round((_currentLine + 1) * 100.0 / _totalLine, 1) : 0;
            prgRead.Value = pct;
        }

        // ================== 章节 / 预计剩余 / 专注 ==================
        private int CurrentChapterIndex()
        {
            // Returns the last chapter starting at or before the cursor; before the first chapter
            // heading, or with none, it returns 0.
            if (_chapters == null || _chapters.Count == 0)
                return 0;
            int idx = 0;
            for (int i = 0; i < _chapters.Count; i++)
            {
                if (_chapters[i].Line > _currentLine)
                    break;
                idx = i;
            }
            return idx;
        }

        private string CurrentChapterText()
        {
            if (_chapters == null || _chapters.Count == 0)
                return "";
            ChapterInfo c = _chapters[CurrentChapterIndex()];
            // The chapter number shown is 1-based.
            return "第 " + (CurrentChapterIndex() + 1) + "/" + _chapters.Count + " 章　" + c.Title;
        }

        private string EtaText()
        {
            if (_readingStartLine < 0 || _totalLine <= 0)
                return "";
            // The speed is measured only after 25 lines and 20 seconds since opening. Example: 50
            // lines in 100 s gives 2 s per line, so 600 remaining lines give 1200 s, shown as 20
            // minutes.
            double elapsed = (DateTime.Now - _readingSince).TotalSeconds;
            int read = _currentLine - _readingStartLine;
            if (read >= 25 && elapsed > 20)
                _secPerLine = elapsed / read;
            if (_secPerLine <= 0)
                return "";
            double remain = (_totalLine - _currentLine) * _secPerLine;
            return "剩余约 " + FormatSpan(remain);
        }

        private static string FormatSpan(double seconds)
        {
            // Under a minute gives a fixed text; otherwise minutes are rounded, e.g. 3725 s gives
            // 62 minutes, shown as 1 hour 2 minutes.
            if (seconds < 60)
                return "<1 分钟";
            int m = (int)Math.Round(seconds / 60.0);
            if (m < 60)
                return m + " 分钟";
            return (m / 60) + " 小时 " + (m % 60) + " 分";
        }

        private void FocusTick()
        {
            if (!_focusEnabled || _focusOn)
                return;
            // Focus mode never starts while the menu or an owned dialog is open, while the window
            // is hidden, with no book, or while a message is shown.
            if (_inkOpen || OwnedWindows.Count > 0)
                return;
            if (Visibility != System.Windows.Visibility.Visible || _readFlag == -1 || !_goFlag)
                return;
            // Never hide while playing.
            if (_autoMod != 0)
                return;
            if ((DateTime.Now - _lastActive).TotalSeconds < _focusIdleSec)
                return;
            EnterFocus();
        }

        private void EnterFocus()
        {
            _focusOn = true;
            // Topmost is remembered so ExitFocus can put it back.
            _topmostBeforeFocus = Topmost;
            gdMain.Visibility = System.Windows.Visibility.Hidden;
        }

        private void ExitFocus()
        {
            if (!_focusOn)
                return;
            _focusOn = false;
            gdMain.Visibility = System.Windows.Visibility.Visible;
            Topmost = _topmostBeforeFocus;
        }

        private void BuildInkMenu()
        {
            _inkRoots = new[] { inkRoot0, inkRoot1, inkRoot2, inkRoot3, inkRoot4 };
            // The handlers are attached only on the first call; later rebuilds only replace the
            // groups. idx is copied per iteration so each lambda keeps its own index.
            for (int i = 0; i < _inkRoots.Length; i++)
            {
                int idx = i;
                if (!_inkRootsWired)
                {
                    _inkRoots[i].Checked += delegate { RenderInkGroup(idx); };
                    _inkRoots[i].MouseEnter += delegate { ShowInkGroup(idx); };
                }
            }
            _inkRootsWired = true;
            _inkGroups[0] = ("文件", new[] {
                Cmd("open", "打开文件…", "", null),
                Cmd("recent", "最近阅读…", "", null),
                Cmd("settings", "设置…", "", null) });
            // Labels show the action that a click would do next, and enabled predicates run now,
            // so callers rebuild the menu after any state change.
            _inkGroups[1] = ("阅读", new[] {
                Cmd("mod", _mod == 0 ? "切换到多行模式" : "切换到单行模式", "", null),
                Cmd("search", "全文搜索…", "", () => _fileLines != null),
                Cmd("voice", _autoMod == 2 ? "停止朗读" : "有声阅读", "Alt+V", null),
                Cmd("auto", _autoMod == 1 ? "停止滚动" : "滚动播放", "Alt+Z", null) });
            _inkGroups[2] = ("位置", new[] {
                Cmd("line", "跳转行…", "", () => _fileLines != null),
                Cmd("word", "跳转到关键字…", "", () => _fileLines != null),
                Cmd("chapter", "跳转到章节…", "", () => _chapters.Count > 0),
                Cmd("markadd", "为当前行加书签", "", () => _fileLines != null),
                Cmd("marklist", "书签列表…", "F2", () => _marks.Count > 0) });
            _inkGroups[3] = ("窗口", new[] {
                Cmd("top", Topmost ? "取消窗口置顶" : "窗口置顶", "", null),
                Cmd("boss", "隐藏阅读器", "Alt+S", null),
                Cmd("snap", Int(Get("UI", "EdgeSnap", "1")) != 0 ? "关闭边缘吸附" : "开启边缘吸附", "", null),
                Cmd("focus", _focusEnabled ? "关闭专注模式" : "开启专注模式", "", null) });
            _inkGroups[4] = ("账户", new[] {
                Cmd("member", "会员", "", () => Member != null && Member.Enabled),
                Cmd("help", "快捷键设置", "F1", null),
                Cmd("update", "检查更新", "", null),
                Cmd("about", "关于", "", null),
                Cmd("exit", "退出", "", null) });
        }

        private CommandItem Cmd(string id, string label, string keys, Func<bool> enabled = null)
        {
            // A null predicate means always enabled; otherwise the predicate is evaluated once,
            // here.
            return new CommandItem
            {
                Id = id,
                Label = label,
                Keys = keys,
                Enabled = enabled == null || enabled()
            };
        }

        private void SelectInkGroup(int idx)
        {
            if (_inkRoots == null || idx < 0 || idx >= _inkRoots.Length)
                return;
            // Checking the radio button raises Checked, but not if it was already checked, so the
            // group is rendered explicitly as well.
            _inkRoots[idx].IsChecked = true;
            RenderInkGroup(idx);
        }

        private void ShowInkGroup(int idx)
        {
            if (!_inkGroups.ContainsKey(idx))
                return;
            // Hovering a root selects it and unchecks the others, so the menu follows the pointer
            // without clicks.
            foreach (RadioButton rb in _inkRoots)
                if (rb != null) rb.IsChecked = (Array.IndexOf(_inkRoots, rb) == idx);
            RenderInkGroup(idx);
        }

        private void RenderInkGroup(int idx)
        {
            if (!_inkGroups.ContainsKey(idx))
                return;
            var grp = _inkGroups[idx];
            inkTitle.Text = grp.Title;
            inkItems.Children.Clear();
            foreach (CommandItem c in grp.Items)
            {
                Button b = new Button
                {
                    Content = (c.Keys.Length > 0 ? c.Label + "　" + c.Keys : c.Label),
                    Style = (Style)FindResource("InkMenuCmd"),
                    IsEnabled = c.Enabled,
                    Tag = c
                };
                // The menu closes before the command runs, so dialogs opened by the command appear
                // without the popup above them.
                b.Click += delegate
                {
                    CommandItem item = (CommandItem)b.Tag;
                    CloseInkMenu();
                    RunCommand(item.Id);
                };
                inkItems.Children.Add(b);
            }
        }

        private void CloseInkMenu()
        {
            // Closing when already closed does nothing; otherwise the popup, shield and flag are
            // reset together.
            if (!_inkOpen && !inkMenu.IsOpen)
                return;
            inkMenu.IsOpen = false;
            inkShield.Visibility = System.Windows.Visibility.Collapsed;
            _inkOpen = false;
        }

        private void InkMenu_MouseLeave(object sender, MouseEventArgs e)
        {
            if (!_inkOpen)
                return;
            // After leaving, the menu waits 180 ms and closes only if the pointer has not come
            // back inside it, so small overshoots do not close it.
            DispatcherTimer t = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(180) };
            t.Tick += delegate
            {
                t.Stop();
                if (!_inkOpen)
                    return;
                try
                {
                    Point mouse = Mouse.GetPosition(this);
                    if (InkMenuRect().Contains(mouse))
                        return;
                }
                catch { }
                CloseInkMenu();
            };
            t.Start();
        }

        private Rect InkMenuRect()
        {
            // The menu's area in window coordinates; Rect.Empty before the popup content exists or
            // when translation fails.
            if (inkMenu.Child == null)
                return Rect.Empty;
            try
            {
                return new Rect(
                    inkMenu.Child.TranslatePoint(new Point(0, 0), this),
                    inkMenu.Child.RenderSize);
            }
            catch
            {
                return Rect.Empty;
            }
        }

        private void Window_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            // Any press outside the menu's area closes it; presses inside go on to the buttons.
            if (!_inkOpen)
                return;
            try
            {
                if (InkMenuRect().Contains(e.GetPosition(this)))
                    return;
            }
            catch { }
            CloseInkMenu();
        }

        private void InkMenu_Closed(object sender, EventArgs e)
        {
            // The popup can close on its own, so the shield and flag are reset here too.
            if (inkShield != null)
                inkShield.Visibility = System.Windows.Visibility.Collapsed;
            _inkOpen = false;
        }

        private void BuildCommands()
        {
            // A flat searchable list of commands with group, label, key text and description;
            // labels and enabled states are fixed when it is built, like the ink menu.
            List<CommandItem> items = new List<CommandItem>
            {
                new CommandItem { Id = "open", Group = "阅读", Label = "打开文件…", Keys = "dk wj open", Desc = "选择 txt / epub / mobi" },
                new CommandItem { Id = "recent", Group = "阅读", Label = "最近阅读…", Keys = "zj ls yd", Desc = "回到上次读到的位置", Enabled = _store.GetTxtHistory(1).Count > 0 || true },
                new CommandItem { Id = "mod", Group = "阅读", Label = _mod == 0 ? "切换到多行模式" : "切换到单行模式", Keys = "dh dx", Desc = "单行 / 多行" },
                new CommandItem { Id = "line", Group = "跳转", Label = "跳转行…", Keys = "tz h", Desc = "输入行号跳转", Enabled = _fileLines != null },
                new CommandItem { Id = "word", Group = "跳转", Label = "跳转到关键字…", Keys = "tz gjz", Desc = "从当前行向后查找", Enabled = _fileLines != null },
                new CommandItem { Id = "chapter", Group = "跳转", Label = "跳转到章节…", Keys = "tz zj", Desc = "按识别出的章节跳转", Enabled = _chapters.Count > 0 },
                new CommandItem { Id = "search", Group = "跳转", Label = "全文搜索…", Keys = "qw ss", Desc = "在当前文本里查找并跳转", Enabled = _fileLines != null },
                new CommandItem { Id = "markadd", Group = "书签", Label = "为当前行加书签", Keys = "tj bq", Desc = "记录当前位置", Enabled = _fileLines != null },
                new CommandItem { Id = "marklist", Group = "书签", Label = "书签列表…", Keys = "lb bq", Desc = "跳转到某个书签", Enabled = _marks.Count > 0 },
                new CommandItem { Id = "voice", Group = "播放", Label = _autoMod == 2 ? "停止朗读" : "有声阅读", Keys = "ys yd", Desc = "朗读当前行，逐词高亮" },
                new CommandItem { Id = "auto", Group = "播放", Label = _autoMod == 1 ? "停止滚动" : "滚动播放", Keys = "gd bf", Desc = "无声自动前进" },
                new CommandItem { Id = "stop", Group = "播放", Label = "停止播放 / 朗读", Keys = "tz bf", Desc = "等同 Esc" },
                new CommandItem { Id = "top", Group = "窗口", Label = Topmost ? "取消窗口置顶" : "窗口置顶", Keys = "ck dz", Desc = "始终显示在最前" },
                new CommandItem { Id = "boss", Group = "窗口", Label = "隐藏阅读器（老板键）", Keys = "yb lbj", Desc = "再按热键恢复" },
                new CommandItem { Id = "snap", Group = "窗口", Label = Int(Get("UI", "EdgeSnap", "1")) != 0 ? "关闭边缘吸附" : "开启边缘吸附", Keys = "bj xt", Desc = "拖动贴边自动吸附" },
                new CommandItem { Id = "focus", Group = "窗口", Label = _focusEnabled ? "关闭专注模式" : "开启专注模式", Keys = "zz ms", Desc = "空闲后隐去内容" },
                new CommandItem { Id = "settings", Group = "系统", Label = "设置…", Keys = "sz", Desc = "外观 / 阅读 / 交互 / 隐私 / 窗口" },
                new CommandItem { Id = "help", Group = "系统", Label = "快捷键设置", Keys = "kjj sz", Desc = "按键修改快捷键" },
                new CommandItem { Id = "exit", Group = "系统", Label = "退出", Keys = "tc", Desc = "关闭阅读器" },
            };

            _commandItems.Clear();
            _commandItems.AddRange(items);
        }

        private void RunCommand(string id)
        {
            // Single dispatch point for menu buttons and the double-click hide; ids not listed do
            // nothing.
            switch (id)
            {
                case "open":
                    OpenFileDialogAndLoad();
                    break;
                case "recent":
                    ShowRecent();
                    break;
                case "mod":
                    SwitchMode();
                    break;
                case "line":
                    JumpToLine();
                    break;
                case "word":
                    JumpToWord();
                    break;
                case "chapter":
                    JumpToChapter();
                    break;
                case "search":
                    DoTextSearch();
                    break;
                case "markadd":
                    AddBookmark();
                    break;
                case "marklist":
                    ShowBookmarks();
                    break;
                case "voice":
                    ToggleVoice();
                    break;
                case "auto":
                    ToggleAuto();
                    break;
                case "stop":
                    StopAuto();
                    StopSpeak();
                    break;
                case "top":
                    // Topmost and the other toggles rebuild the menu so its labels show the new
                    // state.
                    Topmost = !Topmost;
                    BuildInkMenu();
                    break;
                case "boss":
                    Hide();
                    break;
                case "snap":
                    // Edge snapping is stored as 0 or 1 and flipped; the default when unset is on.
                    int es = Int(Get("UI", "EdgeSnap", "1"));
                    SaveSettingsInt("UI", "EdgeSnap", es == 0 ? 1 : 0);
                    Util.AddLog("边缘吸附 " + (es != 0 ? "关闭" : "开启"));
                    BuildInkMenu();
                    break;
                case "focus":
                    _focusEnabled = !_focusEnabled;
                    SaveSettingsInt("UI", "FocusMode", _focusEnabled ? 1 : 0);
                    if (!_focusEnabled) ExitFocus();
                    Util.AddLog("专注模式 " + (_focusEnabled ? "开启" : "关闭"));
                    BuildInkMenu();
                    break;
                case "member":
                    OpenMembership();
                    break;
                case "settings":
                    OpenSettings();
                    break;
                case "help":
                    ShowShortcutHelp();
                    break;
                case "update":
                    RalbeTra.Update.UpdateCheck.Manual(this, _store);
                    break;
                case "about":
                    ShowAbout();
                    break;
                case "exit":
                    Close();
                    break;
            }
        }

        private void OpenFileDialogAndLoad()
        {
            FormActive();
            // The filter lists the same extensions that drag-and-drop accepts; OpenText does the
            // loading and the membership check.
            OpenFileDialog dlg = new OpenFileDialog { Filter = "文件|*.txt;*.epub;*.mobi;*.config|所有文件|*.*" };
            if (dlg.ShowDialog() == true)
                OpenText(dlg.FileName, 0);
        }

        private void SwitchMode()
        {
            SetMode(_mod == 0 ? 1 : 0);
        }

        private void SetMode(int target)
        {
            // The order matters: the new mode picks which panel is visible, auto-scroll stops, the
            // height is recalculated, then ReadLine rebuilds the content for the new panel.
            _mod = target;
            ApplyModeLayout();
            StopAuto();
            InitModStyle();
            ApplyChromeMode();
            ReadLine(false);
            BuildInkMenu();
        }

        private void ApplyModeLayout()
        {
            if (_mod == 1)
            {
                spMut.Visibility = System.Windows.Visibility.Visible;
                lblInfo.Visibility = System.Windows.Visibility.Hidden;
                lblFocus.Text = "";
                lblLast.Text = "";
                // Multi-line content scrolls by negative margins, so the grid must clip it.
                gdMain.ClipToBounds = true;
            }
            else
            {
                spMut.Visibility = System.Windows.Visibility.Hidden;
                lblInfo.Visibility = System.Windows.Visibility.Visible;
            }
        }

        private void SwitchToMulti(bool fromUser)
        {
            SetMode(1);
        }

        private void SwitchToSingle()
        {
            SetMode(0);
        }

        private void JumpToLine()
        {
            if (!EnsureReadable()) return;
            FormActive();
            if (_fileLines == null)
                return;
            int tl;
            // The user enters a 1-based line number; values outside 1 to _totalLine, or
            // non-numbers, are ignored.
            string ans = InkDialog.Ask(this, "跳转行", "行号(1-" + _totalLine + ")：", (_currentLine + 1).ToString());
            if (int.TryParse(ans, out tl) && tl >= 1 && tl <= _totalLine)
            {
                _currentLine = tl - 1;
                StopSpeak();
                ReadLine(false);
            }
        }

        private void JumpToWord()
        {
            if (!EnsureReadable()) return;
            FormActive();
            if (_fileLines == null)
                return;

            string wd = InkDialog.Ask(this, "跳转到关键字", "关键字：", "");
            if (string.IsNullOrEmpty(wd))
                return;

            // Searches only after the current line, case-sensitively; after a hit the line is
            // shown as a message, which replaces the text until the next read.
            for (int i = _currentLine + 1; i < _fileLines.Length; i++)
            {
                if (_fileLines[i] != null && _fileLines[i].Contains(wd))
                {
                    _currentLine = i;
                    StopSpeak();
                    ReadLine(false);
                    SetMsg("【找到】" + _fileLines[i].Trim());
                    return;
                }
            }

            InkDialog.Info(this, "跳转到关键字", "未找到关键字：" + wd);
        }

        private void JumpToChapter()
        {
            if (!EnsureReadable()) return;
            FormActive();
            if (_chapters.Count == 0)
                return;

            string[] items = _chapters.Select((c, i) => (i + 1) + ". " + c.Title).ToArray();
            // The pick result is treated as 1-based, with 0 or less meaning cancel.
            int pick = InkDialog.Pick(this, "跳转到章节", "章节列表：", items);
            if (pick <= 0)
                return;

            _currentLine = _chapters[pick - 1].Line;
            StopSpeak();
            ReadLine(false);
        }

        private void ToggleAuto()
        {
            if (!EnsureReadable()) return;
            FormActive();
            // Auto-scroll needs an opened file; otherwise an info box is shown.
            if (_readFlag != 0 || _fileLines == null)
            {
                InkDialog.Info(this, "滚动播放", "请先打开文本。");
                return;
            }

            if (_autoMod == 1)
            {
                _autoMod = 0;
            }
            else
            {
                // Starting auto-scroll stops voice, and the pixel offset starts at 0 so scrolling
                // begins from the top line's start.
                StopSpeak();
                _autoMod = 1;
                _multiAutoPx = 0;
                if (_mod == 1)
                {
                    gdMain.ClipToBounds = true;
                    // Keep current viewport; only extend lookahead lines.
                    ReadLine(false);
                    EnsureMutLookahead();
                }
            }
            BuildInkMenu();
        }

        private bool MutNearEnd()
        {
            if (_fileLines == null || _mutLines.Count == 0)
                return true;
            // Counts as near the end when the last bound line is within 30 lines of the end of the
            // file, or when nothing is bound.
            return _mutLines[_mutLines.Count - 1].LineIndex + 30 >= _fileLines.Length;
        }

        private int MutScrollRoom(int lineH)
        {
            if (lineH < 1) lineH = 25;
            int viewPx = _mutLineCnt > 0 ? _mutLineCnt * lineH : lineH;
            int total = 0;
            int guard = 0;
            if (_mutLines.Count == 0 || _fileLines == null)
                return 0;
            // Estimates the pixel height from the top line to the end of the file. Bound lines use
            // their measured rows; others are estimated as characters divided by width / font
            // size, e.g. 480 px at 16 px gives 30 per row, so 75 characters is 3 rows.
            int idx = _mutLines[0].LineIndex;
            while (guard++ < 20000)
            {
                LineInfo li = new LineInfo(GetLineData(idx), idx);
                if (li.Type == LineType.Empty)
                    break;
                int t = 1;
                LineInfo cached = _mutLines.Find(x => x.LineIndex == idx);
                if (cached != null && cached.TextLine > 0)
                    t = cached.TextLine;
                else
                {
                    // Estimate wrap count from actual text width
                    string s = li.Txt ?? "";
                    int charsPerLine = 40;
                    if (spMut != null && spMut.ActualWidth > 20 && CfgFontSize > 0)
                        charsPerLine = Math.Max(8, (int)(spMut.ActualWidth / CfgFontSize));
                    t = Math.Max(1, (s.Length + charsPerLine - 1) / charsPerLine);
                }
                total += t * lineH;
                LineInfo next = GetNextLine(idx);
                if (next.Type == LineType.Empty || next.LineIndex <= idx)
                    break;
                idx = next.LineIndex;
            }
            // Room is that total less the view and the current offset; 0 means the end of the text
            // is already in view.
            int room = total - viewPx - _multiAutoPx;
            if (room <= 0)
                return 0;
            return room;
        }

        private int MutPagePixels()
        {
            int line = _mutHeight > 0 ? _mutHeight : 25;
            int show = _mutLineCnt > 0 ? _mutLineCnt : 5;
            // One page is the visible rows times the row height, e.g. 11 x 24 = 264 px, and never
            // less than one row.
            return Math.Max(line, show * line);
        }

        private void BeginMutSmooth()
        {
            if (_mod != 1 || spMut == null)
                return;
            // Smooth scrolling counts only in pixels, so the row-based offset is dropped and more
            // lines are bound ahead.
            _spMutPy = 0;
            gdMain.ClipToBounds = true;
            EnsureMutLookahead();
            ApplyMutClip();
        }

        private void NudgeMutSmooth(int pixels)
        {
            if (_mod != 1 || pixels == 0 || spMut == null)
                return;
            BeginMutSmooth();
            // The whole distance is applied at once rather than spread over ticks.
            _mutNudgeLeft = 0;
            if (pixels > 0)
                AdvanceMultiBy(pixels);
            else
                RetreatMultiBy(-pixels);
        }

        private void BeginVoiceLineScroll()
        {
            if (_mod != 1 || _autoMod != 2)
                return;
            BeginMutSmooth();
            _mutNudgeLeft = 0;
            int line = _mutHeight > 0 ? _mutHeight : 25;
            // The distance that brings the next line to the top: the top block's height less what
            // is already scrolled, or a whole block when nothing remains.
            int block = line;
            if (_mutLines.Count > 0)
                block = Math.Max(1, _mutLines[0].TextLine) * line;
            int remain = block - _multiAutoPx;
            if (remain < 1)
                remain = block;
            _voiceScrollPx = remain;
        }

        private void TickMutSmooth()
        {
            if (_mod != 1 || spMut == null)
                return;
            int st = ManualScrollStep();

            if (_voiceScrollPx > 0)
            {
                // Moves at most one manual step per tick, e.g. 48 px at 12 px per step takes 4
                // ticks. When the scroll is done, the new top line is highlighted and spoken.
                int d = Math.Min(st, _voiceScrollPx);
                _voiceScrollPx -= d;
                // If the panel cannot scroll further, voice reading ends, because there is no next
                // line to bring up.
                if (!AdvanceMultiBy(d))
                {
                    _voiceScrollPx = 0;
                    _autoMod = 0;
                    StopSpeak();
                    BuildInkMenu();
                    return;
                }
                if (_voiceScrollPx <= 0 && _autoMod == 2)
                {
                    HighlightMutSpeakingLine();
                    SpeakCurrent();
                }
            }
        }

        private bool AdvanceMultiBy(int px)
        {
            if (_mod != 1 || _fileLines == null || spMut == null || px <= 0)
                return false;
            int line = _mutHeight > 0 ? _mutHeight : 25;

            // Near the end of the file the step is clamped to the measured room, and auto-scroll
            // stops once there is none.
            if (MutNearEnd())
            {
                int room = MutScrollRoom(line);
                if (room <= 0)
                {
                    if (_autoMod == 1)
                    {
                        _autoMod = 0;
                        BuildInkMenu();
                    }
                    return false;
                }
                if (px > room)
                    px = room;
            }

            _multiAutoPx += px;

            // Keeps the offset below the top block's height: each full block scrolled past is
            // removed by shifting the slots up. Example: block 48, offset 40 + 12 = 52, shift
            // once, offset 4.
            int guard = 0;
            while (_mutLines.Count > 0 && guard++ < 80)
            {
                int block = Math.Max(1, _mutLines[0].TextLine) * line;
                if (_multiAutoPx < block)
                    break;
                if (!ShiftMutOneBlock())
                {
                    // When no shift is possible, the offset is clamped so the last bound text
                    // stays at the bottom, and auto-scroll stops.
                    int total = 0;
                    foreach (LineInfo x in _mutLines)
                        total += Math.Max(1, x.TextLine) * line;
                    int viewPx = _mutLineCnt > 0 ? _mutLineCnt * line : line;
                    int maxScroll = Math.Max(0, total - viewPx);
                    _multiAutoPx = Math.Min(_multiAutoPx, maxScroll);
                    spMut.Margin = new Thickness(5, 5 - _multiAutoPx, 5, 5);
                    ApplyMutClip();
                    if (_autoMod == 1)
                    {
                        _autoMod = 0;
                        BuildInkMenu();
                    }
                    return false;
                }
                _multiAutoPx -= block;
            }

            // More lines are bound below before the new margin is applied, so the gap left by
            // shifts is filled first.
            EnsureMutLookahead();
            spMut.Margin = new Thickness(5, 5 - _multiAutoPx, 5, 5);
            ApplyMutClip();
            return true;
        }

        private bool RetreatMultiBy(int px)
        {
            if (_mod != 1 || spMut == null || px <= 0)
                return false;
            int line = _mutHeight > 0 ? _mutHeight : 25;
            int guard = 0;
            while (px > 0 && guard++ < 80)
            {
                // Retreating first uses up the current offset, then prepends earlier lines.
                // Example: offset 10 and 30 px back: 10 is used, the previous 48 px block is bound
                // and the offset becomes 48 - 20 = 28.
                int use = Math.Min(px, _multiAutoPx);
                _multiAutoPx -= use;
                px -= use;
                if (px <= 0)
                    break;
                // At the start of the file retreating stops and reports false; the margin is not
                // changed.
                if (!UnshiftMutOneBlock())
                    return false;
                int block = _mutLines.Count > 0 ? Math.Max(1, _mutLines[0].TextLine) * line : line;
                int use2 = Math.Min(px, block);
                _multiAutoPx = block - use2;
                px -= use2;
            }
            spMut.Margin = new Thickness(5, 5 - _multiAutoPx, 5, 5);
            ApplyMutClip();
            return true;
        }

        private bool UnshiftMutOneBlock()
        {
            if (_mutLines.Count == 0 || _fileLines == null)
                return false;
            // Rebinds every slot from the previous non-blank line, which becomes the cursor, and
            // starts scrolled to the block's last pixel so the view does not jump.
            LineInfo prev = GetLastLine(_mutLines[0].LineIndex);
            if (prev.Type == LineType.Empty)
                return false;
            int line = _mutHeight > 0 ? _mutHeight : 25;
            int t;
            MeasureDisplay(prev, out t);
            int block = Math.Max(1, t) * line;
            _currentLine = prev.LineIndex;
            _multiAutoPx = Math.Max(0, block - 1);
            _spMutPy = 0;
            if (spMut != null)
                spMut.Margin = new Thickness(5, 5, 5, 5);
            BindMutLineData();
            return true;
        }


        private void AdvanceMultiAuto()
        {
            if (_mod != 1 || _fileLines == null || spMut == null)
                return;
            int line = _mutHeight > 0 ? _mutHeight : 25;
            int step = AutoScrollStep();
            // The auto-scroll step is kept between 1 px and one row, so a single tick never passes
            // more than one row.
            if (step < 1) step = 1;
            if (step > line) step = line;

            if (!AdvanceMultiBy(step))
            {
                _autoMod = 0;
                BuildInkMenu();
            }
        }

        private void ApplyMutClip()
        {
            if (gdMain == null)
                return;
            gdMain.ClipToBounds = true;
            // Clips to the grid's size, using the window size before layout; with no size yet,
            // nothing is clipped.
            double h = gdMain.ActualHeight > 1 ? gdMain.ActualHeight : Height;
            double w = gdMain.ActualWidth > 1 ? gdMain.ActualWidth : Width;
            if (h < 1 || w < 1)
                return;
            gdMain.Clip = new RectangleGeometry(new Rect(0, 0, w, h));
        }

        private void EnsureMutLookahead()
        {
            if (_mutLines.Count == 0)
                return;
            int line = _mutHeight > 0 ? _mutHeight : 25;
            int have = 0;
            foreach (LineInfo li in _mutLines)
                have += Math.Max(1, li.TextLine) * line;

            // Binds lines until the bound height covers the current offset plus the view plus 4
            // spare rows, adding at most 6 lines per call into the first empty slots.
            int need = _multiAutoPx + (_mutLineCnt + 4) * line;
            int guard = 0;
            while (have < need && guard++ < 6)
            {
                int slot = -1;
                for (int i = 0; i < 50; i++)
                {
                    TextBlock tbp = FindName("tbMut" + i) as TextBlock;
                    if (tbp != null && string.IsNullOrEmpty(tbp.Text))
                    {
                        slot = i;
                        break;
                    }
                }
                // With no free slot or no more text, the lookahead stays short.
                if (slot < 0)
                    break;
                LineInfo next = GetNextLine(_mutLines[_mutLines.Count - 1].LineIndex);
                if (next.Type == LineType.Empty)
                    break;
                TextBlock tb = FindName("tbMut" + slot) as TextBlock;
                if (tb == null)
                    return;
                BindTbMut(tb, next);
                have += Math.Max(1, next.TextLine) * line;
            }
        }

        private bool ShiftMutOneBlock()
        {
            if (_mutLines.Count == 0)
                return false;

            // Finds the last slot in use, then copies each slot's content one slot up, so the top
            // line drops out while the TextBlocks stay in place.
            int lastOccupied = -1;
            for (int i = 0; i < 50; i++)
            {
                TextBlock tb = FindName("tbMut" + i) as TextBlock;
                if (tb != null && !string.IsNullOrEmpty(tb.Text))
                    lastOccupied = i;
            }
            if (lastOccupied < 0)
                return false;

            LineInfo next = GetNextLine(_mutLines[_mutLines.Count - 1].LineIndex);
            bool refill = next.Type != LineType.Empty;

            for (int i = 0; i < lastOccupied; i++)
            {
                TextBlock cur = FindName("tbMut" + i) as TextBlock;
                TextBlock nxt = FindName("tbMut" + (i + 1)) as TextBlock;
                if (cur == null || nxt == null)
                    return false;
                cur.Text = nxt.Text;
                cur.DataContext = nxt.DataContext;
                cur.ToolTip = nxt.ToolTip;
                cur.TextDecorations = nxt.TextDecorations;
                cur.Margin = nxt.Margin;
                cur.Foreground = nxt.Foreground;
            }

            TextBlock last = FindName("tbMut" + lastOccupied) as TextBlock;
            if (last != null)
            {
                last.Text = "";
                last.DataContext = null;
                last.ToolTip = null;
                last.TextDecorations = null;
                last.Margin = new Thickness(0);
            }

            // The removed line's entry goes too, and the new top line becomes the reading cursor.
            if (_mutLines.Count > 0)
                _mutLines.RemoveAt(0);
            if (_mutLines.Count > 0)
            {
                _currentLine = _mutLines[0].LineIndex;
                _currentLineInfo = _mutLines[0];
            }

            // At the end of the file there is nothing to refill; the shift still counts as done
            // while lines remain.
            if (!refill)
                return _mutLines.Count > 0;

            if (last != null)
                BindTbMut(last, next);
            return true;
        }

        private void StopAuto()
        {
            // Only auto-scroll state is reset here; voice mode (2) is left to StopSpeak.
            if (_autoMod == 1)
            {
                _autoMod = 0;
                _appendCount = 0;
                _lastWidth = 0;
                _multiAutoPx = 0;
                _mutNudgeLeft = 0;
                if (_mod == 1 && spMut != null)
                    spMut.Margin = new Thickness(5, 5, 5, 5);
            }
        }

        /// <summary>Move reading cursor to the line that matches the top of the viewport.</summary>
        private void SyncCursorToViewport()
        {
            // Only the row-based offset matters here; it picks the first bound line whose rows
            // reach past the hidden rows, e.g. rows 2 and 3 with 3 hidden pick the second line.
            if (_mod == 0 || _spMutPy <= 0 || _mutLines.Count == 0)
                return;
            try
            {
                int h = 0;
                for (int i = 0; i < _mutLines.Count; i++)
                {
                    LineInfo li = _mutLines[i];
                    if (h + li.TextLine > _spMutPy)
                    {
                        _currentLine = li.LineIndex;
                        _currentLineInfo = li;
                        return;
                    }
                    h += li.TextLine;
                }
            }
            catch (Exception ex)
            {
                Util.AddLog("SyncCursorToViewport: " + ex.Message);
            }
        }

        private void ToggleVoice()
        {
            if (!EnsureReadable()) return;
            FormActive();
            // Voice needs an opened file; with the setting off, it explains why and returns.
            if (_readFlag != 0)
                return;

            if (AppReadMod() != 1)
            {
                InkDialog.Info(this, "有声阅读", "您的系统不支持有声阅读（appSettings.ReadMod 需为 1）。");
                return;
            }

            // If a read-aloud job is active, "Alt+V" is how we stop it.
            if (_autoMod == 2)
            {
                StopSpeak();
                BuildInkMenu();
                return;
            }

            StopAuto();
            StopSpeak();

            // For single-line stream mode:
            // When reading aloud, we need to rebuild _streamText based on the CURRENT position and speak from where the eye is.
            if (_mod == 0)
            {
                // Before speaking, the cursor moves to the text that is on screen, so reading
                // starts where the eye is.
                SyncCursorToStream();
            }
            else
            {
                // Multi-line: derive the reading line from the scrolled viewport.
                SyncCursorToViewport();
            }

            // All scroll offsets are reset because ReadLine rebinds from the chosen line and voice
            // scrolls per line from the top.
            _spMutPy = 0;
            _multiAutoPx = 0;
            _mutNudgeLeft = 0;
            _voiceScrollPx = 0;
            // StartSpeak sets voice mode first, so the ReadLine below takes the voice branch and
            // speaks the line.
            StartSpeak();
            ReadLine(false);
            if (_mod == 1)
            {
                gdMain.ClipToBounds = true;
                EnsureMutLookahead();
                ApplyMutClip();
            }
            BuildInkMenu();
        }

        private static int AppReadMod()
        {
            try
            {
                int v;
                string raw = System.Configuration.ConfigurationManager.AppSettings["ReadMod"];
                // A missing or non-numeric ReadMod setting, or an error reading configuration,
                // counts as 1, which allows voice.
                return int.TryParse(raw, out v) ? v : 1;
            }
            catch
            {
                return 1;
            }
        }

        private void PersistWindowSize()
        {
            // Stored before the settings dialog opens, so it shows and edits the current size.
            _store.SetKey("Ixtara.Style", "Width", ((int)Width).ToString());
            if (_mod == 1 || _thisHeight > 0)
                _store.SetKey("Ixtara.Style", "Height", (_thisHeight > 0 ? _thisHeight : (int)Height).ToString());
        }

        public void OpenSettings()
        {
            FormActive();
            PersistWindowSize();
            SettingsWindow frm = new SettingsWindow(_store) { Owner = this };
            // Settings are reloaded and applied only when the dialog returns true.
            if (frm.ShowDialog() == true)
                ReloadAndApplySettings();
        }


        private MembershipClient Member
        {
            get
            {
                // Created on first use and kept, so every membership check shares one client and
                // its cached state.
                if (_member == null)
                    _member = new MembershipClient(_store);
                return _member;
            }
        }
        private bool MembershipEnabled
        {
            get { return Member != null && Member.Enabled; }
        }

        public void OpenMembership(string notice = "")
        {
            try
            {
                MembershipWindow w = new MembershipWindow(_store, notice);
                w.Owner = this;
                w.ShowDialog();
                BuildInkMenu();
            }
            catch (Exception ex)
            {
                Util.AddLog("OpenMembership: " + ex.Message);
            }
        }

        private bool EnsureReadable()
        {
            // With membership disabled, reading is never blocked; otherwise cached state decides,
            // refreshed once from the server before blocking.
            if (!MembershipEnabled)
                return true;

            string reason;
            if (Member.CanReadCached(out reason))
                return true;

            // Cached state is stale — account may have just been upgraded.
            // Refresh the account state inline before blocking reading.
            TryRefreshMeQuiet();
            if (Member.CanReadCached(out reason))
                return true;

            DateTime now = DateTime.Now;
            // A dialog already open, or a prompt less than 3 seconds ago, blocks the action
            // without opening another dialog.
            if (_openingMembership)
                return false;
            if ((now - _lastMemberPrompt).TotalSeconds < 3)
                return false;

            try
            {
                _openingMembership = true;
                _lastMemberPrompt = now;
                OpenMembership(reason);
            }
            finally
            {
                _openingMembership = false;
            }

            // The answer after the dialog decides, so logging in or upgrading there lets the
            // action go ahead.
            return Member.CanReadCached(out reason);
        }

        private void TryRefreshMeQuiet()
        {
            try
            {
                // Only a logged-in client is refreshed; any failure leaves the cached state in
                // place.
                if (!Member.LoggedIn)
                    return;
                AccountState me = Member.Me();
                Member.Save(me);
            }
            catch { }
        }

        private void RefreshMembershipOnStartup()
        {
            if (!MembershipEnabled)
                return;

            if (!Member.LoggedIn)
                return;

            // An API error keeps the cached token and state; other errors are logged.
            try
            {
                AccountState me = Member.Me();
                Member.Save(me);
            }
            catch (ApiException)
            {
                // Expired / revoked — keep cached token; do NOT call Session().
            }
            catch (Exception ex)
            {
                Util.AddLog("RefreshMembership: " + ex.Message);
            }
        }

        public void OpenVoice()
        {
            // Starts voice only when it is off, unlike ToggleVoice, which would stop it.
            if (_autoMod != 2)
                ToggleVoice();
        }

        public void OpenInkMenuPublic()
        {
            // The menu opens at the pointer relative to the window, with the shield shown behind
            // it and the first group selected.
            Point p = Mouse.GetPosition(this);
            inkMenu.PlacementTarget = this;
            inkMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Relative;
            inkMenu.HorizontalOffset = p.X;
            inkMenu.VerticalOffset = p.Y;
            inkMenu.IsOpen = true;
            _inkOpen = true;
            if (inkShield != null)
                inkShield.Visibility = System.Windows.Visibility.Visible;
            SelectInkGroup(0);
        }

        private void ShowAbout()
        {
            InkDialog.Info(this, "关于透明阅读",
                "透明阅读  " + AppVersion.Current + "\n\n" +
                "本地阅读：txt / epub / mobi\n" +
                "单行与多行双模式 · 有声阅读 · 书签 · 全文搜索 · 专注模式\n" +
                "阅读记录保存在本机。\n\n" +
                "有新版本时，启动后会提示。也可以随时点「检查更新」。");
        }

        private static string CanonicalPath(string path)
        {
            // Full path without trailing separators, in lower case, e.g. a path ending in
            // "\A.TXT\" ends in "\a.txt", so the same file keys the same bookmarks however its
            // path was written.
            if (string.IsNullOrEmpty(path))
                return path;
            try
            {
                return Path.GetFullPath(path).TrimEnd('\\', '/').ToLowerInvariant();
            }
            catch
            {
                return path;
            }
        }

        private string BookmarkKey()
        {
            if (string.IsNullOrEmpty(_currentFile))
                return null;
            // The key is "b" plus a 16-character MD5 of the canonical path; LegacyBookmarkKey
            // hashes the path as stored.
            return "b" + Util.GetMD5_16(CanonicalPath(_currentFile));
        }

        private string LegacyBookmarkKey()
        {
            if (string.IsNullOrEmpty(_currentFile))
                return null;
            return "b" + Util.GetMD5_16(_currentFile);
        }

        private void LoadBookmarks()
        {
            _marks = new List<BookMark>();
            string key = BookmarkKey();
            if (key == null)
                return;

            string raw = _store.GetKey("Ixtara.Bookmark", key, "");
            string legacy = LegacyBookmarkKey();
            // If nothing is stored under the canonical key but the legacy key has data, it is used
            // and copied to the new key.
            if (string.IsNullOrWhiteSpace(raw) && legacy != null && legacy != key)
            {
                string legacyRaw = _store.GetKey("Ixtara.Bookmark", legacy, "");
                if (!string.IsNullOrWhiteSpace(legacyRaw))
                {
                    raw = legacyRaw;
                    try { EngineServices.Current.Log.Log("[bkm] 命中旧键 " + legacy + "，迁移到 " + key); } catch { }
                    try { _store.SetKey("Ixtara.Bookmark", key, legacyRaw); } catch { }
                }
            }

            if (string.IsNullOrWhiteSpace(raw))
                return;
            try
            {
                // A null result from the JSON becomes an empty list; bad JSON is logged and leaves
                // an empty list.
                _marks = JsonConvert.DeserializeObject<List<BookMark>>(raw) ?? new List<BookMark>();
            }
            catch (Exception ex)
            {
                Util.AddLog("LoadBookmarks: " + ex.Message);
            }
        }

        private void SaveBookmarks()
        {
            string key = BookmarkKey();
            if (key == null)
                return;
            // An empty list does not overwrite stored bookmarks unless a deliberate delete or
            // clear set _allowEmptyBookmarkWrite, so a failed load cannot wipe them.
            if (_marks.Count == 0 && !_allowEmptyBookmarkWrite &&
                !string.IsNullOrWhiteSpace(_store.GetKey("Ixtara.Bookmark", key, "")))
            {
                try { EngineServices.Current.Log.Log("[bkm] 阻止用空列表覆盖已有书签 key=" + key); } catch { }
                return;
            }
            try
            {
                _store.SetKey("Ixtara.Bookmark", key, JsonConvert.SerializeObject(_marks));
            }
            catch (Exception ex)
            {
                Util.AddLog("SaveBookmarks: " + ex.Message);
            }
        }

        private void AddBookmark()
        {
            if (_fileLines == null)
            {
                InkDialog.Info(this, "书签", "请先打开一个文本。");
                return;
            }

            // Reloaded first so the duplicate check and the save work on what is stored.
            LoadBookmarks();
            if (_marks.Any(m => m.Line == _currentLine))
            {
                Util.AddLog("书签：这一行已在书签里");
                BuildInkMenu();
                return;
            }

            if (_currentLine < 0) _currentLine = 0;
            if (_currentLine >= _fileLines.Length) _currentLine = _fileLines.Length - 1;

            // The preview is the line's trimmed text. For a blank line it is the next text within
            // 30 lines, then the previous one with a prefix, and it is cut to 32 characters plus
            // an ellipsis.
            string prev = (_fileLines[_currentLine] ?? "").Trim();
            if (prev.Length == 0)
            {
                for (int i = _currentLine + 1; i < _fileLines.Length && i <= _currentLine + 30; i++)
                {
                    string t = (_fileLines[i] ?? "").Trim();
                    if (t.Length > 0)
                    {
                        prev = t;
                        break;
                    }
                }
            }
            if (prev.Length == 0)
            {
                for (int i = _currentLine - 1; i >= 0 && i >= _currentLine - 30; i--)
                {
                    string t = (_fileLines[i] ?? "").Trim();
                    if (t.Length > 0)
                    {
                        prev = "（空行，后接）" + t;
                        break;
                    }
                }
            }
            if (prev.Length > 32)
                prev = prev.Substring(0, 32) + "…";

            _marks.Add(new BookMark
            {
                FilePath = _currentFile,
                Line = _currentLine,
                Preview = prev,
                Time = DateTime.Now.ToString("yyyy-MM-dd HH:mm")
            });
            // Kept sorted by line so the list dialog shows them in reading order.
            _marks = _marks.OrderBy(m => m.Line).ToList();
            SaveBookmarks();
            BuildInkMenu();
            Util.AddLog("书签：已添加第 " + (_currentLine + 1) + " 行");
        }

        private void RepairEmptyPreviews()
        {
            try
            {
                if (_fileLines == null || _marks == null || _marks.Count == 0)
                    return;
                bool changed = false;
                foreach (BookMark bm in _marks)
                {
                    // Only bookmarks with blank previews and valid lines are filled, using the
                    // same forward-then-backward search as AddBookmark but cut at 100 characters;
                    // it saves only if something changed.
                    if (!string.IsNullOrWhiteSpace(bm.Preview))
                        continue;
                    if (bm.Line < 0 || bm.Line >= _fileLines.Length)
                        continue;
                    string txt = (_fileLines[bm.Line] ?? "").Trim();
                    if (txt.Length == 0)
                    {
                        for (int i = bm.Line + 1; i < _fileLines.Length && i <= bm.Line + 30; i++)
                        {
                            string t = (_fileLines[i] ?? "").Trim();
                            if (t.Length > 0)
                            {
                                txt = t;
                                break;
                            }
                        }
                    }
                    if (txt.Length == 0)
                    {
                        for (int i = bm.Line - 1; i >= 0 && i >= bm.Line - 30; i--)
                        {
                            string t = (_fileLines[i] ?? "").Trim();
                            if (t.Length > 0)
                            {
                                txt = "（空行，前接）" + t;
                                break;
                            }
                        }
                    }
                    if (txt.Length > 100)
                        txt = txt.Substring(0, 100) + "…";
                    if (txt.Length > 0)
                    {
                        bm.Preview = txt;
                        changed = true;
                    }
                }
                if (changed)
                    SaveBookmarks();
            }
            catch { }
        }

        private void ShowBookmarks()
        {
            LoadBookmarks();
            if (_marks.Count == 0)
            {
                InkDialog.Info(this, "书签", "这本书还没有书签。");
                return;
            }
            RepairEmptyPreviews();
            var rows = _marks.Select(m =>
            {
                string p = (m.Preview ?? "").Trim();
                if (p.Length == 0) p = "（此处为空白）";
                // Rows show at most 27 characters plus an ellipsis.
                if (p.Length > 28) p = p.Substring(0, 27) + "…";
                return new InkDialog.BookRow
                {
                    Line = m.Line,
                    Preview = p,
                    Time = m.Time ?? ""
                };
            }).ToList();
            // The result is 0 for cancel, -(index + 1) to delete and a 1-based index to jump, e.g.
            // -3 deletes the third bookmark (index 2).
            int r = InkDialog.ListTwoColumn(this, "书签", "双击跳转，或选中后删除。", rows, 380, 130);
            if (r == 0)
                return;
            if (r < 0)
            {
                int delIndex = -r - 1;
                if (delIndex < 0 || delIndex >= _marks.Count)
                    return;
                BookMark del = _marks[delIndex];
                _marks.RemoveAt(delIndex);
                // Deleting the last bookmark has to write an empty list, so the guard is lifted
                // for this one save.
                if (_marks.Count == 0)
                    _allowEmptyBookmarkWrite = true;
                try
                {
                    SaveBookmarks();
                }
                finally
                {
                    _allowEmptyBookmarkWrite = false;
                }

                BuildInkMenu();
                Util.AddLog("书签：已删除第 " + (del.Line + 1) + " 行");
                // The list reopens after a delete while bookmarks remain.
                if (_marks.Count > 0)
                    ShowBookmarks();
                return;
            }

            _currentLine = _marks[r - 1].Line;
            StopSpeak();
            ReadLine(false);
        }

        private void ClearBookmarks()
        {
            LoadBookmarks();
            if (_marks.Count == 0)
            {
                InkDialog.Info(this, "书签", "这本书还没有书签。");
                return;
            }

            if (!InkDialog.Confirm(this, "书签", "确定要清空当前文件的 " + _marks.Count + " 个书签吗？", "清空"))
                return;

            // Clearing is confirmed first, then writes the empty list with the guard lifted for
            // this one save.
            _marks.Clear();
            _allowEmptyBookmarkWrite = true;
            try
            {
                SaveBookmarks();
            }
            finally
            {
                _allowEmptyBookmarkWrite = false;
            }
            Util.AddLog("书签：已清空");
        }

        private void ShowRecent()
        {
            // Up to five history entries whose files still exist; the choice reopens at the stored
            // line.
            var hist = _store.GetTxtHistory(5).Where(t => File.Exists(t.FilePath)).ToList();
            if (hist.Count == 0)
            {
                InkDialog.Info(this, "最近阅读", "还没有阅读记录，先打开一个 txt / epub / mobi 文件。");
                return;
            }

            string[] items = hist.Select(t => Path.GetFileNameWithoutExtension(t.FilePath) + "　（第 " + (t.Line + 1) + " 行）").ToArray();
            int pick = InkDialog.Pick(this, "最近阅读", "选择要续读的文件：", items);
            if (pick <= 0)
                return;

            TxtInfo target = hist[pick - 1];
            OpenText(target.FilePath, target.Line);
        }

        private void DoTextSearch()
        {
            if (!EnsureReadable()) return;
            if (_fileLines == null)
            {
                InkDialog.Info(this, "全文搜索", "请先打开一个文本。");
                return;
            }

            string word = InkDialog.Ask(this, "全文搜索", "查找内容：", "");
            if (string.IsNullOrEmpty(word))
                return;

            int hit = -1;
            // Searches from the top of the file and takes the first line containing the text,
            // case-sensitively.
            for (int i = 0; i < _fileLines.Length; i++)
            {
                if (_fileLines[i] != null && _fileLines[i].Contains(word))
                {
                    hit = i;
                    break;
                }
            }

            if (hit < 0)
            {
                InkDialog.Info(this, "全文搜索", "未找到：" + word);
                return;
            }

            _currentLine = hit;
            StopSpeak();
            ReadLine(false);
            // The hit is shown as a message, so the text replaces the normal display until the
            // next read.
            SetMsg("【搜索命中】" + _fileLines[hit].Trim());
        }

        private void ShowShortcutHelp()
        {
            if (_hwnd != IntPtr.Zero)
            {
                // The global hotkeys are released so the key dialog can capture those
                // combinations; afterwards settings are reloaded and the keys registered again.
                for (int i = 100; i <= 102; i++)
                    UnregisterHotKey(_hwnd, i);
            }
            InkKeysWindow kw = new InkKeysWindow(_store) { Owner = this };
            kw.ShowDialog();
            LoadSettings();
            RegisterHotKeys();
        }

        private void BindChapter()
        {
            _chapters.Clear();
            if (_fileLines != null && _readFlag == 0)
            {
                for (int i = 0; i < _fileLines.Length; i++)
                {
                    // Punctuation listed here is trimmed from both ends of the line before the
                    // title check.
                    string title = (_fileLines[i] ?? "").Trim().Trim("#><.'\":;{[]}()-_+=".ToCharArray());
                    if (Util.CheckIsChapterTitle(title, true))
                        _chapters.Add(new ChapterInfo(i, title));
                }
            }
        }

        private void StartActiveCheck()
        {
            // Background thread that checks every five seconds and runs the idle test on the UI
            // thread through Dispatcher.Invoke.
            Thread worker = new Thread(delegate ()
            {
                while (true)
                {
                    try
                    {
                        if (_cfg != null && _cfg.AutoHideFlag > 0 && _readFlag != -1)
                        {
                            Dispatcher.Invoke(new Action(delegate
                            {
                                if (OwnedWindows.Count == 0 && Visibility == System.Windows.Visibility.Visible && _goFlag)
                                {
                                    // After AutoHideMin minutes without input, the text is
                                    // replaced by a timeout message. _goFlag is set again after
                                    // SetMsg cleared it, so the check repeats each cycle while
                                    // idle.
                                    if ((DateTime.Now - _lastActive).TotalMinutes >= _cfg.AutoHideMin)
                                    {
                                        SetMsg("[ 超 时 ]");
                                        _goFlag = true;
                                    }
                                }
                            }));
                        }
                    }
                    catch
                    {
                    }

                    Thread.Sleep(5000);
                }
            })
            { IsBackground = true };
            worker.Start();
        }

        [DllImport("user32.dll")]
        private static extern uint SetWindowDisplayAffinity(IntPtr hwnd, uint dwAffinity);

        private const uint WDA_MONITOR = 0x00000001;

        [DllImport("dwmapi.dll")]
        private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int value, int size);

        private void ApplyWindowChrome()
        {
            try
            {
                if (_hwnd == IntPtr.Zero)
                    return;
                // Sets two DWM window attributes with 4-byte integer values; failures are logged
                // and do not stop loading.
                int corner = 1;
                DwmSetWindowAttribute(_hwnd, 33, ref corner, 4);
                int border = -2;
                DwmSetWindowAttribute(_hwnd, 34, ref border, 4);
            }
            catch (Exception ex)
            {
                Util.AddLog("ApplyWindowChrome: " + ex.Message);
            }
        }

        private void TrySnapToEdge()
        {
            if (Int(Get("UI", "EdgeSnap", "1")) == 0)
                return;
            try
            {
                // The primary work area is read in pixels and divided by the DPI scale to match
                // WPF's Left and Top units.
                Win32.RECT work = default(Win32.RECT);
                if (!Win32.SystemParametersInfo(Win32.SPI_GETWORKAREA, 0, ref work, 0))
                    return;

                DpiScale dpi = VisualTreeHelper.GetDpi(this);
                double ds = dpi.DpiScaleX <= 0 ? 1 : dpi.DpiScaleX;
                double dt = dpi.DpiScaleY <= 0 ? 1 : dpi.DpiScaleY;

                double left = work.Left / ds;
                double top = work.Top / dt;
                double right = work.Right / ds;
                double bottom = work.Bottom / dt;
                // An edge within 24 units snaps, e.g. Left at 15 moves to 0. Horizontal and
                // vertical snaps are checked on their own, so corners snap both ways.
                const double snap = 24;

                bool snappedH = false;
                if (Math.Abs(Left - left) <= snap)
                {
                    Left = left;
                    snappedH = true;
                }
                else if (Math.Abs(Left + Width - right) <= snap)
                {
                    Left = right - Width;
                    snappedH = true;
                }

                bool snappedV = false;
                if (Math.Abs(Top - top) <= snap)
                {
                    Top = top;
                    snappedV = true;
                }
                else if (Math.Abs(Top + Height - bottom) <= snap)
                {
                    Top = bottom - Height;
                    snappedV = true;
                }

                if (snappedH || snappedV)
                    FormActive();
            }
            catch (Exception ex)
            {
                Util.AddLog("TrySnapToEdge: " + ex.Message);
            }
        }

        private void ReloadAndApplySettings()
        {
            LoadSettings();
            // The height comes from the settings again, so a size changed in the dialog replaces
            // the current height.
            _thisHeight = _cfg.Height;
            InitStyle();
            ApplyWindowChrome();
            Title = DisplayTitle(_cfg.WindowTitle);
            if (_nIcon != null)
                _nIcon.Visible = _cfg.ShowIcon > 0;
            ShowInTaskbar = _cfg.ShowIcon == 0 || _cfg.HideTaskbar == 0;

            // Hotkeys are registered again because the dialog may have changed them;
            // RegisterHotKeys unregisters the old ones first.
            RegisterHotKeys();
            ApplyChromeMode();
            ApplyResizeGrip();
            BuildInkMenu();
            UpdateProgress();
        }

        private void ApplyResizeGrip()
        {
            if (resizeGrip == null)
                return;
            // The grip is shown only when resizing is on and screen-protect is off, the same rule
            // the constructor uses.
            resizeGrip.Visibility = (_cfg != null && _cfg.SizeFlag == 1 && _cfg.ScreenProtect != 1)
                ? System.Windows.Visibility.Visible
                : System.Windows.Visibility.Collapsed;
        }

        /// <summary>
        /// Compares by key value; a stored digit matches both the main-row and the keypad key.
        /// </summary>
        private static bool IsCfgKey(Key key, string cfgLetter)
        {
            Key k = KeyOf(cfgLetter);
            // A stored digit matches the main-row key and the keypad key, e.g. "5" matches D5 and
            // NumPad5.
            if (k >= Key.D0 && k <= Key.D9 && key == Key.NumPad0 + (k - Key.D0))
                return true;
            return k != Key.None && key == k;
        }

        /// <summary>
        /// Parses a stored key name: "0"-"9" are the main-row digits, PgUp and PgDn are PageUp and
        /// PageDown, and other names (Enter, Space, F5...) parse as the Key name, ignoring case.
        /// </summary>
        private static Key KeyOf(string name)
        {
            if (string.IsNullOrEmpty(name))
                return Key.None;
            string raw = name.Trim();
            if (raw.Length == 1 && raw[0] >= '0' && raw[0] <= '9')
                return Key.D0 + (raw[0] - '0');
            if (raw.Equals("PgUp", StringComparison.OrdinalIgnoreCase))
                raw = "PageUp";
            else if (raw.Equals("PgDn", StringComparison.OrdinalIgnoreCase))
                raw = "PageDown";
            Key k;
            return Enum.TryParse(raw, true, out k) ? k : Key.None;
        }

        private static uint ModifierFlag(string mod)
        {
            // Substring checks, so a text such as "Ctrl+Alt" sets both bits; the values are the
            // RegisterHotKey modifier flags.
            mod = (mod ?? "").ToLower();
            uint f = 0;
            if (mod.Contains("ctrl")) f |= 0x0002;
            if (mod.Contains("shift")) f |= 0x0004;
            if (mod.Contains("alt")) f |= 0x0001;
            return f;
        }

        /// <summary>
        /// The virtual key of the stored key name, e.g. "s" gives 0x53 and "F5" 0x74; an unknown
        /// or empty name gives 0.
        /// </summary>
        private static uint VkOf(string letter)
        {
            return (uint)KeyInterop.VirtualKeyFromKey(KeyOf(letter));
        }

        private void RegisterHotKeys()
        {
            if (_hwnd == IntPtr.Zero)
                return;
            try
            {
                // Ids 100-102 are unregistered first, so registering again after a settings change
                // does not fail on ids still held.
                for (int i = 100; i <= 102; i++)
                    UnregisterHotKey(_hwnd, i);
                RegisterOne(100, _cfg.KeyBoss1, _cfg.KeyBoss2);
                RegisterOne(101, _cfg.KeyAuto1, _cfg.KeyAuto2);
                RegisterOne(102, _cfg.KeyVoice1, _cfg.KeyVoice2);
            }
            catch (Exception ex)
            {
                Util.AddLog("RegisterHotKeys: " + ex.Message);
            }
        }

        private void RegisterOne(int id, string mod, string key)
        {
            // Setting 1 is the modifier text and setting 2 the key; no usable key means the hotkey
            // is not registered.
            uint vk = VkOf(key);
            if (vk == 0)
                return;
            if (!RegisterHotKey(_hwnd, id, ModifierFlag(mod), vk))
                Util.AddLog("RegisterHotKey failed: id=" + id + " mod=" + mod + " key=" + key);
        }

        private void StartSpeak()
        {
            // The synthesizer and its event handlers are created once and reused for every line.
            if (_speech == null)
            {
                _speech = new SpeechSynthesizer();
                _speech.SetOutputToDefaultAudioDevice();
                _speech.SpeakCompleted += delegate (object s2, SpeakCompletedEventArgs e2)
                {
                    // Both speech events arrive off the UI thread and are marshalled with
                    // Dispatcher.Invoke before touching controls or state.
                    Dispatcher.Invoke(new Action(delegate { OnSpeakCompleted(e2.Cancelled); }));
                };
                _speech.SpeakProgress += delegate (object s2, SpeakProgressEventArgs e2)
                {
                    // SpeakProgress runs on the speech thread — must marshal to UI thread
                    // before touching WPF controls.
                    Dispatcher.Invoke(new Action(delegate
                {
                    // Progress matters only during voice reading with text present; multi-line
                    // mode updates the line highlight instead of the word display.
                    if (_autoMod != 2 || _currentLineInfo == null || string.IsNullOrEmpty(_currentLineInfo.Txt))
                        return;
                    if (_mod != 0)
                    {
                        HideVoiceOverlay();
                        HighlightMutSpeakingLine();
                        return;
                    }
                    string full = _currentLineInfo.Txt;
                    // The spoken word moves through the line: text before it goes to lblLast, the
                    // word to lblFocus, and lblInfo shows the line from the word on. Example:
                    // "abcdef" at 2 with 2 characters gives " ab", "cd" and "cdef ..." before the
                    // next text.
                    int pos = Math.Max(0, Math.Min(e2.CharacterPosition, full.Length));
                    int cnt = Math.Max(0, Math.Min(e2.CharacterCount, full.Length - pos));
                    _lastWord = " " + full.Substring(0, pos);
                    FillLastWord();
                    lblInfo.Text = full.Substring(pos) + " " + _nextWord;
                    lblFocus.Text = cnt > 0 ? full.Substring(pos, cnt) : "";
                    lblLast.Text = _lastWord;
                }));
                };
            }
            // Clamped to the synthesizer's rate range of -10 to 10.
            _speech.Rate = Math.Max(-10, Math.Min(10, CfgVoiceSpeed));

            if (!_speechWarmed)
            {
                _speechWarmed = true;
                try
                {
                    _speech.Volume = 0;
                    _speech.SpeakAsync(" ");
                    _speech.Volume = 100;
                }
                catch
                {
                }
            }

            try
            {
                // The default-voice setting, or a voice that cannot be selected, keeps the system
                // voice; a selection error is ignored.
                string vname = Get("Voice", "Name", "系统默认");
                if (!string.IsNullOrWhiteSpace(vname) && vname != "系统默认")
                {
                    // This saved voice is ignored; the system default voice is kept.
                    if (vname == "Microsoft Zira Desktop")
                    {
                        Util.AddLog("忽略失效的朗读音色配置：" + vname + "（改为跟随系统默认）");
                    }
                    else
                    {
                        try { _speech.SelectVoice(vname); }
                        catch { }
                    }
                }
            }
            catch (Exception ex)
            {
                Util.AddLog("SelectVoice: " + ex.Message);
            }

            try
            {
                // The chosen voice, rate and enabled installed voices are logged to help with
                // speech problems.
                List<string> names = _speech.GetInstalledVoices()
                    .Where(v => v.Enabled).Select(v => v.VoiceInfo.Name).ToList();
                EngineServices.Current.Log.Log(
                    "TTS voice=" + _speech.Voice.Name + " rate=" + _speech.Rate +
                    " installed=" + string.Join("|", names));
            }
            catch { }
            // Voice mode is set last, after the engine is ready; callers then call ReadLine, which
            // speaks the line.
            _autoMod = 2;
        }

        /// <summary>Lay the line out around the window midpoint for voice subtitles.</summary>
        private void ApplyVoiceLayout()
        {
            // Example: a width of 800 puts the spoken line at 400, and the earlier text ends at
            // 400 through its right margin.
            int mid = (int)(Width / 2);
            lblInfo.Margin = new Thickness(mid, 5, 0, 0);       // current line — starts at mid
            lblFocus.Margin = new Thickness(mid, 5, 0, 0);
            lblLast.Margin = new Thickness(0, 5, Width - mid, 0); // previous text — ends at mid
        }

        private void RestoreTextLayout()
        {
            // Puts back the normal single-line margins that ApplyVoiceLayout changed.
            lblInfo.Margin = new Thickness(5, 5, 0, 0);
            lblFocus.Margin = new Thickness(0, 5, 0, 0);
            lblLast.Margin = new Thickness(0, 5, 0, 0);
        }

        private void FillNextWord(int step = 1)
        {
            if (_fileLines == null)
                return;
            // Adds the following Text-type lines until at least 50 characters are gathered or the
            // file ends, recursing one line further each time.
            if (_nextWord.Length < 50 && _totalLine > _currentLine + step)
            {
                int line = _currentLine + step;
                LineInfo li = new LineInfo(GetLineData(line), line);
                if (li.Type == LineType.Text)
                    _nextWord += li.Txt;
                FillNextWord(step + 1);
            }
        }

        private void FillLastWord(int step = 1)
        {
            if (_fileLines == null)
                return;
            // Prepends earlier Text-type lines in the same way, going backward.
            if (_lastWord.Length < 50 && _currentLine - step >= 0)
            {
                int line = _currentLine - step;
                LineInfo li = new LineInfo(GetLineData(line), line);
                if (li.Type == LineType.Text)
                    _lastWord = li.Txt + _lastWord;
                FillLastWord(step + 1);
            }
        }

        /// <summary>Lines with no letters/digits/CJK cause TTS to spin a prime utterance that never completes.</summary>
        private static bool HasSpeakableText(string input)
        {
            if (string.IsNullOrEmpty(input))
                return false;
            // Removes spaces and common ASCII and CJK punctuation; anything left means there is
            // something to speak, e.g. a line of only dots and exclamation marks is not speakable.
            string s = System.Text.RegularExpressions.Regex.Replace(input,
                @"[ \[ \] \^ \-_*×――(^)$%~!@#$…&%￥—+=<>《》!！??？:：•`·、。，；,.;""'‘’“”-]",
                "");
            return s.Trim().Length > 0;
        }

        private void SpeakCurrent()
        {
            if (_speech == null || _currentLineInfo == null)
                return;

            string txt = _currentLineInfo.Txt ?? "";
            try
            {
                // Cancel queued utterances but keep the engine alive for the next line.
                _speech.SpeakAsyncCancelAll();
                if (!HasSpeakableText(txt))
                {
                    if (_mod == 1)
                    {
                        // No narration — still advance the viewport so playback drifts downward.
                        BeginVoiceLineScroll();
                        return;
                    }
                    // A line with nothing to speak is skipped: single-line mode reads the next
                    // line, which calls back here through SetContent.
                    _currentLine++;
                    ReadLine(false);
                    return;
                }
                _speech.SpeakAsync(txt);
            }
            catch (Exception ex)
            {
                EngineServices.Current.Log.Log("TTS error: " + ex.Message);
            }
        }

        private void OnSpeakCompleted(bool cancelled)
        {
            // Completion advances only in voice mode and only when not cancelled; multi-line
            // scrolls the next line up before speaking, single-line reads the next line.
            if (_autoMod != 2)
                return;
            if (cancelled)
                return;
            if (_mod == 1)
            {
                BeginVoiceLineScroll();
                return;
            }
            _currentLine++;
            ReadLine(false);
        }

        /// <summary>
        /// Stops speech. When voice was on, the single-line stream restarts from the current line
        /// and the voice layout is undone; otherwise a scrolled stream keeps its place.
        /// Auto-scroll state is left alone; StopAuto handles that.
        /// </summary>
        private void StopSpeak()
        {
            if (_autoMod == 2)
            {
                _autoMod = 0;
                if (_mod == 0)
                {
                    try { InitStreamTracking(); } catch { }
                }
                RestoreTextLayout();
            }
            // Any pending voice scroll is cancelled whether or not voice was on.
            _voiceScrollPx = 0;
            try
            {
                if (_speech != null)
                    _speech.SpeakAsyncCancelAll();
            }
            catch
            {
            }
            // The word overlay is cleared in both modes, and multi-line slots lose their highlight
            // because voice is now off.
            lblFocus.Text = "";
            lblLast.Text = "";
            if (_mod == 1)
                HighlightMutSpeakingLine();
        }
    }
}
