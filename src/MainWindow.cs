/*
 * Shows a text file in a borderless reading window, either as one horizontally scrolling line
 * (_mod 0) or as a page of word-wrapped lines (_mod 1). LoadSettings copies settings from the
 * SqliteStore into the Cfg fields, and InitStyle applies them to the labels and window size.
 * _currentLine is the shared cursor. The keyboard, the wheel, the jump commands, bookmarks, the
 * auto-scroll timer and the speech-completed event all move it, then call ReadLine to redraw. In
 * single-line mode, AdvanceContinuous shifts lblInfo left and AppendNextChar keeps adding the
 * following lines to _streamText. It records where each line starts, so SaveStreamPosition and
 * SyncCursorToStream can map the scroll offset back to a file line. Most reading actions first
 * pass through EnsureReadable, which can open the membership window when the cached account state
 * blocks reading.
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
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Microsoft.Win32;
using Zhijie.Model;
using Zhijie.Utils;
using RalbeTra.Membership;
using RalbeTra.Settings;
using RalbeTra.Storage;

namespace RalbeTra
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Path handed in by the caller before OpenStartupFile runs; it wins over resuming from
        /// history, but only when the file exists on disk.
        /// </summary>
        public string StartupFile;

        /// <summary>
        /// Drives AutoReadCycle. Its interval comes from CfgAutoSpeed through SetAutoTimerInterval.
        /// </summary>
        private readonly DispatcherTimer _autoTimer;
        private readonly SqliteStore _store;
        private MembershipClient _member;
        private System.Windows.Forms.NotifyIcon _nIcon;

        // 阅读文件
        private string _currentFile;
        /// <summary>
        /// Lines of the open file, split on '\n'. OpenText sets it to null before reading, so a
        /// failed read leaves no stale lines, and most handlers return early while it is null.
        /// </summary>
        private string[] _fileLines;
        private readonly List<ChapterInfo> _chapters = new();
        /// <summary>
        /// Zero-based index into _fileLines that every navigation path reads and writes; ReadLine
        /// may move it forward past empty lines.
        /// </summary>
        private int _currentLine;
        /// <summary>
        /// Equals _fileLines.Length after OpenText; used for clamping, progress and the time
        /// estimate.
        /// </summary>
        private int _totalLine;
        /// <summary>
        /// 0 = single scrolling line, 1 = multi-line page; persisted under Sys/Mod when the window
        /// closes.
        /// </summary>
        private int _mod;
        /// <summary>
        /// 0 = idle, 1 = silent auto-scroll driven by _autoTimer, 2 = speech; many handlers branch
        /// on it, and StopAuto and StopSpeak each clear only their own value.
        /// </summary>
        private int _autoMod;
        /// <summary>
        /// Stays -1 until OpenText sets it to 0; FocusTick and the idle check ignore the window
        /// while it is -1, and BindChapter, ToggleAuto and ToggleVoice require 0.
        /// </summary>
        private int _readFlag = -1;
        /// <summary>
        /// True while real text is shown; SetMsg clears it, which halts auto-scroll and focus mode
        /// while a message occupies the label.
        /// </summary>
        private bool _goFlag;
        /// <summary>
        /// Set when the mouse leaves and the text is collapsed; cleared by ShowWindow or by a
        /// qualifying MouseEnter.
        /// </summary>
        private bool _hideTextWhenMove;
        private bool _rightNext;
        /// <summary>
        /// Line shown in single-line mode or the top line in multi-line mode; SetMsg replaces it
        /// with LineInfo.Empty.
        /// </summary>
        private LineInfo _currentLineInfo = LineInfo.Empty;
        private bool _inkRootsWired;
        /// <summary>
        /// Counts MoveRight appends since the last reset; StopAuto zeroes it together with
        /// _lastWidth.
        /// </summary>
        private int _appendCount;
        /// <summary>
        /// Width of lblInfo before the latest MoveRight append, used to shift the margin back once
        /// the old text has scrolled away.
        /// </summary>
        private double _lastWidth;
        /// <summary>
        /// Window height in multi-line mode, snapped to whole rows by InitModStyle and saved on
        /// close.
        /// </summary>
        private int _thisHeight;

        // 连续横滚
        private readonly List<int> _streamLineIdx = new();
        /// <summary>
        /// Pixel width of the stream text in front of each segment; grows in step with
        /// _streamLineIdx, whose entries give the file line of each segment.
        /// </summary>
        private readonly List<double> _streamStarts = new();
        /// <summary>
        /// Right-hand pixel edge of a segment; only InitStreamTracking and AppendStreamTracking add
        /// to it.
        /// </summary>
        private readonly List<double> _streamEnds = new();
        /// <summary>
        /// Character offset in _streamText where each segment begins; InitStreamTracking and
        /// AppendNextChar add to it together with _streamLineIdx, and SyncCursorToStream relies on
        /// the two lists having equal counts.
        /// </summary>
        private readonly List<int> _streamLineStartChar = new();
        /// <summary>
        /// Full text currently in lblInfo in single-line, non-speech mode; widths are measured on
        /// it to know how far the text reaches.
        /// </summary>
        private string _streamText = "";
        /// <summary>
        /// Total pixels scrolled since the stream was last reset.
        /// </summary>
        private double _streamScrolled;
        private int _streamStartChar;
        /// <summary>
        /// File line that AppendNextChar is copying from; -1 means the next append starts at
        /// _currentLine + 1.
        /// </summary>
        private int _streamAppendLine = -1;
        /// <summary>
        /// Index of the next character to copy from the text of _streamAppendLine.
        /// </summary>
        private int _streamAppendOffset;
        /// <summary>
        /// Set when a new line begins, so a spacing run is inserted before its first character.
        /// </summary>
        private bool _streamNeedGap;
        /// <summary>
        /// Set once AppendNextChar runs out of file; AdvanceContinuous then does nothing until
        /// backward navigation clears it.
        /// </summary>
        private bool _streamAtEnd;

        // 多行
        private int _mutHeight = 25;
        /// <summary>
        /// Number of rows that fit in the multi-line page; recomputed from the window height
        /// divided by _mutHeight.
        /// </summary>
        private int _mutLineCnt = 5;
        /// <summary>
        /// How many wrapped rows of the first bound line are scrolled above the top; the panel
        /// margin is 5 - _spMutPy × _mutHeight.
        /// </summary>
        private int _spMutPy;
        /// <summary>
        /// Non-empty lines bound to the tbMut blocks, in display order; paging sums their TextLine
        /// row counts.
        /// </summary>
        private readonly List<LineInfo> _mutLines = new();

        // 文本排版
        private string _indentText = "";
        /// <summary>
        /// Text shown left of centre while speaking: already-spoken text of the current line,
        /// preceded by earlier lines.
        /// </summary>
        private string _lastWord = "";
        /// <summary>
        /// Text of the following lines appended after the current line while speaking, about 50
        /// characters.
        /// </summary>
        private string _nextWord = "";

        // 自动
        private DateTime _lastActive = DateTime.Now;

        // 快捷键 / 朗读
        private IntPtr _hwnd = IntPtr.Zero;
        /// <summary>
        /// Windows WM_HOTKEY message number (0x0312) that WndProc listens for.
        /// </summary>
        private const int WM_HOTKEY = 786;
        private SpeechSynthesizer _speech;
        private SettingsModel _cfg;

        // 设置快照
        private int CfgFontSize;
        /// <summary>
        /// CfgFontWeight 1 selects bold; any other value gives normal weight.
        /// </summary>
        private int CfgFontWeight;
        /// <summary>
        /// CfgFontAtpa and CfgBackAtpa are opacity percentages; InitStyle divides them by 100.
        /// </summary>
        private int CfgFontAtpa;
        private int CfgBackAtpa;
        /// <summary>
        /// CfgLineSpace is added twice to the font size to give the multi-line row height.
        /// </summary>
        private int CfgLineSpace;
        /// <summary>
        /// Number of spaces put before each line in multi-line mode.
        /// </summary>
        private int CfgIndent;
        /// <summary>
        /// Auto-scroll speed, clamped to 1..9 when turned into a timer interval.
        /// </summary>
        private int CfgAutoSpeed;
        /// <summary>
        /// Speech rate, clamped to -10..10 before it is given to the synthesizer.
        /// </summary>
        private int CfgVoiceSpeed;
        /// <summary>
        /// When positive, Up/Down page across a long line by window widths before changing line.
        /// </summary>
        private int CfgWarp;
        private int CfgShowLine;
        /// <summary>
        /// When positive, multi-line paragraphs get extra space underneath.
        /// </summary>
        private int CfgSectionSpace;
        /// <summary>
        /// Pixels per wheel notch or arrow press; ContinuousStep substitutes a font-based value
        /// below 2.
        /// </summary>
        private int CfgWheelSpeed;
        private string CfgFontColor;
        private string CfgFontHighColor;
        private string CfgBackColor;

        // 专注模式 / 阅读进度
        private bool _focusEnabled;
        /// <summary>
        /// True while focus mode has collapsed the text; any key or the menu toggle brings it back.
        /// </summary>
        private bool _focusOn;
        /// <summary>
        /// Topmost state saved when focus mode starts and restored by ExitFocus.
        /// </summary>
        private bool _topmostBeforeFocus;
        /// <summary>
        /// Idle seconds before focus mode starts; LoadSettings keeps it at 5 or more.
        /// </summary>
        private int _focusIdleSec = 45;
        /// <summary>
        /// Checks every 5 seconds whether focus mode should start.
        /// </summary>
        private readonly DispatcherTimer _focusTimer = new DispatcherTimer();
        /// <summary>
        /// Start time of the current reading session; reset by OpenText for the time estimate.
        /// </summary>
        private DateTime _readingSince = DateTime.Now;
        /// <summary>
        /// Line at which the session began; -1 until a file is opened, which turns the estimate
        /// off.
        /// </summary>
        private int _readingStartLine = -1;
        /// <summary>
        /// Measured seconds per line, or 0 until enough reading has been timed.
        /// </summary>
        private double _secPerLine; // 估算的速度

        // 书签 / 命令菜单
        private bool _inkOpen;
        /// <summary>
        /// Bookmarks of the current file, sorted by line once saved; reloaded from the store before
        /// each bookmark action.
        /// </summary>
        private List<BookMark> _marks = new();
        /// <summary>
        /// Flat command list with groups and descriptions, filled by BuildCommands.
        /// </summary>
        private readonly List<CommandItem> _commandItems = new();
        /// <summary>
        /// Menu groups keyed 0..4, one per inkRoot radio button; rebuilt by BuildInkMenu so labels
        /// follow current state.
        /// </summary>
        private readonly Dictionary<int, (string Title, CommandItem[] Items)> _inkGroups = new();
        /// <summary>
        /// The five group radio buttons, in the same order as the keys of _inkGroups.
        /// </summary>
        private RadioButton[] _inkRoots;

        // 其它
        private bool _startupLoginPrompted;

        /// <summary>
        /// Settings must load before InitializeComponent, because the transparency and taskbar
        /// choices below can only be set before the window is shown.
        /// </summary>
        public MainWindow(SqliteStore store)
        {
            _store = store;
            LoadSettings();
            // Screen protection turns transparency off. WPF only allows AllowsTransparency = true
            // together with WindowStyle.None, which is set just below.
            if (_cfg.ScreenProtect == 1)
            {
                AllowsTransparency = false;
                ResizeMode = ResizeMode.NoResize;
            }
            else
            {
                AllowsTransparency = true;
                ResizeMode = _cfg.SizeFlag == 1 ? ResizeMode.CanResizeWithGrip : ResizeMode.NoResize;
            }
            WindowStyle = WindowStyle.None;
            // The taskbar button stays unless both the tray icon and the hide-taskbar option are
            // on, so the window cannot vanish from both places at once.
            ShowInTaskbar = (_cfg.ShowIcon == 0) || (_cfg.HideTaskbar == 0);

            // Named controls exist only after InitializeComponent, so InitTray and InitStyle must
            // follow it.
            InitializeComponent();
            InitTray();
            InitStyle();

            // 专注模式计时器
            _focusTimer.Interval = TimeSpan.FromSeconds(5);
            // The handler only decides; EnterFocus runs once the idle time passes _focusIdleSec,
            // so with the 5-second tick focus mode can start up to 5 seconds late.
            _focusTimer.Tick += (s, e) => FocusTick();
            _focusTimer.Start();

            // The timer is created after InitStyle has run, which is why SetAutoTimerInterval
            // checks it for null.
            _autoTimer = new DispatcherTimer();
            _autoTimer.Tick += AutoReadCycle;
            SetAutoTimerInterval();
            _autoTimer.Start();

            // 后台预热 SAPI（首次调用有冷启动开销），之后 UI 线程零感知
            new Thread(() => {
                // Speaks a single space at volume 0 on a background thread; any error is ignored
                // because this only primes the speech engine.
                try {
                    using (var warm = new SpeechSynthesizer()) {
                        warm.SetOutputToDefaultAudioDevice();
                        warm.Volume = 0;
                        warm.Speak(" ");
                    }
                } catch { }
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Runs the account refresh and the login prompt before any file opens. If a required login
        /// is not completed, no file is loaded.
        /// </summary>
        public void OpenStartupFile()
        {
            RefreshMembershipOnStartup();
            if (!PromptLoginOnStartup()) return;

            // 命令行参数优先；没有参数则续读上次最近文件
            if (!string.IsNullOrEmpty(StartupFile) && File.Exists(StartupFile)) {
                OpenText(StartupFile);
                return;
            }
            // AutoResume 0 turns off resuming; when _cfg is null the code still resumes.
            if (_cfg != null && _cfg.AutoResume == 0) return;
            try {
                // Only the first history entry is used; its saved line is clamped inside OpenText.
                var hist = _store.GetTxtHistory(1);
                if (hist == null || hist.Count == 0) return;
                var t = hist[0];
                // 第二道校验：任何文件缺失或路径为空 → 直接忽略，干净启动
                if (string.IsNullOrEmpty(t.FilePath) || !File.Exists(t.FilePath)) return;
                OpenText(t.FilePath, t.Line);
                EngineServices.Current.Log.Log("[resume] " + t.FilePath + " line=" + t.Line);
            } catch (Exception e) { Util.AddLog("resume: " + e.Message); }
        }

        /// <summary>
        /// Returns true without asking when membership is off, the user is logged in, or the prompt
        /// has already been shown once. Otherwise it opens the modal membership window once and
        /// returns the login state after it closes.
        /// </summary>
        private bool PromptLoginOnStartup()
        {
            if (!MembershipEnabled) return true;
            if (Member.LoggedIn) return true;
            if (_startupLoginPrompted) return true;
            _startupLoginPrompted = true;
            try { OpenMembership("请先注册或登录"); } catch (Exception ex) { Util.AddLog("PromptLoginOnStartup: " + ex.Message); }
            return Member.LoggedIn;
        }

        // ---------------- 设置 ----------------

        private void LoadSettings()
        {
            // Rewrites a few stored style and speed values once before the settings load, then
            // copies the loaded values into the Cfg fields. The AutoSpeedFixed2 marker makes the
            // speed rewrite run only once per store, and failures in these rewrites are ignored so
            // loading still goes ahead.
            try
            {
                // 自动修复：旧版本的亮蓝背景改为小麦色，白色字体改为黑色
                if (string.Equals(_store.GetKey("Zhijie.Style", "BackGroundColor", ""), "#FF4169E1", StringComparison.OrdinalIgnoreCase))
                {
                    _store.SetKey("Zhijie.Style", "BackGroundColor", "#FFF5DEB3");
                }
                if (string.Equals(_store.GetKey("Zhijie.Style", "FontColor", ""), "#FFFFFFFF", StringComparison.OrdinalIgnoreCase))
                {
                    _store.SetKey("Zhijie.Style", "FontColor", "#FF000000");
                }
                
                // 强制修复：如果是旧版速度配置，统一调为更舒服的 2
                if (_store.GetKey("Zhijie.Other", "AutoSpeedFixed2", "0") != "1")
                {
                    _store.SetKey("Zhijie.Other", "AutoSpeed", "2");
                    _store.SetKey("Zhijie.Other", "AutoSpeedFixed2", "1");
                }
            }
            catch { }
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
            // Int maps a missing or non-numeric value to 0, so a broken Mod entry starts in
            // single-line mode.
            _mod = Int(Get("Sys", "Mod", "0"));
            Width = _cfg.Width;
            // Starting height for multi-line mode; InitModStyle falls back to the stored
            // Style/Height when this is 0 or less.
            _thisHeight = _cfg.Height;
            // ShowCurrentLine 写回引擎端
            EngineServices.Current.ShowCurrentLine = CfgShowLine;
            _focusEnabled = Int(Get("UI", "FocusMode", "0")) != 0;
            // The lower bound of 5 s also catches a non-numeric entry, which Int turns into 0.
            _focusIdleSec = Math.Max(5, Int(Get("UI", "FocusIdleSec", "45")));
        }

        /// <summary>
        /// Puts the "Zhijie." prefix on a section name once: "UI" becomes "Zhijie.UI", while
        /// "Zhijie.Voice" is left as it is. Null or empty names pass through unchanged.
        /// </summary>
        private static string Sec(string s)
        {
            if (string.IsNullOrEmpty(s)) return s;
            return s.StartsWith("Zhijie.", StringComparison.Ordinal) ? s : ("Zhijie." + s);
        }

        private string Get(string s, string k, string d) { return _store.GetKey(Sec(s), k, d); }
        /// <summary>
        /// Returns 0 for any text that does not parse as an int, so callers need no try/catch.
        /// </summary>
        private static int Int(string s) { int r; return int.TryParse(s, out r) ? r : 0; }
        private void SaveSettingsInt(string s, string k, int v) { _store.SetKey(Sec(s), k, v.ToString()); }

        /// <summary>
        /// Returns null for an empty name, the system-default marker, a name not found among the
        /// installed font families, or any error. Callers then keep the font set in XAML; a family
        /// is applied only when one of its names matches, ignoring case.
        /// </summary>
        private FontFamily ResolveFontFamily() {
            string fam = _cfg == null ? null : _cfg.FontFamily;
            if (string.IsNullOrWhiteSpace(fam)) return null;
            fam = fam.Trim();
            if (fam == "系统" || string.Equals(fam, "System", StringComparison.OrdinalIgnoreCase)) return null;
            try {
                var candidate = new FontFamily(fam);
                foreach (var f in Fonts.SystemFontFamilies) {
                    foreach (string n in f.FamilyNames.Values) {
                        if (string.Equals(n, fam, StringComparison.OrdinalIgnoreCase)) return candidate;
                    }
                }
                return null;
            } catch { return null; }
        }

        /// <summary>
        /// Row height is font size plus twice the line spacing: font 18 with spacing 4 gives 26 px
        /// rows.
        /// </summary>
        private void InitStyle()
        {
            _mutHeight = CfgFontSize + CfgLineSpace * 2;
            _indentText = new string(' ', CfgIndent);
            Title = string.IsNullOrWhiteSpace(_cfg.WindowTitle) ? "智捷阅读" : _cfg.WindowTitle.Trim();
            if (_nIcon != null) _nIcon.Text = Title;

            var fc = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(CfgFontColor);
            var fhc = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(CfgFontHighColor);
            var bc = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(CfgBackColor);
            var fam = ResolveFontFamily();
            foreach (TextBlock tb in new[] { lblInfo, lblFocus, lblLast })
            {
                tb.FontSize = CfgFontSize;
                tb.FontWeight = CfgFontWeight == 1 ? FontWeights.Bold : FontWeights.Normal;
                tb.LineHeight = _mutHeight;
                if (fam != null) tb.FontFamily = fam;
            }
            lblInfo.Foreground = new SolidColorBrush(fc);
            lblLast.Foreground = new SolidColorBrush(fc);
            lblFocus.Foreground = new SolidColorBrush(fhc);
            // Percent to opacity: 80 becomes 0.8. It applies to the info and last-word labels; the
            // highlighted word keeps full opacity.
            lblInfo.Opacity = lblLast.Opacity = CfgFontAtpa / 100.0;
            Background = new SolidColorBrush(bc);
            lblFocus.Background = new SolidColorBrush(bc);
            // Only the window background brush gets the background opacity, so text opacity is
            // controlled separately.
            Background.Opacity = CfgBackAtpa / 100.0;

            // 多行区域
            foreach (var c in spMut.Children)
            {
                if (c is TextBlock tb)
                {
                    tb.LineHeight = _mutHeight;
                    tb.FontSize = CfgFontSize;
                    tb.FontWeight = CfgFontWeight == 1 ? FontWeights.Bold : FontWeights.Normal;
                    tb.Foreground = new SolidColorBrush(fc);
                    tb.Opacity = CfgFontAtpa / 100.0;
                    if (fam != null) tb.FontFamily = fam;
                }
            }
            // The stored Style/Width (default 525) overrides the width LoadSettings took from
            // _cfg.
            Width = Int(Get("Style", "Width", "525"));
            // Needs _mutHeight from above, so it must come after the row height is computed.
            InitModStyle();
            SetAutoTimerInterval();
        }

        /// <summary>
        /// Higher speed means a shorter interval. The speed is clamped to 1..9 and the interval is
        /// 20 × (10 − speed) ms: speed 2 gives 160 ms, and at 4 px per tick that is about 25 px per
        /// second.
        /// </summary>
        private void SetAutoTimerInterval()
        {
            // InitStyle calls this from the constructor before _autoTimer exists, so the null
            // check is needed.
            if (_autoTimer != null)
            {
                _autoTimer.Interval = TimeSpan.FromMilliseconds(20 * (10 - Math.Max(1, Math.Min(9, CfgAutoSpeed))));
            }
        }

        /// <summary>
        /// Sets the window height for the current mode; single-line mode locks Min and Max to one
        /// row.
        /// </summary>
        private void InitModStyle()
        {
            // With 26 px rows the single-line window is fixed at 31 px.
            if (_mod == 0) {
                Height = _mutHeight + 5;
                MinHeight = MaxHeight = Height;
            } else {
                // Window height is snapped down to whole rows plus 5 px padding. For example, 275
                // with 25 px rows gives 11 rows, so the window gets 11 × 25 + 5 = 280.
                int h = _thisHeight > 0 ? _thisHeight : Int(Get("Style", "Height", "275"));
                // At least one row, even when the stored height is smaller than a row.
                _mutLineCnt = Math.Max(1, h / _mutHeight);
                MinHeight = _mutHeight + 5;
                MaxHeight = 1080;
                _thisHeight = _mutLineCnt * _mutHeight + 5;
                Height = _thisHeight;
            }
        }

        // ---------------- 系统托盘 ----------------

        private void InitTray()
        {
            // The tray menu items call ShowWindow first, so dialogs opened from the tray have a
            // visible owner.
            _nIcon = new System.Windows.Forms.NotifyIcon();
            _nIcon.Text = "智捷阅读";
            _nIcon.Icon = LoadAppIcon() ?? System.Drawing.SystemIcons.Application;
            // The icon is created either way; only its visibility follows ShowIcon.
            _nIcon.Visible = _cfg.ShowIcon > 0;
            _nIcon.DoubleClick += delegate { ShowWindow(); };

            var miSet = new System.Windows.Forms.MenuItem("阅读器设置");
            miSet.Click += delegate { ShowWindow(); OpenSettings(); };
            var miAbout = new System.Windows.Forms.MenuItem("关于");
            miAbout.Click += delegate { ShowWindow(); ShowAbout(); };
            var miExit = new System.Windows.Forms.MenuItem("退出");
            // Close leads to Window_Closed, which saves the window size and ends the process.
            miExit.Click += delegate { Close(); };
            _nIcon.ContextMenu = new System.Windows.Forms.ContextMenu(
                new[] { miSet, miAbout, miExit });
        }

        /// <summary>
        /// Returns null when the packed icon resource is missing or cannot be read; InitTray then
        /// uses the generic application icon.
        /// </summary>
        private static System.Drawing.Icon LoadAppIcon()
        {
            try {
                var res = Application.GetResourceStream(new Uri("pack://application:,,,/app.ico"));
                if (res?.Stream == null) return null;
                using (var stream = res.Stream) return new System.Drawing.Icon(stream);
            } catch { return null; }
        }

        /// <summary>
        /// Makes the window visible and brings it to the front. The two SetWindowPos calls set
        /// HWND_TOPMOST (-1) and then HWND_NOTOPMOST (-2) with SWP_NOSIZE | SWP_NOMOVE (0x3), so
        /// the window ends up in front without staying topmost. Text hidden on mouse leave is shown
        /// again.
        /// </summary>
        private void ShowWindow()
        {
            Visibility = Visibility.Visible;
            Activate();
            var cHwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
            SetWindowPos(cHwnd, -1, 0, 0, 0, 0, 0x3);
            SetWindowPos(cHwnd, -2, 0, 0, 0, 0, 0x3);
            if (_hideTextWhenMove) { gdMain.Visibility = Visibility.Visible; _hideTextWhenMove = false; }
        }

        // ---------------- 底层：快捷键 / API ----------------

        [DllImport("user32.dll")]
        private static extern int SetWindowPos(IntPtr h, int after, int x, int y, int w, int hh, int flags);
        /// <summary>
        /// Hotkey ids 100–102 are registered against _hwnd and dispatched in WndProc.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern bool RegisterHotKey(IntPtr h, int id, uint mod, uint vk);
        [DllImport("user32.dll")]
        private static extern bool UnregisterHotKey(IntPtr h, int id);
        /// <summary>
        /// The ...Ptr entry points are exported only by 64-bit user32, so the
        /// GetWindowLongPtr/SetWindowLongPtr wrappers choose between them and the 32-bit ones at
        /// run time.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "GetWindowLongPtr")] private static extern IntPtr GetWindowLongPtr64(IntPtr hWnd, int nIndex);
        [DllImport("user32.dll", EntryPoint = "SetWindowLongPtr")] private static extern IntPtr SetWindowLongPtr64(IntPtr hWnd, int nIndex, IntPtr dwNewLong);
        [DllImport("user32.dll", EntryPoint = "GetWindowLong")] private static extern int GetWindowLong32(IntPtr hWnd, int nIndex);
        [DllImport("user32.dll", EntryPoint = "SetWindowLong")] private static extern int SetWindowLong32(IntPtr hWnd, int nIndex, int dwNewLong);
        [DllImport("user32.dll")]
        private static extern bool GetWindowRect(IntPtr hWnd, out RECT lpRect);

        /// <summary>
        /// The native handle exists only from this point, so hotkey registration and the message
        /// hook are set up here. Any failure is logged and the window carries on without global
        /// hotkeys.
        /// </summary>
        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            try {
                _hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
                // Adds WS_SIZEBOX to the borderless window's style so the OS resize border works
                // with WindowStyle.None, unless resizing is off.
                if (ResizeMode != ResizeMode.NoResize) EnsureResizableFrame();
                RegisterHotKeys();
                (PresentationSource.FromVisual(this) as System.Windows.Interop.HwndSource).AddHook(WndProc);
            } catch (Exception ex) { Util.AddLog("HotKey: " + ex.Message); }
        }

        /// <summary>
        /// Frees the same ids 100–102 that RegisterHotKeys uses.
        /// </summary>
        protected override void OnClosed(EventArgs e) {
            base.OnClosed(e);
            try {
                if (_hwnd != IntPtr.Zero) for (int i = 100; i <= 102; i++) UnregisterHotKey(_hwnd, i);
            } catch { }
        }

        /// <summary>
        /// -16 is GWL_STYLE. The style bit is added only when it is missing, and any error is
        /// logged.
        /// </summary>
        private void EnsureResizableFrame()
        {
            try {
                if (_hwnd == IntPtr.Zero) return;
                long st = GetWindowLongPtr(_hwnd, -16).ToInt64();
                const long WS_SIZEBOX = 0x00040000;
                if ((st & WS_SIZEBOX) == 0) SetWindowLongPtr(_hwnd, -16, (IntPtr)(st | WS_SIZEBOX));
            } catch (Exception ex) { Util.AddLog("EnsureResizableFrame: " + ex.Message); }
        }

        /// <summary>
        /// IntPtr.Size 8 means a 64-bit process; the 32-bit path widens the int result to IntPtr.
        /// </summary>
        private static IntPtr GetWindowLongPtr(IntPtr hWnd, int nIndex)
        {
            if (IntPtr.Size == 8) return GetWindowLongPtr64(hWnd, nIndex);
            return new IntPtr(GetWindowLong32(hWnd, nIndex));
        }

        /// <summary>
        /// On 32-bit the value is narrowed with ToInt32, which holds window style bits.
        /// </summary>
        private static IntPtr SetWindowLongPtr(IntPtr hWnd, int nIndex, IntPtr value)
        {
            if (IntPtr.Size == 8) return SetWindowLongPtr64(hWnd, nIndex, value);
            return new IntPtr(SetWindowLong32(hWnd, nIndex, value.ToInt32()));
        }

        /// <summary>
        /// Hotkey ids map to actions: 100 hides or shows the window, 101 toggles auto-scroll, 102
        /// toggles speech. handle is left false and the result is zero, so other hooks still see
        /// the message.
        /// </summary>
        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handle)
        {
            if (msg == WM_HOTKEY)
            {
                int id = wParam.ToInt32();
                switch (id)
                {
                    case 100: // 老板键
                        if (Visibility == Visibility.Visible) Hide(); else ShowWindow();
                        break;
                    case 101: ToggleAuto(); break;
                    case 102: ToggleVoice(); break;
                }
            }
            return IntPtr.Zero;
        }

        // ---------------- 文本读取与排版 ----------------

        private void OpenText(string path, int line = 0)
        {
            if (!EnsureReadable()) return;
            // State is cleared before reading, so a failed read leaves _fileLines null and the
            // other handlers do nothing.
            _readFlag = 0; _currentFile = path; _fileLines = null; _chapters.Clear();
            try
            {
                string text = Util.GetFileString(path);
                // Splitting only on '\n' leaves any '\r' at the end of each line; LineInfo gets
                // the raw line.
                _fileLines = text.Split(new[] { '\n' });
            }
            catch (Exception ex) { SetMsg("打开失败: " + ex.Message); return; }
            _totalLine = _fileLines.Length;
            _currentLine = Math.Max(0, Math.Min(line, Math.Max(0, _totalLine - 1)));
            // Restarts the time estimate for the new file.
            _readingStartLine = _currentLine;
            _readingSince = DateTime.Now;
            _secPerLine = 0;
            // Uses _readFlag, which was set to 0 above.
            BindChapter();
            // Bookmarks are loaded before RepairEmptyPreviews, which works on _marks.
            LoadBookmarks();
            RepairEmptyPreviews();
            // History is written right away, so even an unread file shows up under recent reading.
            _store.UpdateTxtHistory(path, _currentLine);
            ReadLine(appendFlag: false);
            // 续读：恢复上次停过的水平滚动位置
            try {
                // Restores the saved horizontal pixel offset for this path.
                if (int.TryParse(_store.GetKey("Zhijie.ReadPos", path, "0"), out int hp) && hp > 0) {
                    // When the text from the current line onward is less than about one window
                    // width longer than the offset, the offset is dropped so the short tail stays
                    // visible: Width 500, 480 px remaining and any positive offset gives 480 − hp
                    // < 510, so hp becomes 0.
                    if (RemainingWidthFrom(_currentLine) - hp < Width * 1.02) hp = 0;
                    double textW2 = MeasureTextWidth(_currentLineInfo != null ? _currentLineInfo.GetTxt() : "");
                    // 偏移超过当前行宽时，保留一段可见宽度
                    if (hp > textW2) hp = (int)Math.Max(0, textW2 - Math.Max(40, Width * 0.2));
                    if (hp < 0) hp = 0;
                    // 5 − offset keeps the same 5 px left padding used everywhere else.
                    if (hp > 0) lblInfo.Margin = new Thickness(5 - hp, 5, 0, 0);
                }
            } catch { }
            // Rebuilt because several menu items are enabled only when a file, chapters or
            // bookmarks exist.
            BuildInkMenu();
        }

        /// <summary>向后找第一个有内容的行(阅读/显示用)，没有则返回空行。</summary>
        private LineInfo GetActCurrentLine()
        {
            // Starts at the cursor itself, so a non-empty current line is returned unchanged. Past
            // the end it returns an Empty line whose index is the last line, which callers treat
            // as end of text.
            for (int i = _currentLine; i < _fileLines.Length; i++)
            {
                var li = new LineInfo(GetLineData(i), i);
                if (li.Type != LineType.Empty) return li;
            }
            var eof = LineInfo.Empty;
            eof.LineIndex = _fileLines.Length - 1;
            return eof;
        }

        /// <summary>向前找第一个有内容的行。</summary>
        private LineInfo GetLastLine(int line)
        {
            for (int i = line; i > 0; i--)
            {
                var li = new LineInfo(GetLineData(i - 1), i - 1);
                if (li.Type != LineType.Empty) return li;
            }
            var start = LineInfo.Empty;
            start.LineIndex = 0;
            return start;
        }

        /// <summary>向后找下一个有内容的行（仅用于多行视口预取，不动 _currentLine）。</summary>
        private LineInfo GetNextLine(int line)
        {
            // Starts after the given line, so passing the index just returned moves forward one
            // non-empty line at a time.
            for (int i = line + 1; i < _fileLines.Length; i++)
            {
                var li = new LineInfo(GetLineData(i), i);
                if (li.Type != LineType.Empty) return li;
            }
            var eof = LineInfo.Empty;
            eof.LineIndex = _fileLines.Length - 1;
            return eof;
        }

        /// <summary>
        /// Returns null for an index out of range or when no file is loaded.
        /// </summary>
        private string GetLineData(int line)
        {
            return (_fileLines != null && line >= 0 && line < _fileLines.Length) ? _fileLines[line] : null;
        }

        /// <summary>
        /// Saves the cursor to history, then redraws for the current mode. In single-line mode the
        /// cursor moves forward to the next non-empty line; reaching the end shows the end message
        /// instead. appendFlag true skips SetContent, so lblInfo keeps its current text.
        /// </summary>
        private void ReadLine(bool appendFlag)
        {
            if (_currentFile == null || _fileLines == null) return;
            try { _store.UpdateTxtHistory(_currentFile, _currentLine); } catch { }
            if (_mod == 0)
            {
                _currentLineInfo = GetActCurrentLine();
                _currentLine = _currentLineInfo.LineIndex;
                if (_currentLineInfo.Type == LineType.Empty)
                {
                    SetMsg(">>> 本次阅读已经结束 <<<");
                    return;
                }
                if (!appendFlag) SetContent();
                UpdateProgress();
            }
            else
            {
                BindMutLineData();
                UpdateProgress();
            }
        }

        /// <summary>
        /// Single-line mode steps back to the previous non-empty line. Multi-line mode redraws the
        /// page at the current cursor without moving it; MultPageUp and MultMoveUp do the backward
        /// movement there.
        /// </summary>
        private void ReadLineUp()
        {
            if (_fileLines == null) return;
            if (_mod == 0)
            {
                var li = GetLastLine(_currentLine);
                if (li.Type == LineType.Empty) return;
                _currentLine = li.LineIndex;
                StopSpeak();
                ReadLine(appendFlag: false);
                // Clearing the end flag lets forward scrolling append again after going back.
                _streamAtEnd = false;
                // PgUp 重置 stream 追踪
                InitStreamTracking();
            }
            else
            {
                BindMutLineData();
                UpdateProgress();
            }
        }

        /// <summary>
        /// Two layouts. In speech mode the current line sits at the centre with context on both
        /// sides, and speaking starts. Otherwise the line is drawn from the left padding and a new
        /// scroll stream starts from it.
        /// </summary>
        private void SetContent()
        {
            _goFlag = true;
            if (_autoMod == 2)
            {
                // 朗读：正文从窗口中线开始，已读部分在左，下文拼接在后
                ApplyVoiceLayout();
                // _lastWord starts as a single space, which FillLastWord puts earlier lines in
                // front of until about 50 characters.
                _nextWord = "";
                _lastWord = " ";
                FillNextWord();
                FillLastWord();
                // The current line comes first and the following context after a space, so
                // SpeakProgress can later drop the spoken part from the front.
                lblInfo.Text = _currentLineInfo.Txt + " " + _nextWord;
                lblFocus.Text = "";
                lblLast.Text = _lastWord;
                SpeakCurrent();
            }
            else
            {
                // The margin goes back to the 5 px padding, because a new stream starts at this
                // line.
                string txt = _currentLineInfo.GetTxt();
                lblInfo.Margin = new Thickness(5, 5, 0, 0);
                lblInfo.Text = txt;
                InitStreamTracking();
                lblFocus.Text = "";
                lblLast.Text = "";
                UpdateLinkInfo();
            }
        }

        /// <summary>
        /// The spacing between joined lines is 30% of the window width. Before layout (Width ≤ 10),
        /// 800 is assumed, giving 240 px.
        /// </summary>
        private double LineGapWidth() {
            double ww = Width; if (ww <= 10) ww = 800;
            return ww * 0.3; // 行间空隙约为三成窗宽
        }
        /// <summary>
        /// Turns the pixel gap into spaces: a 150 px gap with 5 px spaces gives 30 spaces. If a
        /// space measures 0.5 px or less, half the font size is used instead, and at least one
        /// space is always added.
        /// </summary>
        private void FillLineGap() {
            double gap = LineGapWidth();
            if (gap <= 0) return;
            double sp = MeasureTextWidth(" ");
            if (sp <= 0.5) sp = (CfgFontSize > 0 ? CfgFontSize : 18) * 0.5;
            int n = Math.Max(1, (int)Math.Round(gap / sp));
            _streamText += new string(' ', n);
            lblInfo.Text = _streamText;
        }
        /// <summary>
        /// Clears every stream list and counter, then seeds segment 0 with the current line at
        /// pixel 0 and character 0. With no current line the stream is left empty.
        /// </summary>
        private void InitStreamTracking()
        {
            _streamLineIdx.Clear(); _streamStarts.Clear(); _streamEnds.Clear(); _streamLineStartChar.Clear();
            _streamScrolled = 0; _streamStartChar=0;
            _streamAtEnd = false;
            _streamAppendLine = -1; _streamAppendOffset = 0; _streamNeedGap = false;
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
        /// Adds a segment's line index and its pixel range; unlike AppendNextChar it adds no
        /// character offset.
        /// </summary>
        private void AppendStreamTracking(int lineIndex, double oldWidth, double newWidth)
        {
            _streamLineIdx.Add(lineIndex);
            _streamStarts.Add(oldWidth);
            _streamEnds.Add(newWidth);
        }

        /// <summary>速读结束时把光标定位到视口顶部那一行——有声阅读从那一行继续，而不是回到启动行。</summary>
        private void SyncCursorToStream()
        {
            // The visible left edge is taken as one viewport width before the end of the stream,
            // then converted to characters using the average character width. Example: stream 2000
            // px over 500 characters (4 px each) with Width 510 gives a viewport of 500, a left
            // edge of 1500 px and target character 375; the last segment starting at or before
            // character 375 becomes the cursor. If the index and start lists differ in length,
            // nothing changes.
            if (_mod != 0 || _streamLineIdx.Count == 0) return;
            if (_streamLineStartChar.Count != _streamLineIdx.Count) return;
            double content = MeasureTextWidth(_streamText ?? "");
            double vpRight = Math.Max(1, Width - 10);
            double vpL = content - vpRight; if (vpL < 0) vpL = 0;
            double total = (_streamText ?? "").Length;
            double perChar = content / Math.Max(1, total);
            int targetChar = perChar > 0.1 ? (int)Math.Round(vpL / perChar) : 0;
            if (targetChar < 0) targetChar = 0;
            // 逐行扫描：取起点字符不超过目标字符的最后一行
            int bestIdx = 0;
            for (int k = 0; k < _streamLineStartChar.Count; k++) {
                if (_streamLineStartChar[k] > targetChar) break;
                bestIdx = k;
            }
            _currentLine = _streamLineIdx[bestIdx];
            ReadLine(appendFlag: false);      // 设好 _currentLine 后让朗读预取 / 段距状态与单行重置一致
            InitStreamTracking();             // 再重新锁定 stream（流从下一轮 AppendNextChar 才开始追加剩余文本）
        }

        /// <summary>
        /// Measures with the lblInfo typeface, the configured font size and the window DPI, so
        /// widths match what the label draws. Empty text gives 0; on error it estimates length ×
        /// font size, e.g. 10 characters at 18 give 180.
        /// </summary>
        private double MeasureTextWidth(string text)
        {
            if (string.IsNullOrEmpty(text)) return 0;
            try
            {
                var typeFace = new System.Windows.Media.Typeface(lblInfo.FontFamily, lblInfo.FontStyle, lblInfo.FontWeight, lblInfo.FontStretch);
                var formattedText = new System.Windows.Media.FormattedText(
                    text,
                    System.Globalization.CultureInfo.CurrentCulture,
                    System.Windows.FlowDirection.LeftToRight,
                    typeFace,
                    CfgFontSize > 0 ? CfgFontSize : lblInfo.FontSize,
                    lblInfo.Foreground,
                    System.Windows.Media.VisualTreeHelper.GetDpi(this).PixelsPerDip);
                return formattedText.Width;
            }
            catch { return text.Length * (CfgFontSize > 0 ? CfgFontSize : 18); }
        }

        /// <summary>
        /// Only single-line mode marks link lines with an underline and the URL as tooltip; the
        /// else branch clears both.
        /// </summary>
        private void UpdateLinkInfo()
        {
            if (_currentLineInfo.Type == LineType.Link && _mod == 0)
            {
                lblInfo.ToolTip = _currentLineInfo.Url;
                lblInfo.TextDecorations = TextDecorations.Underline;
            }
            else
            {
                lblInfo.ToolTip = null;
                lblInfo.TextDecorations = null;
            }
        }

        /// <summary>
        /// Joins with a tab and keeps _streamText equal to the label text.
        /// </summary>
        private void AppendContent(string txt)
        {
            lblInfo.Text = lblInfo.Text + "\t" + txt;
            _streamText = lblInfo.Text;
        }

        /// <summary>
        /// Clears _goFlag and _currentLineInfo, which halts auto-scroll and focus mode and stops
        /// SaveStreamPosition-based tracking from using a real line. In multi-line mode every block
        /// is cleared and the message goes into the first one.
        /// </summary>
        private void SetMsg(string msg)
        {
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
                ClearMutContent();
                tbMut0.Text = msg;
            }
        }

        /// <summary>
        /// A WheelSpeed below 2 is replaced by 1.6 × font size, so 0 with font 20 gives 32 px; the
        /// result is capped at 120.
        /// </summary>
        private int ContinuousStep()
        {
            int s = CfgWheelSpeed;
            if (s < 2) s = (int)Math.Round((CfgFontSize > 0 ? CfgFontSize : 18) * 1.6);
            if (s < 2) s = 6;
            if (s > 120) s = 120;
            return s;
        }

        /// <summary>
        /// Pixels per auto-scroll tick; together with the timer interval it sets the scroll speed.
        /// </summary>
        private static int AutoScrollStep() { return 4; }

        /// <summary>从 line 起向后累加最多 12 个非空行的宽度，达到一屏宽即停，快速估算"剩余能否铺满"。</summary>
        private double RemainingWidthFrom(int line)
        {
            // Stops after 12 non-empty lines or once the total reaches the window width, so the
            // cost stays bounded on long files. Any error gives 0.
            try
            {
                double w = 0; int c = 0;
                for (int i = line; i < _fileLines.Length && c < 12; i++)
                {
                    string t = (_fileLines[i] ?? "").Trim();
                    if (t.Length == 0) continue;
                    w += MeasureTextWidth(t); c++;
                    if (w >= Width) break;
                }
                return w;
            }
            catch { return 0; }
        }

        // 把 stream 滚的当前水平偏移反算成"书的哪一行 + 行内多少像素"写回续读位置：
        // 退出程序后下次打开同一本，OpenText 会恢复到接近当前阅读位置。
        private void SaveStreamPosition(){
            // Runs after every scroll step. The visible left edge is −Margin.Left; the code picks
            // the last segment whose starting pixel is at or before that edge. Example: margin
            // −350 and a segment starting at 300 px give that segment's line with an offset of 50
            // px.
            try{
                if(_currentFile==null||_fileLines==null)return;
                int n=Math.Min(_streamLineIdx.Count,_streamLineStartChar.Count);
                if(n<=0)return;
                // At rest the margin is +5, which would give −5, so it is clamped to 0.
                double vpL=(-lblInfo.Margin.Left); if(vpL<0)vpL=0;
                int lineI=_streamLineIdx[0]; double at=0;
                for(int k=0;k<n;k++){
                    int cs=_streamLineStartChar[k]; if(cs<0||cs>(_streamText??"").Length)continue;
                    double w=MeasureTextWidth(cs<=0?"":(_streamText??"").Substring(0,cs));
                    if(w>vpL)break; lineI=_streamLineIdx[k]; at=w;
                }
                if(lineI<0)lineI=0; if(lineI>=_fileLines.Length)lineI=_fileLines.Length-1;
                // 屏宽修正：若"从 lineI 到文件尾"不足一屏宽，再往前回几行让屏尾铺满
                int back=0;while(back<8&&lineI-back>0&&RemainingWidthFrom(lineI-back)<Width*0.95)back++;int saveLine=lineI-back;
                if(saveLine<0)saveLine=0;
                // The cursor keeps the found line, while history may get an earlier line from the
                // correction above.
                _currentLine=lineI; _currentLineInfo=new LineInfo(GetLineData(lineI), lineI);
                _store.UpdateTxtHistory(_currentFile, saveLine);
                // The saved pixel offset is measured from the start of the found line, not from
                // the history line.
                int sc=(int)Math.Round(vpL-at); if(sc<0)sc=0;
                try{_store.SetKey("Zhijie.ReadPos", _currentFile, sc.ToString());}catch{}
            }catch{}
        }

        /// <summary>由调用方进入一次连续横滚 step 像素；向左滚动，文本填满后继续向后拼接行。</summary>
        private void AdvanceContinuous() { AdvanceContinuous(ContinuousStep()); }

        /// <summary>
        /// Moves the text left by step, saves the position, then appends characters until the
        /// text's right end reaches Width − 5, at most 40 appends per call. When the file runs out,
        /// _streamAtEnd is set and later calls return at once until a backward move clears it.
        /// </summary>
        private void AdvanceContinuous(int step)
        {
            if (_fileLines == null) return;
            // 横滚前先检查阅读权限
        if (!EnsureReadable()) return;
            if (_streamAtEnd) return;  // 已滚到头：不再继续追加

            lblInfo.Margin = new Thickness(lblInfo.Margin.Left - step, 5, 0, 0);
            _streamScrolled += step;
            SaveStreamPosition();

            double strokeRight = lblInfo.Margin.Left + MeasureTextWidth(_streamText);
            double viewRight = Width - 5;
            // Each append adds one character and re-measures the whole stream; 40 covers steps up
            // to about 40 narrow characters of width.
            int safety = 0;
            while (strokeRight < viewRight && safety++ < 40)
            {
                if (!AppendNextChar())
                {
                    _streamAtEnd = true;
                    return;
                }
                strokeRight = lblInfo.Margin.Left + MeasureTextWidth(_streamText);
            }
        }

        /// <summary>逐字符向 stream 末尾补文本；行与行之间插入一段空隙，并记录每行的起点。</summary>
        private bool AppendNextChar()
        {
            // Adds exactly one character per true result. The first call starts a segment at
            // _currentLine + 1 and records its start character and start width. A gap is inserted
            // before each new line's first character, and empty lines are skipped. After 200
            // attempts without a character, or at end of file, it returns false, which
            // AdvanceContinuous treats as the end.
            for (int attempts = 0; attempts < 200; attempts++)
            {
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
                var li = new LineInfo(GetLineData(_streamAppendLine), _streamAppendLine);
                // The range check also covers _streamAppendLine reaching the end, since
                // GetLineData returns null there.
                if (li.Type == LineType.Empty || _streamAppendLine >= _fileLines.Length)
                {
                    // 空行跳过，继续向后扫，直到文件末尾
                    _streamAppendLine++;
                    _streamAppendOffset = 0;
                    if (_streamAppendLine >= _fileLines.Length) return false;
                    continue;
                }
                string txt = li.GetTxt() ?? "";
                if (_streamAppendOffset >= txt.Length)
                {
                    _streamAppendLine++;
                    _streamAppendOffset = 0;
                    _streamNeedGap = true;
                    if (_streamAppendLine >= _fileLines.Length) return false;
                    _streamLineIdx.Add(_streamAppendLine);
                    // The recorded start lies before the gap spaces, which are added on the next
                    // pass.
                    _streamLineStartChar.Add((_streamText ?? "").Length);   // stream 当前长度即下一行起点
                    _streamStarts.Add(MeasureTextWidth(_streamText ?? ""));
                    continue;
                }
                char ch = txt[_streamAppendOffset];
                _streamText += ch;
                _streamAppendOffset++;
                lblInfo.Text = _streamText;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Shifts lblInfo left by speed while its right edge is beyond Width − panThreshold.
        /// Otherwise it advances the cursor through ReadLine(true), which keeps the label text.
        /// After more than 9 appends with the earlier text fully off to the left, or after more
        /// than 19 in any case, it moves the margin right by the earlier width and resets the text
        /// to the current line.
        /// </summary>
        private void MoveRight(bool confirm, int speed = 30, double panThreshold = 125)
        {
            if (lblInfo.Margin.Left + lblInfo.ActualWidth > Width - panThreshold)
            {
                lblInfo.Margin = new Thickness(lblInfo.Margin.Left - speed, 5, 0, 0);
                return;
            }
            else if ((lblInfo.Margin.Left + _lastWidth < 0 && _appendCount > 9) || _appendCount > 19)
            {
                // 行已滑出视口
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

        // ---------------- 多行模式 ----------------

        private void ClearMutContent()
        {
            // Empties every block and _mutLines and resets the page scroll, so BindTbMut can
            // rebuild the page in order.
            foreach (var c in spMut.Children)
            {
                if (c is TextBlock tb) { tb.Text = ""; tb.Margin = new Thickness(0); }
            }
            spMut.Margin = new Thickness(5, 5, 5, 5);
            _spMutPy = 0;
            _mutLines.Clear();
        }

        /// <summary>逐字测量宽度的换行算法，返回折行后的行数。</summary>
        private int FormatTbMutText(string text, Typeface typeFace, double fontSize, int width, int textLine, ref string fText)
        {
            // Grows a prefix one character at a time and measures it. When the prefix gets wider
            // than width, it breaks before the new character, adds "\r\n" and recurses on the rest
            // with textLine + 1. Example: if 10 characters fit, 25 characters give 3 rows. A
            // single character wider than width stays on its own row because of i > 0, and empty
            // text gives 1 row.
            string tmpText = "";
            for (int i = 0; i < text.Length; i++)
            {
                tmpText += text[i];
                var ft = new System.Windows.Media.FormattedText(tmpText, System.Globalization.CultureInfo.CurrentUICulture,
                    System.Windows.FlowDirection.LeftToRight, typeFace, fontSize, System.Windows.Media.Brushes.Black);
                if (ft.Width > width && i > 0)
                {
                    fText += text.Substring(0, i) + "\r\n";
                    return FormatTbMutText(text.Substring(i), typeFace, fontSize, width, textLine + 1, ref fText);
                }
            }
            fText += tmpText + "\r\n";
            return textLine + 1;
        }

        /// <summary>
        /// Empty lines only get their decoration cleared and are not added to _mutLines, so paging
        /// counts only text lines. DisplayText drops the trailing line break from the wrapping
        /// routine, and TextLine stores the row count that paging sums.
        /// </summary>
        private void BindTbMut(TextBlock tb, LineInfo li)
        {
            tb.DataContext = li;
            if (li.Type == LineType.Empty)
            {
                tb.ToolTip = null;
                tb.TextDecorations = null;
                return;
            }
            else if (li.Type == LineType.Link)
            {
                tb.ToolTip = li.Url;
                tb.TextDecorations = TextDecorations.Underline;
            }
            else
            {
                tb.ToolTip = null;
                tb.TextDecorations = null;
            }
            int textLine;
            li.DisplayText = MeasureDisplay(li, out textLine).TrimEnd();
            li.TextLine = textLine;
            tb.Text = li.DisplayText;
            // SectionSpace 段距：在段落底部追加 0.6×行高，多行页易读
            if (CfgSectionSpace > 0 && IsParagraphBreak(li.LineIndex))
                tb.Margin = new Thickness(0, 0, 0, _mutHeight * 0.6);
            else
                tb.Margin = new Thickness(0);
            _mutLines.Add(li);
        }

        /// <summary>当前行是否段落结尾(下一行为空或越界)。多行模式专用。</summary>
        private bool IsParagraphBreak(int lineIndex)
        {
            // The last line of the file counts as a paragraph end.
            if (_fileLines == null) return false;
            if (lineIndex + 1 >= _fileLines.Length) return true;
            return (_fileLines[lineIndex + 1] ?? "").Trim().Length == 0;
        }

        /// <summary>
        /// tbMut0 shows the current line; tbMut1, tbMut2 and so on get the following non-empty
        /// lines until their row total reaches _mutLineCnt, the file ends, or 49 extra blocks are
        /// used. Example: page 5 with following lines of 2, 2 and 2 rows binds three lines and
        /// stops at 6 rows. Extra rows are bound so that scrolling inside the first line still
        /// fills the page.
        /// </summary>
        private void BindMutLineData()
        {
            _goFlag = true;
            _currentLineInfo = GetActCurrentLine();  // 向后找有内容的行(起点空行会被跳过)
            _currentLine = _currentLineInfo.LineIndex;
            if (_currentLineInfo.Type == LineType.Empty)
            {
                SetMsg(">>> 本次阅读已经结束 <<<");
                return;
            }
            ClearMutContent();
            BindTbMut(tbMut0, _currentLineInfo);

            int contentCnt = 0;
            int peek = _currentLine;    // 预取游标：经 GetNextLine 严格向后推进，不动行号
            for (int i = 1; i < 50; i++)
            {
                if (contentCnt >= _mutLineCnt)
                    break;
                var cTb = FindName("tbMut" + i) as TextBlock;
                var liNext = GetNextLine(peek);
                peek = liNext.LineIndex;
                if (liNext.Type == LineType.Empty)
                    break;
                BindTbMut(cTb, liNext);
                contentCnt += liNext.TextLine;
            }

            if (_autoMod == 2)
                SpeakCurrent();
        }

        /// <summary>
        /// Wraps with the spMut width, or Width − 20 before layout has sized the panel; the indent
        /// is part of the text being wrapped.
        /// </summary>
        private string MeasureDisplay(LineInfo li, out int textLine)
        {
            var typeFace = new System.Windows.Media.Typeface(tbMut0.FontFamily, tbMut0.FontStyle, tbMut0.FontWeight, tbMut0.FontStretch);
            int frameWidth = (int)spMut.ActualWidth;
            if (frameWidth <= 10) frameWidth = (int)Width - 20;
            string disp = "";
            textLine = FormatTbMutText(_indentText + li.Txt, typeFace, tbMut0.FontSize, frameWidth, 0, ref disp);
            return disp;
        }

        private void MultPageUp()
        {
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

            int cntLine = 0;
            int beginLine = -1;
            int lenStep = 0;
            int cur = _currentLine;
            while (cur > 0)
            {
                var liLast = GetLastLine(cur);
                if (liLast.Type == LineType.Empty) break;
                int h;
                MeasureDisplay(liLast, out h);
                cntLine += h;
                if (cntLine + _spMutPy >= _mutLineCnt)
                {
                    beginLine = liLast.LineIndex;
                    lenStep = cntLine + _spMutPy - _mutLineCnt;
                    break;
                }
                cur = liLast.LineIndex;
            }

            if (beginLine != -1)
            {
                if (_currentLine != beginLine)
                {
                    _currentLine = beginLine;
                    ReadLine(false);
                }
                _spMutPy = lenStep;
                // Negative top margin hides the scrolled rows: 1 row at 26 px gives a margin of
                // −21.
                spMut.Margin = new Thickness(5, 5 - _spMutPy * _mutHeight, 5, 5);
            }
            else
            {
                _currentLine = 0;
                ReadLine(false);
            }
        }

        /// <summary>
        /// Sums the rows of the bound lines until they cover page + offset. An exact fit starts the
        /// next page at the following line, and ReadLine then skips blanks. An overshoot starts at
        /// that line, scrolled past the rows already seen. Example: page 5, offset 0, rows 2, 2, 3:
        /// totals 2, 4, 7, so the page starts at the third line with lenStep 3 − 2 = 1. If the
        /// bound lines never reach a page, nothing moves.
        /// </summary>
        private void MultPageDown()
        {
            int cntLine = 0;
            int beginLine = -1;
            int lenStep = 0;
            for (int i = 0; i < _mutLines.Count; i++)
            {
                var li = _mutLines[i];
                cntLine += li.TextLine;
                if (cntLine == _mutLineCnt + _spMutPy)
                {
                    beginLine = li.LineIndex + 1;
                    break;
                }
                if (cntLine > _mutLineCnt + _spMutPy)
                {
                    beginLine = li.LineIndex;
                    lenStep = li.TextLine - (cntLine - _mutLineCnt - _spMutPy);
                    break;
                }
            }
            if (beginLine != -1)
            {
                if (_currentLine != beginLine)
                {
                    _currentLine = beginLine;
                    ReadLine(false);
                }
                _spMutPy = lenStep;
                spMut.Margin = new Thickness(5, 5 - _spMutPy * _mutHeight, 5, 5);
            }
        }

        /// <summary>
        /// Scrolls one row inside the first line while it has rows left below, otherwise moves to
        /// the next line, where ClearMutContent resets the offset. Example: a 3-row first line
        /// steps the offset 0 → 1 → 2, then moves on.
        /// </summary>
        private void MultMoveDown()
        {
            if (!EnsureReadable()) return;
            if (_mutLines.Count > 0 && _mutLines[0].TextLine > _spMutPy + 1)
            {
                _spMutPy++;
                spMut.Margin = new Thickness(5, 5 - _spMutPy * _mutHeight, 5, 5);
            }
            else
            {
                _currentLine++;
                ReadLine(false);
            }
        }

        /// <summary>
        /// At offset 0 it jumps to the start of the previous non-empty line, so that line is shown
        /// from its first row.
        /// </summary>
        private void MultMoveUp()
        {
            if (_spMutPy > 0)
            {
                _spMutPy--;
                spMut.Margin = new Thickness(5, 5 - _spMutPy * _mutHeight, 5, 5);
            }
            else
            {
                var li = GetLastLine(_currentLine);
                if (li.Type == LineType.Empty) return;
                _currentLine = li.LineIndex;
                BindMutLineData();
            }
        }

        // ---------------- 自动阅读 ----------------

                private void AutoReadCycle(object sender, EventArgs e)
        {
            // Runs on every timer tick but only acts during auto-scroll in single-line mode while
            // text is shown. It marks activity so the idle checks do not fire while scrolling, and
            // logs exceptions so the timer keeps running.
            try {
                // 仅单行模式
                if (_autoMod == 1 && _mod == 0 && _goFlag)
                {
                    FormActive();
                    AdvanceContinuous(AutoScrollStep());
                }
            }
            catch (Exception ex) { Util.AddLog("autoRead: " + ex.Message); }
        }

        private void FormActive() { _lastActive = DateTime.Now; }

        // ---------------- 窗口事件 ----------------

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Runs once the window is shown: window frame, optional screen-capture exclusion,
            // idle-check thread, command lists, bookmarks, then the starting mode. With no file
            // yet, ReadLine returns at once in multi-line mode, while single-line mode shows the
            // welcome hint.
            _hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
            ApplyWindowChrome();
            if (_cfg.ScreenProtect == 1) {
                try { SetWindowDisplayAffinity(_hwnd, 0x1); } catch { }
            }
            StartActiveCheck();
            BuildCommands();
            BuildInkMenu();
            LoadBookmarks();
            ApplyChromeMode();
            if (_mod == 1) SwitchToMulti(false); else SetMsg("智捷阅读　·　右键出菜单　·　F1 速查　·　拖入 txt/epub/mobi 直接阅读");
            UpdateProgress();
        }

        /// <summary>
        /// Saves size and mode, hides and disposes the tray icon, then ends the whole process,
        /// including the background threads.
        /// </summary>
        private void Window_Closed(object sender, EventArgs e)
        {
            SaveSettingsInt("Style", "Width", (int)Width);
            SaveSettingsInt("Style", "Height", _thisHeight > 0 ? _thisHeight : (int)Height);
            SaveSettingsInt("Sys", "Mod", _mod);
            try { _nIcon.Visible = false; _nIcon.Dispose(); } catch { }
            Environment.Exit(0);
        }

        /// <summary>
        /// Compared against the lowercased extension, so ".TXT" is accepted too.
        /// </summary>
        private static readonly string[] DropExts = new[] { ".txt", ".epub", ".mobi", ".config" };

        /// <summary>
        /// Escape closes an open menu first. Nothing else works without a file, and while focus
        /// mode hides the text the first key only brings it back. Configured keys are checked
        /// alongside the arrow keys.
        /// </summary>
        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            if (_inkOpen && e.Key == Key.Escape) { CloseInkMenu(); return; }
            if (string.IsNullOrEmpty(_currentFile)) return;
            FormActive();
            if (_focusOn) { ExitFocus(); return; }
            if (_mod == 0)
            {
                // 兼容方向键 + 自定义键位配置（KeyUp/KeyDown/Left/Right）。PgUp/PgDn 已由 Window 级
                // PreviewKeyDown 接管，KeyDown 这里只处理方向键/Esc。
                if (e.Key == Key.Right || IsCfgKey(e.Key, _cfg.KeyRight)) { StopAuto(); AdvanceContinuous(); }
                else if (e.Key == Key.Left || IsCfgKey(e.Key, _cfg.KeyLeft))
                {
                    StopAuto();
                    if (lblInfo.Margin.Left < 5)
                        lblInfo.Margin = new Thickness(lblInfo.Margin.Left + 30, 5, 0, 0);
                }
                else if (e.Key == Key.Down || IsCfgKey(e.Key, _cfg.KeyDown)) { StopAuto(); OnKeyDown(); }
                else if (e.Key == Key.Up || IsCfgKey(e.Key, _cfg.KeyUp)) { StopAuto(); OnKeyUp(); }
                else if (e.Key == Key.Escape) { StopAuto(); StopSpeak(); }
            }
            else
            {
                // PageDown (Key.Next) and PageUp (Key.Prior) move one row here; they reach this
                // handler only when PreviewKeyDown has not already taken them as the configured
                // page keys.
                if (e.Key == Key.Down || e.Key == Key.Next || IsCfgKey(e.Key, _cfg.KeyDown)) { StopAuto(); MultMoveDown(); }
                else if (e.Key == Key.Up || e.Key == Key.Prior || IsCfgKey(e.Key, _cfg.KeyUp)) { StopAuto(); MultMoveUp(); }
            }
        }

        /// <summary>在 Window 预览阶段拦截翻页键，不让内部 ScrollViewer 抢 PgUp/PgDown。
        /// Handled=true 后 KeyDown 不会再触发。
        /// F2=书签 / F1=速查 始终可用。</summary>
        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Configured page keys are checked before anything else, so they work even when the
            // menu is open. In single-line mode PageDown acts like Down, moving to the next line.
            if (_cfg != null && IsCfgKey(e.Key, _cfg.KeyPageUp))
            {
                if (_mod == 1) MultPageUp(); else ReadLineUp();
                e.Handled = true;
                return;
            }
            if (_cfg != null && IsCfgKey(e.Key, _cfg.KeyPageDown))
            {
                if (_mod == 1) MultPageDown(); else OnKeyDown();
                e.Handled = true;
                return;
            }
            if (e.Key == Key.F2) { ShowBookmarks(); e.Handled = true; return; }
            if (e.Key == Key.F1) { ShowShortcutHelp(); e.Handled = true; return; }
            // `?` 符号键(无修饰键)=快捷键速查。Oem2 在 US 布局恒=`?`。
            if (Keyboard.Modifiers == ModifierKeys.None && e.Key == Key.Oem2) { ShowShortcutHelp(); e.Handled = true; return; }
            // 跳转行 / 跳转关键字 / 章节跳转 / 全文搜索 在右键命令菜单里
        }

        /// <summary>
        /// Stops auto-scroll before moving, so the timer does not scroll past the line just shown.
        /// </summary>
        private void OnKeyDown()
        {
            if (!EnsureReadable()) return;
            StopAuto();
            AdvanceLineForward();
        }

        /// <summary>
        /// With wrap on and the line running past the right edge, the text moves left by one window
        /// width minus two characters, so a strip of text repeats on the next screen. Example:
        /// Width 500 and font 18 shift it 464 px. Otherwise the cursor moves to the next line.
        /// </summary>
        private void AdvanceLineForward()
        {
            if (!EnsureReadable()) return;
            if (string.IsNullOrEmpty(_currentFile) || _fileLines == null) return;
            // 折行模式：当前行右沿超出窗宽时先整屏左移
            if (CfgWarp > 0 && lblInfo.Margin.Left + lblInfo.ActualWidth > Width)
            {
                lblInfo.Margin = new Thickness(lblInfo.Margin.Left - Width + CfgFontSize * 2, 5, 0, 0);
            }
            else
            {
                _rightNext = false;
                _currentLine++;
                ReadLine(false);
                if (_currentFile != null) _store.UpdateTxtHistory(_currentFile, _currentLine);
            }
        }

        /// <summary>
        /// With wrap on, moves back by the same amount, snapping to the 5 px padding when a full
        /// step would pass it. At the padding it falls through to the previous line.
        /// </summary>
        private void OnKeyUp()
        {
            StopAuto();
            if (CfgWarp > 0) { // 折行模式：整屏右移回退
                if (lblInfo.Margin.Left < 5)
                {
                    if (lblInfo.Margin.Left + Width - CfgFontSize * 2 < 5) lblInfo.Margin = new Thickness(lblInfo.Margin.Left + Width - CfgFontSize * 2, 5, 0, 0);
                    else { lblInfo.Margin = new Thickness(5, 5, 0, 0); }
                    return;
                }
            }
            _streamAtEnd = false;
            if (_currentLine > 0) ReadLineUp();
        }

        /// <summary>PreviewMouseWheel:在 Window 先处理滚轮并 Handled=true，不再被任何内层 ScrollViewer 消费。</summary>
        private void Window_PreviewMouseWheel(object sender, MouseWheelEventArgs e) {
            // Setting Handled after the shared handler stops inner controls from also scrolling.
            Window_MouseWheel(sender, e);
            e.Handled = true;
        }

        /// <summary>
        /// Single-line mode: wheel up moves the text right by ContinuousStep, and once it reaches
        /// the padding it snaps to 5 and goes to the previous line; wheel down scrolls forward.
        /// Multi-line mode: MouseWheelFlag &gt; 0 pages, otherwise it moves one row.
        /// </summary>
        private void Window_MouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (_inkOpen) return;          // 菜单打开时不处理滚轮
            if (string.IsNullOrEmpty(_currentFile)) return;
            FormActive();
            if (_mod == 0)
            {
                if (e.Delta > 0)
                {
                    _rightNext = false; _streamAtEnd = false;
                    lblInfo.Margin = new Thickness(lblInfo.Margin.Left + ContinuousStep(), 5, 0, 0);
                    if (lblInfo.Margin.Left >= 5)
                    {
                        lblInfo.Margin = new Thickness(5, 5, 0, 0);
                        if (_currentLine > 0)
                        {
                            ReadLineUp();
                        }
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
                if (_cfg.MouseWheelFlag > 0)
                {
                    if (e.Delta > 0) MultPageUp(); else MultPageDown();
                }
                else
                {
                    if (e.Delta > 0)
                    {
                        if (_currentLine > 0 || _spMutPy > 0) MultMoveUp();
                    }
                    else MultMoveDown();
                }
            }
        }

        /// <summary>
        /// DragMove returns only when the button is released, so edge snapping works on the final
        /// position; errors from DragMove are ignored.
        /// </summary>
        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (_inkOpen) { CloseInkMenu(); return; }
            try { DragMove(); } catch { }
            TrySnapToEdge();
        }

        /// <summary>
        /// The shield behind the menu catches clicks outside it; group 0 is selected on every open.
        /// </summary>
        private void Window_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            FormActive();
            inkMenu.PlacementTarget = this;
            inkMenu.IsOpen = true;
            _inkOpen = true;
            inkShield.Visibility = Visibility.Visible;
            SelectInkGroup(0);
            e.Handled = true;
        }

        private void InkShield_MouseDown(object sender, MouseButtonEventArgs e)
        {
            CloseInkMenu();
            e.Handled = true;
        }

        /// <summary>
        /// Stops scrolling and speech before hiding, so nothing plays while the window is hidden;
        /// the tray or the hotkey brings it back.
        /// </summary>
        private void Window_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            StopAuto(); StopSpeak(); Hide();
        }

        /// <summary>
        /// Recomputes the row count from the live height: 280 / 26 gives 10 rows. Snapping to whole
        /// rows happens only in InitModStyle.
        /// </summary>
        private void Window_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (_mod == 1)
            {
                _mutLineCnt = Math.Max(1, (int)Height / _mutHeight);
                _thisHeight = (int)Height;
            }
        }

        /// <summary>
        /// Hides the text only with a tray icon present and nothing playing.
        /// </summary>
        private void Window_MouseLeave(object sender, MouseEventArgs e)
        {
            if (_cfg.HideTextWhenMove == 1 && _cfg.ShowIcon == 1 && _autoMod == 0)
            {
                _hideTextWhenMove = true;
                gdMain.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// ShowTextWhenMoveKey 0 shows the text on any entry; 1, 2 and 3 need Ctrl, Shift or Alt
        /// held; any other value keeps it hidden.
        /// </summary>
        private void Window_MouseEnter(object sender, MouseEventArgs e)
        {
            FormActive();
            if (!_hideTextWhenMove) return;
            bool show = false;
            var mods = System.Windows.Forms.Control.ModifierKeys;
            switch (_cfg.ShowTextWhenMoveKey)
            {
                case 0: show = true; break;
                case 1: show = (mods & System.Windows.Forms.Keys.Control) == System.Windows.Forms.Keys.Control; break;
                case 2: show = (mods & System.Windows.Forms.Keys.Shift) == System.Windows.Forms.Keys.Shift; break;
                case 3: show = (mods & System.Windows.Forms.Keys.Alt) == System.Windows.Forms.Keys.Alt; break;
            }
            if (show) { gdMain.Visibility = Visibility.Visible; _hideTextWhenMove = false; }
        }

        /// <summary>单击当前行文本时记录活动时间，避免被误判为空闲。</summary>
        private void LblInfo_MouseDown(object sender, MouseButtonEventArgs e) { FormActive(); }

        /// <summary>多行模式下单击任一行文字时记录活动时间，避免误判空闲。</summary>
        private void tbMut_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) { FormActive(); }

        // ---------------- 拖放 / 标题栏模式 ----------------

        private void Window_DragOver(object sender, DragEventArgs e)
        {
            // Only the first dragged file decides whether the copy cursor appears.
            e.Effects = DragDropEffects.None;
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                var files = e.Data.GetData(DataFormats.FileDrop) as string[];
                if (files != null && files.Length > 0 && DropExts.Contains(Path.GetExtension(files[0]).ToLowerInvariant()))
                    e.Effects = DragDropEffects.Copy;
            }
            e.Handled = true;
        }

        /// <summary>
        /// Opens the first dropped file with a supported extension, even if earlier files are not
        /// supported.
        /// </summary>
        private void Window_Drop(object sender, DragEventArgs e)
        {
            if (!EnsureReadable()) return;
            if (!e.Data.GetDataPresent(DataFormats.FileDrop)) return;
            var files = e.Data.GetData(DataFormats.FileDrop) as string[];
            if (files == null || files.Length == 0) return;
            string file = files.FirstOrDefault(f => DropExts.Contains(Path.GetExtension(f).ToLowerInvariant()));
            if (file != null) OpenText(file);
        }

        /// <summary>
        /// The progress bar is shown only in multi-line mode.
        /// </summary>
        private void ApplyChromeMode()
        {
            prgRead.Visibility = _mod == 1 ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Has no body; callers get no effect from it.
        /// </summary>
        private void HideChromeNow()
        {
        }

        /// <summary>
        /// Percentage with one decimal: index 49 of 200 lines gives 25.0.
        /// </summary>
        private void UpdateProgress()
        {
            double p = _totalLine > 0 ? Math.Round((_currentLine + 1) * 100.0 / _totalLine, 1) : 0;
            prgRead.Value = p;
        }

        /// <summary>
        /// Chapters are added in line order, so the last one starting at or before the cursor is
        /// the current one; before the first chapter the result is 0.
        /// </summary>
        private int CurrentChapterIndex()
        {
            if (_chapters == null || _chapters.Count == 0) return 0;
            int idx = 0;
            for (int i = 0; i < _chapters.Count; i++)
            {
                if (_chapters[i].Line > _currentLine) break;
                idx = i;
            }
            return idx;
        }

        /// <summary>
        /// The chapter number shown is one-based.
        /// </summary>
        private string CurrentChapterText()
        {
            if (_chapters == null || _chapters.Count == 0) return "";
            var ch = _chapters[CurrentChapterIndex()];
            return "第 " + (CurrentChapterIndex() + 1) + "/" + _chapters.Count + " 章　" + ch.Title;
        }

        /// <summary>
        /// Seconds per line are re-measured only after at least 25 lines and 20 seconds since
        /// opening; otherwise the last estimate stays. Example: 50 lines in 100 s gives 2 s per
        /// line, and 1000 lines left gives 2000 s, shown as 33 minutes. Reading backwards makes
        /// done negative, which leaves the estimate unchanged.
        /// </summary>
        private string EtaText()
        {
            if (_readingStartLine < 0 || _totalLine <= 0) return "";
            // 用本会话实测的"行/秒"做估算；够量才更新
            double sec = (DateTime.Now - _readingSince).TotalSeconds;
            int done = _currentLine - _readingStartLine;
            if (done >= 25 && sec > 20) _secPerLine = sec / done;
            if (_secPerLine <= 0) return "";
            double remain = (_totalLine - _currentLine) * _secPerLine;
            return "剩余约 " + FormatSpan(remain);
        }

        /// <summary>
        /// Under a minute is shown as less than one minute, and minutes are rounded: 5400 s becomes
        /// 90 minutes, shown as 1 hour 30 minutes.
        /// </summary>
        private static string FormatSpan(double seconds)
        {
            if (seconds < 60) return "<1 分钟";
            int min = (int)Math.Round(seconds / 60);
            if (min < 60) return min + " 分钟";
            return (min / 60) + " 小时 " + (min % 60) + " 分";
        }

        // ---------------- 专注模式 ----------------

        private void FocusTick()
        {
            // Starts focus mode only when it is enabled, no menu or dialog is open, the window is
            // visible with text loaded and shown, nothing is playing, and the user has been idle
            // for _focusIdleSec.
            if (!_focusEnabled || _focusOn) return;
            if (_inkOpen || OwnedWindows.Count > 0) return;
            if (Visibility != Visibility.Visible || _readFlag == -1 || !_goFlag) return;
            if (_autoMod != 0) return; // 单行滚动 / 有声阅读中不进入
            if ((DateTime.Now - _lastActive).TotalSeconds < _focusIdleSec) return;
            EnterFocus();
        }

        /// <summary>
        /// Only the text grid is collapsed; window position and size stay the same, and Topmost is
        /// saved for ExitFocus.
        /// </summary>
        private void EnterFocus()
        {
            _focusOn = true;
            _topmostBeforeFocus = Topmost;
            gdMain.Visibility = Visibility.Collapsed;   // 只把文字收起来（窗口仍在，位置/尺寸不变）
        }

        /// <summary>
        /// Returns at once when focus mode is not active, so the menu toggle can call it freely.
        /// </summary>
        private void ExitFocus()
        {
            if (!_focusOn) return;
            _focusOn = false;
            gdMain.Visibility = Visibility.Visible;
            Topmost = _topmostBeforeFocus;
        }

        // ---------------- 右键菜单（inkMenu） ----------------

        private void BuildInkMenu()
        {
            // Handlers are attached only on the first call, guarded by _inkRootsWired, because
            // this method runs after many actions. The groups are rebuilt every time, so toggle
            // labels and enabled flags reflect state at the moment of the call.
            _inkRoots = new[] { inkRoot0, inkRoot1, inkRoot2, inkRoot3, inkRoot4 };
            for (int i = 0; i < _inkRoots.Length; i++)
            {
                int idx = i;
                if (!_inkRootsWired) {
                    _inkRoots[i].Checked += (s, e) => RenderInkGroup(idx);
                    _inkRoots[i].MouseEnter += (s, e) => ShowInkGroup(idx);
                }
            }
            _inkRootsWired = true;

            // 各分组命令
            _inkGroups[0] = ("打开与阅读", new[]{
                Cmd("open","打开文件…",""),
                Cmd("recent","最近阅读…",""),
                Cmd("mod", _mod == 0 ? "切换到多行模式" : "切换到单行模式",""),
                Cmd("search","全文搜索…","", () => _fileLines != null),
            });
            _inkGroups[1] = ("跳转", new[]{
                Cmd("line","跳转行…","", () => _fileLines != null),
                Cmd("word","跳转到关键字…","", () => _fileLines != null),
                Cmd("chapter","跳转到章节…","", () => _chapters.Count > 0),
            });
            _inkGroups[2] = ("书签", new[]{
                Cmd("markadd","为当前行加书签","", () => _fileLines != null),
                Cmd("marklist","书签列表…","F2", () => _marks.Count > 0),
                Cmd("markdel","清空本书书签","", () => _marks.Count > 0),
            });
            _inkGroups[3] = ("窗口", new[]{
                Cmd("top", Topmost ? "取消窗口置顶" : "窗口置顶",""),
                Cmd("boss","隐藏阅读器","Alt+S"),
                Cmd("snap", Int(Get("UI","EdgeSnap","1"))!=0 ? "关闭边缘吸附" : "开启边缘吸附",""),
                Cmd("focus", _focusEnabled ? "关闭专注模式" : "开启专注模式",""),
                Cmd("voice", _autoMod==2 ? "停止朗读" : "有声阅读","Alt+V"),
                Cmd("auto", _autoMod==1 ? "停止滚动" : "滚动播放","Alt+Z"),
            });
            // 系统分组：会员 / 设置 / 速查 / 关于 / 退出
            _inkGroups[4] = ("系统", new[]{
                Cmd("member","会员","", () => Member != null && Member.Enabled),
                Cmd("settings","设置…",""),
                Cmd("help","快捷键速查","F1"),
                Cmd("about","关于智捷阅读",""),
                Cmd("exit","退出",""),
            });
        }

        /// <summary>
        /// The enabled check is run once, here; a null check means enabled.
        /// </summary>
        private CommandItem Cmd(string id, string label, string keys, Func<bool> enabled = null)
        {
            return new CommandItem { Id = id, Label = label, Keys = keys, Enabled = enabled == null || enabled() };
        }

        /// <summary>
        /// Setting IsChecked fires Checked only if the button was not already checked, so
        /// RenderInkGroup is also called directly to redraw in either case.
        /// </summary>
        private void SelectInkGroup(int idx)
        {
            if (_inkRoots == null || idx < 0 || idx >= _inkRoots.Length) return;
            _inkRoots[idx].IsChecked = true;
            RenderInkGroup(idx);
        }

        /// <summary>
        /// Hovering a group button selects it and draws its items.
        /// </summary>
        private void ShowInkGroup(int idx)
        {
            if (!_inkGroups.ContainsKey(idx)) return;
            foreach (var r in _inkRoots) if (r != null) r.IsChecked = (Array.IndexOf(_inkRoots, r) == idx);
            RenderInkGroup(idx);
        }

        /// <summary>
        /// Each item becomes a button whose Tag holds the command; shortcut text follows the label
        /// after a full-width space. Clicking closes the menu before running the command, so
        /// dialogs open with no popup on top.
        /// </summary>
        private void RenderInkGroup(int idx)
        {
            if (!_inkGroups.ContainsKey(idx)) return;
            var g = _inkGroups[idx];
            inkTitle.Text = g.Title;
            inkItems.Children.Clear();
            foreach (var it in g.Items)
            {
                var btn = new Button
                {
                    Content = it.Keys.Length > 0 ? it.Label + "　" + it.Keys : it.Label,
                    Style = (Style)FindResource("InkMenuCmd"),
                    IsEnabled = it.Enabled,
                    Tag = it,
                };
                btn.Click += (s, e) => {
                    var item = (CommandItem)((Button)s).Tag;
                    CloseInkMenu();
                    RunCommand(item.Id);
                };
                inkItems.Children.Add(btn);
            }
        }

        /// <summary>
        /// Does nothing when the menu is already closed.
        /// </summary>
        private void CloseInkMenu()
        {
            if (!_inkOpen && !inkMenu.IsOpen) return;
            inkMenu.IsOpen = false;
            inkShield.Visibility = Visibility.Collapsed;
            _inkOpen = false;
        }

        /// <summary>
        /// A one-shot 180 ms timer is created for each leave event.
        /// </summary>
        private void InkMenu_MouseLeave(object sender, MouseEventArgs e)
        {
            if (!_inkOpen) return;
            // 稍后再判断指针是否仍在菜单内，避免鼠标移向菜单的瞬间误关
            var t = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(180) };
            t.Tick += (s2, e2) => {
                t.Stop();
                if (!_inkOpen) return;
                try {
                    Point p = Mouse.GetPosition(this);
                    if (InkMenuRect().Contains(p)) return;
                } catch { }
                CloseInkMenu();
            };
            t.Start();
        }

        /// <summary>
        /// Bounds of the popup content in window coordinates. Rect.Empty on failure contains no
        /// point, so the menu closes.
        /// </summary>
        private Rect InkMenuRect()
        {
            if (inkMenu.Child == null) return Rect.Empty;
            try { return new Rect(inkMenu.Child.TranslatePoint(new Point(0, 0), this), inkMenu.Child.RenderSize); }
            catch { return Rect.Empty; }
        }

        /// <summary>
        /// Runs before child controls handle the click, so a click outside the menu closes it even
        /// when it lands on another control.
        /// </summary>
        private void Window_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (!_inkOpen) return;
            // 点在菜单内则交给菜单自己的命令；点在菜单外才收起。
            try { if (InkMenuRect().Contains(e.GetPosition(this))) return; } catch { }
            CloseInkMenu();
        }

        /// <summary>
        /// Keeps the flag and shield in step when the popup closes on its own.
        /// </summary>
        private void InkMenu_Closed(object sender, EventArgs e)
        {
            inkShield.Visibility = Visibility.Collapsed;
            _inkOpen = false;
        }

        // ---------------- 命令菜单 ----------------

        private sealed class CommandItem
        {
            /// <summary>
            /// Keys holds shortcut text in the group menu and other key strings in BuildCommands;
            /// Group and Desc are set only by BuildCommands.
            /// </summary>
            public string Id, Group, Label, Keys, Desc;
            public bool Enabled = true;
            public override string ToString() { return Label; }
        }

        /// <summary>
        /// Builds the flat command list with group and description. Toggle labels show the state at
        /// the time of the call, and the list is filled again from scratch on every call.
        /// </summary>
        private void BuildCommands()
        {
            var list = new List<CommandItem>
            {
                new CommandItem { Id="open", Group="阅读", Label="打开文件…", Keys="dk wj open", Desc="选择 txt / epub / mobi" },
                new CommandItem { Id="recent", Group="阅读", Label="最近阅读…", Keys="zj ls yd", Desc="回到上次读到的位置", Enabled = (_store.GetTxtHistory(1).Count > 0 ?1 :1)!=0 },
                new CommandItem { Id="mod", Group="阅读", Label=_mod==0?"切换到多行模式":"切换到单行模式", Keys="dh dx", Desc="单行 / 多行" },
                new CommandItem { Id="line", Group="跳转", Label="跳转行…", Keys="tz h", Desc="输入行号跳转", Enabled=_fileLines!=null },
                new CommandItem { Id="word", Group="跳转", Label="跳转到关键字…", Keys="tz gjz", Desc="从当前行向后查找", Enabled=_fileLines!=null },
                new CommandItem { Id="chapter", Group="跳转", Label="跳转到章节…", Keys="tz zj", Desc="按识别出的章节跳转", Enabled=_chapters.Count>0 },
                new CommandItem { Id="search", Group="跳转", Label="全文搜索…", Keys="qw ss", Desc="在当前文本里查找并跳转", Enabled=_fileLines!=null },
                new CommandItem { Id="markadd", Group="书签", Label="为当前行加书签", Keys="tj bq", Desc="记录当前位置", Enabled=_fileLines!=null },
                new CommandItem { Id="marklist", Group="书签", Label="书签列表…", Keys="lb bq", Desc="跳转到某个书签", Enabled=_marks.Count>0 },
                new CommandItem { Id="markdel", Group="书签", Label="清空本书书签", Keys="qk bq", Desc="删除当前文件的书签", Enabled=_marks.Count>0 },
                new CommandItem { Id="voice", Group="播放", Label=_autoMod==2?"停止朗读":"有声阅读", Keys="ys yd", Desc="朗读当前行，逐词高亮" },
                new CommandItem { Id="auto", Group="播放", Label=_autoMod==1?"停止滚动":"滚动播放", Keys="gd bf", Desc="无声自动前进" },
                new CommandItem { Id="stop", Group="播放", Label="停止播放 / 朗读", Keys="tz bf", Desc="等同 Esc" },
                new CommandItem { Id="top", Group="窗口", Label=Topmost?"取消窗口置顶":"窗口置顶", Keys="ck dz", Desc="始终显示在最前" },
                new CommandItem { Id="boss", Group="窗口", Label="隐藏阅读器（老板键）", Keys="yb lbj", Desc="再按热键恢复" },
                new CommandItem { Id="snap", Group="窗口", Label=Int(Get("UI","EdgeSnap","1"))!=0?"关闭边缘吸附":"开启边缘吸附", Keys="bj xt", Desc="拖动贴边自动吸附" },
                new CommandItem { Id="focus", Group="窗口", Label=_focusEnabled?"关闭专注模式":"开启专注模式", Keys="zz ms", Desc="空闲后隐去内容" },
                new CommandItem { Id="settings", Group="系统", Label="设置…", Keys="sz", Desc="外观 / 阅读 / 交互 / 隐私 / 窗口" },
                new CommandItem { Id="help", Group="系统", Label="快捷键速查", Keys="kjj sc", Desc="所有键位与命令" },
                new CommandItem { Id="about", Group="系统", Label="关于智捷阅读", Keys="gy", Desc="版本与支持格式" },
                new CommandItem { Id="exit", Group="系统", Label="退出", Keys="tc", Desc="关闭阅读器" },
            };
            _commandItems.Clear();
            _commandItems.AddRange(list);
        }

        /// <summary>
        /// Ids match those in BuildInkMenu and BuildCommands; an unknown id does nothing.
        /// </summary>
        private void RunCommand(string id)
        {
            switch (id)
            {
                case "open": OpenFileDialogAndLoad(); break;
                case "recent": ShowRecent(); break;
                case "mod": SwitchMode(); break;
                case "line": JumpToLine(); break;
                case "word": JumpToWord(); break;
                case "chapter": JumpToChapter(); break;
                case "search": DoTextSearch(); break;
                case "markadd": AddBookmark(); break;
                case "marklist": ShowBookmarks(); break;
                case "markdel": ClearBookmarks(); break;
                case "voice": ToggleVoice(); break;
                case "auto": ToggleAuto(); break;
                case "stop": StopAuto(); StopSpeak(); break;
                // The menu is rebuilt so the topmost label flips.
                case "top": Topmost = !Topmost; BuildInkMenu(); break;
                case "boss": Hide(); break;
                case "snap":
                    // EdgeSnap defaults to on (1); the command writes the opposite value back.
                    int sv = Int(Get("UI", "EdgeSnap", "1"));
                    SaveSettingsInt("UI", "EdgeSnap", sv == 0 ? 1 : 0);
                    Util.AddLog("边缘吸附 " + (sv != 0 ? "关闭" : "开启"));
                    break;
                case "focus":
                    _focusEnabled = !_focusEnabled;
                    SaveSettingsInt("UI", "FocusMode", _focusEnabled ? 1 : 0);
                    if (!_focusEnabled) ExitFocus();
                    Util.AddLog("专注模式 " + (_focusEnabled ? "开启" : "关闭"));
                    break;
                case "member": OpenMembership(""); break;
                case "settings": OpenSettings(); break;
                case "help": ShowShortcutHelp(); break;
                case "about": ShowAbout(); break;
                case "exit": Close(); break;
            }
        }

        /// <summary>
        /// Checks reading rights before the dialog, so a blocked user never gets to pick a file.
        /// </summary>
        private void OpenFileDialogAndLoad()
        {
            if (!EnsureReadable()) return;
            FormActive();
            var dlg = new Microsoft.Win32.OpenFileDialog { Filter = "文件|*.txt;*.epub;*.mobi;*.config|所有文件|*.*" };
            if (dlg.ShowDialog() == true) OpenText(dlg.FileName);
        }

        private void SwitchMode()
        {
            SetMode(_mod == 0 ? 1 : 0);
        }

        /// <summary>
        /// Order matters: the layout is swapped, auto-scroll stopped, heights set for the new mode,
        /// the progress bar shown or hidden, the cursor redrawn in the new mode, and finally the
        /// menu relabelled.
        /// </summary>
        private void SetMode(int target)
        {
            _mod = target;
            ApplyModeLayout();
            StopAuto();
            InitModStyle();
            ApplyChromeMode();
            ReadLine(false);
            BuildInkMenu();
        }

        /// <summary>
        /// Hidden rather than Collapsed, so the hidden control keeps its place in the layout.
        /// </summary>
        private void ApplyModeLayout()
        {
            if (_mod == 1)
            {
                // 多行模式：显示 spMut，隐藏 lblInfo
                spMut.Visibility = Visibility.Visible;
                lblInfo.Visibility = Visibility.Hidden;
                lblFocus.Text = "";
                lblLast.Text = "";
            }
            else
            {
                // 单行模式：隐藏 spMut，显示 lblInfo
                spMut.Visibility = Visibility.Hidden;
                lblInfo.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// fromUser is not used; this only calls SetMode(1).
        /// </summary>
        private void SwitchToMulti(bool fromUser)
        {
            SetMode(1);
        }

        private void SwitchToSingle()
        {
            SetMode(0);
        }

        /// <summary>
        /// Input is one-based and the default is the current line + 1. Anything out of range or
        /// cancelled does nothing, and ReadLine may then move past empty lines.
        /// </summary>
        private void JumpToLine()
        {
            if (!EnsureReadable()) return;
            FormActive();
            if (_fileLines == null) return;
            string s = RalbeTra.Dialogs.InkDialog.Ask(this,"跳转行","行号(1-" + _totalLine + ")：",(_currentLine + 1).ToString());
            int n;
            if (int.TryParse(s, out n) && n >= 1 && n <= _totalLine)
            {
                _currentLine = n - 1;
                StopSpeak();
                ReadLine(false);
            }
        }

        /// <summary>
        /// Searches forward from the line after the cursor with a case-sensitive ordinal Contains,
        /// without wrapping to the top. On a hit the cursor stays on that line, while SetMsg
        /// replaces the display with the found text.
        /// </summary>
        private void JumpToWord()
        {
            if (!EnsureReadable()) return;
            FormActive();
            if (_fileLines == null) return;
            string key = RalbeTra.Dialogs.InkDialog.Ask(this,"跳转到关键字","关键字：","");
            if (string.IsNullOrEmpty(key)) return;
            for (int i = _currentLine + 1; i < _fileLines.Length; i++)
            {
                if (_fileLines[i] != null && _fileLines[i].Contains(key))
                {
                    _currentLine = i;
                    StopSpeak();
                    ReadLine(false);
                    SetMsg("【找到】" + _fileLines[i].Trim());
                    return;
                }
            }
            RalbeTra.Dialogs.InkDialog.Info(this,"跳转到关键字","未找到关键字：" + key);
        }

        /// <summary>
        /// Pick returns a one-based choice, and 0 or less means cancel.
        /// </summary>
        private void JumpToChapter()
        {
            if (!EnsureReadable()) return;
            FormActive();
            if (_chapters.Count == 0) return;
            var items = _chapters.Select((c, i) => (i + 1) + ". " + c.Title).ToArray();
            int sel = RalbeTra.Dialogs.InkDialog.Pick(this,"跳转到章节","章节列表：",items);
            if (sel <= 0) return;
            _currentLine = _chapters[sel - 1].Line;
            StopSpeak();
            ReadLine(false);
        }

        /// <summary>
        /// Works only in single-line mode with a file open; turning scrolling on stops speech
        /// first.
        /// </summary>
        private void ToggleAuto()
        {
            if (!EnsureReadable()) return;
            FormActive();
            // 滚动播放仅在已打开文本的单行模式下可用
            if (_mod != 0 || _readFlag != 0) { RalbeTra.Dialogs.InkDialog.Info(this, "滚动播放", "滚动播放仅在已打开文本的单行模式下可用。"); return; }
            if (_autoMod == 1) { _autoMod = 0; }
            else { StopSpeak(); _autoMod = 1; }
            BuildInkMenu();
        }

        /// <summary>
        /// Affects only auto-scroll; speech is stopped separately by StopSpeak.
        /// </summary>
        private void StopAuto()
        {
            if (_autoMod == 1) { _autoMod = 0; _appendCount = 0; _lastWidth = 0; }
        }

        /// <summary>多行模式下，把 _currentLine 对齐到视口顶部可见的那一行——
        /// 否则朗读从滚动前的旧行开始读，跟画面上看到的对不上。</summary>
        private void SyncCursorToViewport()
        {
            // Rows are added line by line until they pass _spMutPy. Example: _spMutPy 3 with lines
            // of 2 and 4 rows gives 2 > 3 false, then 6 > 3, so the second line becomes the
            // cursor.
            if (_mod == 0 || _spMutPy <= 0 || _mutLines.Count == 0) return;
            try {
                int consumed = 0;
                for (int k = 0; k < _mutLines.Count; k++)
                {
                    if (consumed + _mutLines[k].TextLine > _spMutPy)
                    {
                        _currentLine = _mutLines[k].LineIndex;
                        _currentLineInfo = _mutLines[k];
                        return;
                    }
                    consumed += _mutLines[k].TextLine;
                }
            }
            catch (Exception ex) { Util.AddLog("SyncCursorToViewport: " + ex.Message); }
        }

        /// <summary>
        /// Toggles speech; needs a loaded file and ReadMod 1. Starting moves the cursor to the top
        /// of what is on screen, resets the page offset, and sets _autoMod to 2 inside StartSpeak
        /// before ReadLine, so the redraw takes the speech path and begins speaking.
        /// </summary>
        private void ToggleVoice()
    {
            if (!EnsureReadable()) return;
            FormActive();
            if (_readFlag != 0) return;
            if (AppReadMod() != 1) { RalbeTra.Dialogs.InkDialog.Info(this, "有声阅读", "您的系统不支持有声阅读（appSettings.ReadMod 需为 1）。"); return; }
            if (_autoMod == 2) { StopSpeak(); BuildInkMenu(); return; }
            // 先停掉当前滚动/朗读，把光标定位到当前屏顶部行(单行=stream视口顶;多行=视口顶行)
            StopAuto(); StopSpeak();
            if (_mod == 0) SyncCursorToStream(); else SyncCursorToViewport();
            _spMutPy = 0;
            StartSpeak();
            ReadLine(false);
            BuildInkMenu();
        }

    /// <summary>
    /// A missing or non-numeric ReadMod setting counts as 1.
    /// </summary>
    private static int AppReadMod() {
            try { int v; return int.TryParse(System.Configuration.ConfigurationManager.AppSettings["ReadMod"], out v) ? v : 1; }
            catch { return 1; }
        }

        // ---------------- 设置 ----------------

        /// <summary>当前窗口尺寸写回数据库——写回后设置窗里才会带出最新值。</summary>
        private void PersistWindowSize()
        {
            // Height is written only in multi-line mode or when a height is already known.
            _store.SetKey("Zhijie.Style", "Width", ((int)Width).ToString());
            if (_mod == 1 || _thisHeight > 0) _store.SetKey("Zhijie.Style", "Height", (_thisHeight > 0 ? _thisHeight : (int)Height).ToString());
        }

        /// <summary>
        /// Settings are reloaded and applied only when the dialog returns OK.
        /// </summary>
        public void OpenSettings()
        {
            FormActive();
            PersistWindowSize();
            var w = new RalbeTra.Settings.SettingsWindow(_store) { Owner = this };
            if (w.ShowDialog() == true) ReloadAndApplySettings();
        }

        // ---------------- 会员 ----------------
        private MembershipClient Member
        {
            // Created on first use with the same store, so every caller shares one client.
            get
            {
                if (_member == null) _member = new MembershipClient(_store);
                return _member;
            }
        }

        /// <summary>
        /// Also used by EnsureReadable and PromptLoginOnStartup to skip all membership checks.
        /// </summary>
        private bool MembershipEnabled { get { return Member != null && Member.Enabled; } }

        /// <summary>
        /// Modal; the menu is rebuilt afterwards because the member item depends on the client
        /// state.
        /// </summary>
        public void OpenMembership(string notice = "")
        {
            try
            {
                new RalbeTra.Membership.MembershipWindow(_store, notice) { Owner = this }.ShowDialog();
                BuildInkMenu();
            }
            catch (Exception ex) { Util.AddLog("OpenMembership: " + ex.Message); }
        }

        /// <summary>
        /// Prevents a second membership window while one is open.
        /// </summary>
        private bool _openingMembership;
        /// <summary>
        /// Time of the last membership prompt, used for the 3-second pause between prompts.
        /// </summary>
        private DateTime _lastMemberPrompt = DateTime.MinValue;

        /// <summary>
        /// Order of checks: membership off, then cached state, then cached state after a quiet
        /// refresh, then the membership window. Within 3 seconds of a prompt, or while one is open,
        /// the answer is false with no new window. The final result is the cached state after the
        /// window closes.
        /// </summary>
        private bool EnsureReadable()
        {
            if (!MembershipEnabled) return true;
            string reason;
            if (Member.CanReadCached(out reason)) return true;
            // 先静默刷新一次账号状态再判断；仍不可读才弹会员窗
            TryRefreshMeQuiet();
            if (Member.CanReadCached(out reason)) return true;
            DateTime now = DateTime.Now;
            if (_openingMembership) return false;
            // 刚弹过会员窗后 3 秒内的连发（滚轮/空格连击）不再二次弹出
            if ((now - _lastMemberPrompt).TotalSeconds < 3) return false;
            try { _openingMembership = true; _lastMemberPrompt = now; OpenMembership(reason); }
            finally { _openingMembership = false; }
            return Member.CanReadCached(out reason);
        }

        /// <summary>静默重新拉取账号状态并落本地；失败只忽略。</summary>
        private void TryRefreshMeQuiet()
        {
            // Skipped when not logged in; any failure leaves the cached state as it was.
            try { if (!Member.LoggedIn) return; Member.Save(Member.Me()); } catch { }
        }

        /// <summary>
        /// ApiException is ignored without logging; other errors are logged. Either way the cached
        /// state is kept.
        /// </summary>
        private void RefreshMembershipOnStartup()
        {
            if (!MembershipEnabled) return;
            if (!Member.LoggedIn) return;
            try
            {
                var state = Member.Me();
                Member.Save(state);
            }
            catch (ApiException) { }
            catch (Exception ex) { Util.AddLog("RefreshMembership: " + ex.Message); }
        }

        /// <summary>
        /// Only starts speech; when speech is already on it does nothing instead of toggling.
        /// </summary>
        public void OpenVoice()
        {
            if (_autoMod != 2) ToggleVoice();
        }

        /// <summary>
        /// Same steps as the right-click handler, for callers outside the window.
        /// </summary>
        public void OpenInkMenuPublic()
        {
            inkMenu.PlacementTarget = this;
            inkMenu.IsOpen = true;
            _inkOpen = true;
            inkShield.Visibility = Visibility.Visible;
            SelectInkGroup(0);
        }

        private void ShowAbout()
        {
            RalbeTra.Dialogs.InkDialog.Info(this,"关于智捷阅读","智捷阅读　ralbetra\n\n本地阅读：txt / epub / mobi\n单行与多行双模式 · 有声阅读 · 书签 · 全文搜索 · 专注模式\n全部数据保存在程序目录 data 下，不联网、无账号。");
        }

        // ---------------- 书签 ----------------

        private sealed class BookMark
        {
            /// <summary>
            /// Stored as a JSON list per file; Line is zero-based, and Time is text formatted when
            /// the bookmark was added.
            /// </summary>
            public string FilePath { get; set; }
            public int Line { get; set; }
            public string Preview { get; set; }
            public string Time { get; set; }
        }

        // ---- 书签键名：路径大小写/斜杠/相对与绝对写法不同会命中不同键而"书签丢了"。
        // 键名按规范化（大小写不敏感）路径计算，并兜底命中旧键后自动迁移。
        private static string CanonicalPath(string path)
        {
            // Example: "C:\Books\A.TXT\" becomes "c:\books\a.txt". A path GetFullPath cannot
            // handle is returned unchanged.
            if (string.IsNullOrEmpty(path)) return path;
            try { return Path.GetFullPath(path).TrimEnd('\\', '/').ToLowerInvariant(); }
            catch { return path; }
        }
        /// <summary>
        /// "b" followed by Util.GetMD5_16 of the canonical path. The legacy key below hashes the
        /// path exactly as given.
        /// </summary>
        private string BookmarkKey() { return string.IsNullOrEmpty(_currentFile) ? null : "b" + Util.GetMD5_16(CanonicalPath(_currentFile)); }
        private string LegacyBookmarkKey() { return string.IsNullOrEmpty(_currentFile) ? null : "b" + Util.GetMD5_16(_currentFile); }

        /// <summary>
        /// Reads the canonical key first. If it is empty, the legacy key is tried and its value
        /// copied to the canonical key; the legacy value is not deleted. Broken JSON is logged and
        /// leaves an empty list.
        /// </summary>
        private void LoadBookmarks()
        {
            _marks = new List<BookMark>();
            string key = BookmarkKey();
            if (key == null) return;
            string raw = _store.GetKey("Zhijie.Bookmark", key, "");
            string legacy = LegacyBookmarkKey();
            if (string.IsNullOrWhiteSpace(raw) && legacy != null && legacy != key)
            {
                string old = _store.GetKey("Zhijie.Bookmark", legacy, "");
                if (!string.IsNullOrWhiteSpace(old)) { raw = old; try { EngineServices.Current.Log.Log("[bkm] 命中旧键 " + legacy + "，迁移到 " + key); } catch { } try { _store.SetKey("Zhijie.Bookmark", key, old); } catch { } }
            }
            if (string.IsNullOrWhiteSpace(raw)) return;
            try { _marks = Newtonsoft.Json.JsonConvert.DeserializeObject<List<BookMark>>(raw) ?? new List<BookMark>(); }
            catch (Exception ex) { Util.AddLog("LoadBookmarks: " + ex.Message); }
        }

        /// <summary>书签只在明确删除时用空值覆盖；加载/排序等读取链绝不经此写回，
        /// 防止仅切换视图被误判成清空操作。</summary>
        private bool _allowEmptyBookmarkWrite;

        /// <summary>
        /// Refuses to overwrite stored bookmarks with an empty list unless _allowEmptyBookmarkWrite
        /// is set, which only ClearBookmarks does.
        /// </summary>
        private void SaveBookmarks()
        {
            string key = BookmarkKey();
            if (key == null) return;
            if (_marks.Count == 0 && !_allowEmptyBookmarkWrite
                && !string.IsNullOrWhiteSpace(_store.GetKey("Zhijie.Bookmark", key, "")))
            {
                try { EngineServices.Current.Log.Log("[bkm] 阻止用空列表覆盖已有书签 key=" + key); } catch { }
                return;
            }
            try { _store.SetKey("Zhijie.Bookmark", key, Newtonsoft.Json.JsonConvert.SerializeObject(_marks)); }
            catch (Exception ex) { Util.AddLog("SaveBookmarks: " + ex.Message); }
        }

        /// <summary>
        /// Reloads from the store first, so the duplicate check sees what is saved. A blank line
        /// takes its preview from the nearest text within 30 lines after it, then within 30 lines
        /// before it. The preview is cut to 32 characters plus an ellipsis, and the list is kept
        /// sorted by line.
        /// </summary>
        private void AddBookmark()
        {
            if (_fileLines == null) { RalbeTra.Dialogs.InkDialog.Info(this,"书签","请先打开一个文本。"); return; }
            LoadBookmarks();
            // 同一行不重复加
            if (_marks.Any(m => m.Line == _currentLine))
            {
                Util.AddLog("书签：这一行已在书签里");
                BuildInkMenu();
                return;
            }
            // 规整行号到合法范围内
            if (_currentLine < 0) _currentLine = 0;
            if (_currentLine >= _fileLines.Length) _currentLine = _fileLines.Length - 1;
            // 摘要：当前行非空就直接用；空行则先向后找最近的非空行，再向前找
            string preview = (_fileLines[_currentLine] ?? "").Trim();
            if (preview.Length == 0)
            {
                for (int j = _currentLine + 1; j < _fileLines.Length && j <= _currentLine + 30; j++)
                {
                    string l = (_fileLines[j] ?? "").Trim();
                    if (l.Length > 0) { preview = l; break; }
                }
            }
            if (preview.Length == 0)
            {
                for (int j = _currentLine - 1; j >= 0 && j >= _currentLine - 30; j--)
                {
                    string l = (_fileLines[j] ?? "").Trim();
                    if (l.Length > 0) { preview = "（空行，后接）" + l; break; }
                }
            }
            if (preview.Length > 32) preview = preview.Substring(0, 32) + "…";
            _marks.Add(new BookMark
            {
                FilePath = _currentFile,
                Line = _currentLine,
                Preview = preview,
                Time = DateTime.Now.ToString("yyyy-MM-dd HH:mm")
            });
            _marks = _marks.OrderBy(m => m.Line).ToList();
            SaveBookmarks();
            BuildInkMenu();
            Util.AddLog("书签：已添加第 " + (_currentLine + 1) + " 行");
        }

        /// <summary>兜底：为摘要为空的书签回填摘要并落盘，不动行号。</summary>
        private void RepairEmptyPreviews()
        {
            try
            {
                // Repaired previews may be up to 100 characters, longer than the 32 allowed when a
                // bookmark is added.
                if (_fileLines == null || _marks == null || _marks.Count == 0) return;
                bool changed = false;
                foreach (var m in _marks)
                {
                    if (!string.IsNullOrWhiteSpace(m.Preview)) continue;
                    if (m.Line < 0 || m.Line >= _fileLines.Length) continue;
                    string p = (_fileLines[m.Line] ?? "").Trim();
                    if (p.Length == 0)
                    {
                        for (int j = m.Line + 1; j < _fileLines.Length && j <= m.Line + 30; j++)
                        {
                            string l = (_fileLines[j] ?? "").Trim();
                            if (l.Length > 0) { p = l; break; }
                        }
                    }
                    if (p.Length == 0)
                    {
                        for (int j = m.Line - 1; j >= 0 && j >= m.Line - 30; j--)
                        {
                            string l = (_fileLines[j] ?? "").Trim();
                            if (l.Length > 0) { p = "（空行，前接）" + l; break; }
                        }
                    }
                    if (p.Length > 100) p = p.Substring(0, 100) + "…";
                    if (p.Length > 0) { m.Preview = p; changed = true; }
                }
                if (changed) SaveBookmarks();
            }
            catch { }
        }

        /// <summary>
        /// Previews longer than 28 characters are shown as 27 plus an ellipsis. The dialog returns
        /// a one-based row, and 0 or less means cancel.
        /// </summary>
        private void ShowBookmarks()
        {
            LoadBookmarks();
            if (_marks.Count == 0) { RalbeTra.Dialogs.InkDialog.Info(this,"书签","这本书还没有书签。"); return; }
            RepairEmptyPreviews();
            // 双列：行号 + 摘要（超过 28 字截断，空摘要显示占位）+ 时间
            var rows = _marks.Select(m => {
                string p = (m.Preview ?? "").Trim();
                if (p.Length == 0) p = "（此处为空白）";
                if (p.Length > 28) p = p.Substring(0, 27) + "…";
                return new RalbeTra.Dialogs.InkDialog.BookRow { Line = m.Line, Preview = p, Time = m.Time ?? "" };
            }).ToList();
            int idx = RalbeTra.Dialogs.InkDialog.ListTwoColumn(this,"书签","选择要跳转的书签：", rows, 380, 130);
            if (idx <= 0) return;
            _currentLine = _marks[idx - 1].Line;
            StopSpeak();
            ReadLine(false);
        }

        /// <summary>
        /// The empty-write permission is on only around this save, and finally clears it even if
        /// saving throws.
        /// </summary>
        private void ClearBookmarks()
        {
            LoadBookmarks();
            if (_marks.Count == 0) { RalbeTra.Dialogs.InkDialog.Info(this,"书签","这本书还没有书签。"); return; }
            if (!RalbeTra.Dialogs.InkDialog.Confirm(this,"书签","确定要清空当前文件的 " + _marks.Count + " 个书签吗？","清空")) return;
            _marks.Clear();
            _allowEmptyBookmarkWrite = true;
            try { SaveBookmarks(); } finally { _allowEmptyBookmarkWrite = false; }
            Util.AddLog("书签：已清空");
        }

        // ---------------- 最近阅读 ----------------

        private void ShowRecent()
        {
            // Takes up to five history entries and drops missing files, so the picked index refers
            // to this filtered list.
            var list = _store.GetTxtHistory(5).Where(t => File.Exists(t.FilePath)).ToList();
            if (list.Count == 0) { RalbeTra.Dialogs.InkDialog.Info(this,"最近阅读","还没有阅读记录，先打开一个 txt / epub / mobi 文件。"); return; }
            var items = list.Select(t => Path.GetFileNameWithoutExtension(t.FilePath) + "　（第 " + (t.Line + 1) + " 行）").ToArray();
            int idx = RalbeTra.Dialogs.InkDialog.Pick(this,"最近阅读","选择要续读的文件：",items);
            if (idx <= 0) return;
            var t2 = list[idx - 1];
            OpenText(t2.FilePath, t2.Line);
        }

        // ---------------- 全文搜索 ----------------

        private void DoTextSearch()
        {
            // Unlike JumpToWord, searches from the first line and takes the first match anywhere
            // in the file.
            if (!EnsureReadable()) return;
            if (_fileLines == null) { RalbeTra.Dialogs.InkDialog.Info(this,"全文搜索","请先打开一个文本。"); return; }
            string key = RalbeTra.Dialogs.InkDialog.Ask(this,"全文搜索","查找内容：","");
            if (string.IsNullOrEmpty(key)) return;
            int found = -1;
            for (int i = 0; i < _fileLines.Length; i++)
                if (_fileLines[i] != null && _fileLines[i].Contains(key)) { found = i; break; }
            if (found < 0) { RalbeTra.Dialogs.InkDialog.Info(this,"全文搜索","未找到：" + key); return; }
            _currentLine = found;
            StopSpeak();
            ReadLine(false);
            SetMsg("【搜索命中】" + _fileLines[found].Trim());
        }

        // ---------------- 快捷键速查 ----------------

        private void ShowShortcutHelp()
        {
            // Hotkeys are registered again only when the dialog returns OK.
            var w = new RalbeTra.Dialogs.InkKeysWindow(_store) { Owner = this };
            if (w.ShowDialog() == true) RegisterHotKeys();   // 保存后重新注册热键
        }

        /// <summary>
        /// Trims whitespace and the listed punctuation from both ends before the title check.
        /// Example: "## Chapter 1 ##" becomes "Chapter 1". Lines are scanned in order, so chapters
        /// end up sorted by line.
        /// </summary>
        private void BindChapter()
        {
            _chapters.Clear();
            if (_fileLines != null && _readFlag == 0)
            {
                for (int i = 0; i < _fileLines.Length; i++)
                {
                    string t = (_fileLines[i] ?? "").Trim().Trim('#', '<', '>', '.', '\'', '"', ':', ';', '{', '[', ']', '}', '(', ')', '-', '_', '+', '=');
                    if (Util.CheckIsChapterTitle(t, true)) _chapters.Add(new ChapterInfo(i, t));
                }
            }
        }

        /// <summary>
        /// Background thread that checks every 5 seconds; window state is read and changed only
        /// inside Dispatcher.Invoke. After AutoHideMin minutes without activity while text is
        /// shown, the text is replaced by the timeout message. Errors are ignored so the loop keeps
        /// running.
        /// </summary>
        private void StartActiveCheck()
        {
            new Thread(() =>
            {
                while (true)
                {
                    try
                    {
                        if (_cfg != null && _cfg.AutoHideFlag > 0 && _readFlag != -1)
                        {
                            Dispatcher.Invoke(new Action(() =>
                            {
                                if (OwnedWindows.Count == 0 && Visibility == Visibility.Visible && _goFlag)
                                {
                                    if ((DateTime.Now - _lastActive).TotalMinutes >= _cfg.AutoHideMin)
                                    {
                                        SetMsg("[ 超 时 ]");
                                        _goFlag = true;
                                    }
                                }
                            }));
                        }
                    }
                    catch { }
                    Thread.Sleep(5000);
                }
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Return values are ignored, so attributes the system does not support leave the default
        /// frame.
        /// </summary>
        [DllImport("dwmapi.dll", EntryPoint = "DwmSetWindowAttribute")]
        private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int value, int size);

        // SetWindowDisplayAffinity(WDA_MONITOR=1)：窗口内容在截屏 / 录屏中不显示，本机桌面仍可见（ScreenProtect 模式）。
        [DllImport("user32.dll")]
        private static extern uint SetWindowDisplayAffinity(IntPtr hwnd, uint dwAffinity);

        /// <summary>
        /// Needs the handle set in Window_Loaded; errors are logged and the default frame stays.
        /// </summary>
        private void ApplyWindowChrome()
        {
            try
            {
                if (_hwnd == IntPtr.Zero) return;
                // DWMWA_WINDOW_CORNER_PREFERENCE = DWMWCP_DONOTROUND
                int corner = 1;
                DwmSetWindowAttribute(_hwnd, 33, ref corner, 4);
                // DWMWA_BORDER_COLOR = DWMWA_COLOR_NONE
                int border = -2;
                DwmSetWindowAttribute(_hwnd, 34, ref border, 4);
            }
            catch (Exception ex) { Util.AddLog("ApplyWindowChrome: " + ex.Message); }
        }

        // ---------------- 边缘吸附 ----------------

        [StructLayout(LayoutKind.Sequential)]
        private struct RECT { public int Left, Top, Right, Bottom; }

        /// <summary>
        /// The work area arrives in device pixels and is divided by the DPI scale into WPF units:
        /// at 150% a 1920 px right edge becomes 1280. Within 24 units the window snaps, with left
        /// taking precedence over right and top over bottom.
        /// </summary>
        private void TrySnapToEdge()
        {
            if (Int(Get("UI", "EdgeSnap", "1")) == 0) return;
            try
            {
                Win32.RECT wa = default(Win32.RECT);
                if (!Win32.SystemParametersInfo(Win32.SPI_GETWORKAREA, 0, ref wa, 0)) return;
                var dpi = System.Windows.Media.VisualTreeHelper.GetDpi(this);
                double sx = dpi.DpiScaleX <= 0 ? 1 : dpi.DpiScaleX, sy = dpi.DpiScaleY <= 0 ? 1 : dpi.DpiScaleY;
                double waL = wa.Left / sx, waT = wa.Top / sy, waR = wa.Right / sx, waB = wa.Bottom / sy;
                const double snap = 24;
                bool snapped = false;
                if (Math.Abs(Left - waL) <= snap) { Left = waL; snapped = true; }
                else if (Math.Abs(Left + Width - waR) <= snap) { Left = waR - Width; snapped = true; }
                if (Math.Abs(Top - waT) <= snap) { Top = waT; snapped = true; }
                else if (Math.Abs(Top + Height - waB) <= snap) { Top = waB - Height; snapped = true; }
                if (snapped) FormActive();
            }
            catch (Exception ex) { Util.AddLog("TrySnapToEdge: " + ex.Message); }
        }

        // ---------------- 设置应用（OK 后） ----------------

        private void ReloadAndApplySettings()
        {
            // _thisHeight is replaced by the stored height so InitModStyle uses the new value
            // instead of the old live height.
            LoadSettings();
            _thisHeight = _cfg.Height;
            InitStyle();
            ApplyWindowChrome();
            // 标题 / 托盘显隐 / 任务栏 / 窗口图标 都要立刻反映到窗上
            Title = string.IsNullOrWhiteSpace(_cfg.WindowTitle) ? "智捷阅读" : _cfg.WindowTitle.Trim();
            // Tray and taskbar visibility are applied here because the constructor set them only
            // once.
            if (_nIcon != null) _nIcon.Visible = _cfg.ShowIcon > 0;
            ShowInTaskbar = (_cfg.ShowIcon == 0) || (_cfg.HideTaskbar == 0);
            if (!string.IsNullOrEmpty(_cfg.WindowIcoPath) && File.Exists(_cfg.WindowIcoPath)) {
                try { Icon = new System.Windows.Media.Imaging.BitmapImage(new Uri(_cfg.WindowIcoPath)); } catch { }
            }
            // Key changes in settings take effect without a restart.
            RegisterHotKeys();
            ApplyChromeMode();
            BuildInkMenu();
            UpdateProgress();
        }

        /// <summary>键盘过滤：方向键经 KeyDown；PgUp/PgDn 经 Window 级 PreviewKeyDown 拦截。</summary>
        private static bool IsCfgKey(Key key, string cfgLetter)
        {
            // Compares the Key enum name with the configured text, ignoring case, after turning
            // the short names into enum names; a letter such as "j" matches Key.J.
            if (string.IsNullOrEmpty(cfgLetter)) return false;
            string exp = cfgLetter.Trim();
            if (exp.Equals("PgUp", StringComparison.OrdinalIgnoreCase)) exp = "PageUp";
            else if (exp.Equals("PgDn", StringComparison.OrdinalIgnoreCase)) exp = "PageDown";
            else if (exp.Equals("Space", StringComparison.OrdinalIgnoreCase)) exp = "Space";
            return string.Equals(key.ToString(), exp, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Substring checks, so "Ctrl+Alt" gives 0x2 | 0x1 = 0x3; text without known names gives 0,
        /// meaning no modifier.
        /// </summary>
        private static uint ModifierFlag(string mod)
        {
            mod = (mod ?? "").ToLower();
            uint m = 0;
            if (mod.Contains("ctrl")) m |= 0x2;   // MOD_CONTROL
            if (mod.Contains("shift")) m |= 0x4;  // MOD_SHIFT
            if (mod.Contains("alt")) m |= 0x1;    // MOD_ALT
            return m;
        }

        /// <summary>
        /// Uses the first non-space character in upper case. Windows virtual-key codes for letters
        /// and digits equal their upper-case ASCII codes, so "s" gives 0x53. An empty key gives 0,
        /// and RegisterOne then skips it.
        /// </summary>
        private static uint VkOf(string letter)
        {
            if (string.IsNullOrEmpty(letter)) return 0;
            char c = letter.Trim()[0];
            return char.ToUpper(c);
        }

        /// <summary>
        /// All three ids are freed first, so registering again after a settings change does not
        /// fail on ids still held. Each action uses a modifier text (…1) and a key text (…2) from
        /// the settings.
        /// </summary>
        private void RegisterHotKeys()
        {
            if (_hwnd == IntPtr.Zero) return;
            try
            {
                for (int i = 100; i <= 102; i++) UnregisterHotKey(_hwnd, i);
                RegisterOne(100, _cfg.KeyBoss1, _cfg.KeyBoss2);
                RegisterOne(101, _cfg.KeyAuto1, _cfg.KeyAuto2);
                RegisterOne(102, _cfg.KeyVoice1, _cfg.KeyVoice2);
            }
            catch (Exception ex) { Util.AddLog("RegisterHotKeys: " + ex.Message); }
        }

        /// <summary>
        /// A missing key registers nothing. A failed registration, for example when the combination
        /// is already taken, is only logged.
        /// </summary>
        private void RegisterOne(int id, string mod, string key)
        {
            uint vk = VkOf(key);
            if (vk == 0) return;
            uint m = ModifierFlag(mod);
            bool ok = RegisterHotKey(_hwnd, id, m, vk);
            if (!ok) Util.AddLog("RegisterHotKey failed: id=" + id + " mod=" + mod + " key=" + key);
        }

        // ---------------- 有声阅读 ----------------

        // 首次朗读时做一次静音预热
        private bool _speechWarmed;

        /// <summary>
        /// The synthesizer and its handlers are created once and reused. SpeakCompleted moves to
        /// the next line only when speech mode is still on and the speech was not cancelled, so
        /// SpeakAsyncCancelAll never advances the cursor. SpeakProgress splits the current line
        /// around the spoken word. Example: "abcdef" at position 2 with count 2 puts "ab" on the
        /// left, highlights "cd", and shows "cdef" then the following context.
        /// </summary>
        private void StartSpeak()
        {
            if (_speech == null)
            {
                _speech = new SpeechSynthesizer();
                _speech.SetOutputToDefaultAudioDevice();
                _speech.SpeakCompleted += (s2, e2) => Dispatcher.Invoke(new Action(() => {
                    if (_autoMod == 2 && !e2.Cancelled) { _currentLine++; ReadLine(false); }
                }));
                _speech.SpeakProgress += (s2, e2) => Dispatcher.Invoke(new Action(() => {
                    if (_autoMod != 2 || _currentLineInfo == null || string.IsNullOrEmpty(_currentLineInfo.Txt)) return;
                    string full = _currentLineInfo.Txt;
                    int p = Math.Max(0, Math.Min(e2.CharacterPosition, full.Length));
                    int n = Math.Max(0, Math.Min(e2.CharacterCount, full.Length - p));
                    _lastWord = " " + full.Substring(0, p);
                    FillLastWord();
                    lblInfo.Text = full.Substring(p) + " " + _nextWord;
                    lblFocus.Text = n > 0 ? full.Substring(p, n) : "";
                    lblLast.Text = _lastWord;
                }));
            }
            _speech.Rate = Math.Max(-10, Math.Min(10, CfgVoiceSpeed));
            // 首次朗读前静音预热一次
            if (!_speechWarmed) {
                _speechWarmed = true;
                try { _speech.Volume = 0; _speech.SpeakAsync(" "); _speech.Volume = 100; } catch { }
            }
            try {
                // Sec leaves the "Zhijie.Voice" section name as it is. A voice name that cannot be
                // selected keeps the current voice.
                string v = Get("Zhijie.Voice","Name","系统默认");
                if (!string.IsNullOrWhiteSpace(v) && v != "系统默认") {
                    // 已失效的旧音色配置，改为跟随系统默认
                    if (v == "Microsoft Zira Desktop") {
                        Util.AddLog("忽略失效的朗读音色配置：" + v + "（改为跟随系统默认）");
                    } else {
                        try { _speech.SelectVoice(v); } catch { }
                    }
                }
            } catch (Exception ex) { Util.AddLog("SelectVoice: " + ex.Message); }
            try {
                // Logs the selected voice, the rate and the enabled voices; logging errors are
                // ignored.
                var installed = _speech.GetInstalledVoices().Where(v => v.Enabled).Select(v => v.VoiceInfo.Name).ToList();
                EngineServices.Current.Log.Log("TTS voice=" + _speech.Voice.Name + " rate=" + _speech.Rate + " installed=" + string.Join("|", installed));
            } catch { }
            _autoMod = 2;
        }

        /// <summary>朗读中锁定版式：正文与高亮从窗口中线开始，已读部分显示在左半。</summary>
        private void ApplyVoiceLayout()
        {
            // The current text and the highlight start at the centre, and the left label's right
            // margin ends it at the centre: Width 600 puts both edges at 300.
            int cx = (int)(Width / 2);
            lblInfo.Margin = new Thickness(cx, 5, 0, 0);
            lblFocus.Margin = new Thickness(cx, 5, 0, 0);
            lblLast.Margin = new Thickness(0, 5, Width - cx, 0);
        }

        /// <summary>停止朗读时把三个标签恢复到默认边距。</summary>
        private void RestoreTextLayout()
        {
            // The info label goes back to the 5 px padding used by the stream code.
            lblInfo.Margin = new Thickness(5, 5, 0, 0);
            lblFocus.Margin = new Thickness(0, 5, 0, 0);
            lblLast.Margin = new Thickness(0, 5, 0, 0);
        }

        /// <summary>从当前行向后拼接下文，凑满约 50 字为止。</summary>
        private void FillNextWord(int step = 1)
        {
            // Each step looks one line further ahead. Only Content-type lines add text, and it
            // stops once the context reaches 50 characters or the file ends.
            if (_fileLines == null) return;
            if (_nextWord.Length < 50 && _totalLine > _currentLine + step)
            {
                int nl = _currentLine + step;
                var li = new LineInfo(GetLineData(nl), nl);
                if (li.Type == LineType.Content) _nextWord += li.Txt;
                FillNextWord(step + 1);
            }
        }

        /// <summary>
        /// Mirror of FillNextWord going backwards: earlier lines are put in front, so the nearest
        /// line ends up next to the current one.
        /// </summary>
        private void FillLastWord(int step = 1)
        {
            if (_fileLines == null) return;
            if (_lastWord.Length < 50 && _currentLine - step >= 0)
            {
                int nl = _currentLine - step;
                var li = new LineInfo(GetLineData(nl), nl);
                if (li.Type == LineType.Content) _lastWord = li.Txt + _lastWord;
                FillLastWord(step + 1);
            }
        }


        /// <summary>判断一行是否含可朗读的实质文字，过滤纯符号/空白的行。</summary>
        private static bool HasSpeakableText(string input)
        {
            // Removes the listed punctuation and spaces and checks whether any text is left. Lines
            // of symbols alone return false.
            if (string.IsNullOrEmpty(input)) return false;
            return System.Text.RegularExpressions.Regex.Replace(input,
                @"[ \[ \] \^ \-_*×――(^)$%~!@#$…&%￥—+=<>《》!！??？:：•`·、。，；,.;""'‘’“”-]",
                "").Trim().Length > 0;
        }

        /// <summary>
        /// Cancels queued speech, then speaks the current line. A line with nothing to speak is
        /// skipped by advancing and calling ReadLine, which comes back here through SetContent or
        /// BindMutLineData, so several such lines in a row are passed over in turn.
        /// </summary>
        private void SpeakCurrent()
        {
            if (_speech == null || _currentLineInfo == null) return;
            string txt = _currentLineInfo.Txt ?? "";
            try
            {
                _speech.SpeakAsyncCancelAll();
                if (!HasSpeakableText(txt)) { _currentLine++; ReadLine(false); return; }
                _speech.SpeakAsync(txt);
            }
            catch (Exception ex) { EngineServices.Current.Log.Log("TTS error: " + ex.Message); }
        }

    private void StopSpeak()
        {
            // Clearing _autoMod comes before cancelling, so progress events still queued see
            // speech mode off and leave the labels alone.
            // Only the voice layout is undone, so a scrolled single-line stream keeps its place.
            if (_autoMod == 2) { _autoMod = 0; RestoreTextLayout(); }
            try { if (_speech != null) _speech.SpeakAsyncCancelAll(); } catch { }
            // The highlight and left labels are cleared even when speech was not on, so no stale
            // text remains after Escape.
            lblFocus.Text = "";
            lblLast.Text = "";
        }
    }
}
