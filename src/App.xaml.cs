/*
 * Starts the WPF application as a single instance. An updater flag hands off to UpdaterStub;
 * otherwise a named mutex decides whether this process runs, or wakes the copy already running and
 * exits. A second copy resets a named reply event, signals the running copy through an event, a
 * broadcast message and a title search, then waits up to 900 ms for that copy's UI thread to set
 * the reply; with no reply it may kill an unresponsive copy of the same executable and retry the
 * mutex. The winning process reads command-line flags and one-shot startup files, prepares the
 * data directory, log and SQLite store, then shows MainWindow with a listener that restores it on
 * later wake requests.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using RalbeTra.Storage;
using RalbeTra.Update;
using Ixtara.Utils;

namespace RalbeTra
{
    public partial class App : Application
    {
        private string _dataDirOverride;

        /// <summary>
        /// Held from a successful TryTakeSingleInstance until OnExit disposes it; null when the
        /// mutex could not be taken.
        /// </summary>
        private Mutex _mutex;
        /// <summary>
        /// Auto-reset event that other copies set to ask this one to show itself, plus its
        /// thread-pool registration below; both are set only once StartWakeListener succeeds.
        /// </summary>
        private EventWaitHandle _wakeRequest;
        private RegisteredWaitHandle _wakeRegistration;

        private static string _startupFile;
        private static bool _openSettings;
        private static bool _openVoice;
        /// <summary>
        /// Opened only by a second copy, to learn whether the running copy restored its window.
        /// </summary>
        private static EventWaitHandle _reply;
        /// <summary>
        /// Replaced by --settings-delay or startup.settings, and treated as zero if negative when
        /// the timer is built.
        /// </summary>
        private static int _settingsDelayMs = 1500;

        // 唤醒单实例用的 Windows 消息/查找窗口常量。
        private const int HWND_BROADCAST = 0xFFFF;
        private const int SW_RESTORE = 9;

        /// <summary>
        /// Win32 calls WakeExisting uses to reach a running copy even if the named event did not.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        private static extern uint RegisterWindowMessage(string lpString);
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool PostMessage(int hWnd, uint msg, IntPtr wParam, IntPtr lParam);
        [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        private static extern IntPtr FindWindow(string lpClassName, string lpWindowName);
        [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "ShowWindow")]
        private static extern bool ShowWindowNative(IntPtr hWnd, int nCmdShow);
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);

        protected override void OnStartup(StartupEventArgs e)
        {
            // Hooked first so that failures anywhere later in startup still reach crash.log.
            AppDomain.CurrentDomain.UnhandledException += (s, ex) => CrashLog(ex.ExceptionObject as Exception, "AppDomain");
            this.DispatcherUnhandledException += (s, ex) => CrashLog(ex.Exception, "Dispatcher");
            TaskScheduler.UnobservedTaskException += (s, ex) => CrashLog(ex.Exception, "Task");
            base.OnStartup(e);

            var args = e.Args ?? new string[0];

            // 只有新补丁升级器会传这个参数。普通程序启动、IDE 调试都不会进入这里。
            for (int i = 0; i < args.Length; i++)
            {
                // Checked before the mutex, so an updater run never takes or waits on the
                // single-instance lock and exits with UpdaterStub's return code.
                if (args[i] == "--ixtara-update")
                {
                    int code = UpdaterStub.Run(args);
                    Shutdown(code);
                    return;
                }
            }

            // Another copy holds the mutex. This process retries only when no reply comes within
            // 900 ms and RecoverStale killed at least one hung copy; every other path exits.
            if (!TryTakeSingleInstance())
            {
                // Reset happens before the wake is sent, so a reply left set by an earlier wake is
                // not taken as the answer to this one.
                PrepareReply();
                WakeExisting();
                if (!WaitForReply(900) && RecoverStale())
                {
                    if (!TryTakeSingleInstance())
                    {
                        Environment.Exit(0);
                        return;
                    }
                }
                else
                {
                    Environment.Exit(0);
                    return;
                }
            }

            for (int i = 0; i < args.Length; i++)
            {
                // --open takes the next argument but does not skip it, so that value is also
                // compared against the flags below; --data-dir does skip its value.
                if (args[i] == "--open" || args[i] == "-o") { if (i + 1 < args.Length) _startupFile = args[i + 1]; }
                if (args[i] == "--settings") _openSettings = true;
                if (args[i] == "--data-dir" && i + 1 < args.Length) { _dataDirOverride = args[i + 1]; i++; }
                if (args[i] == "--voice") _openVoice = true;
                // Any integer is accepted here, including negatives.
                int d; if (args[i] == "--settings-delay" && i + 1 < args.Length && int.TryParse(args[i + 1], out d)) _settingsDelayMs = d;
            }
            // Without --open, a first argument naming an existing file becomes the file to open.
            if (_startupFile == null && args.Length > 0 && File.Exists(args[0])) _startupFile = args[0];

            string exeDir = AppDomain.CurrentDomain.BaseDirectory;
            string startupSettingsPath = Path.Combine(exeDir, "startup.settings");
            if (File.Exists(startupSettingsPath))
            {
                // Deleted after reading so it acts once. Any readable content turns settings on,
                // and a non-negative number such as 3000 also sets the delay, overriding
                // --settings-delay because it is read later.
                try { string sd = File.ReadAllText(startupSettingsPath).Trim(); File.Delete(startupSettingsPath); _openSettings = true; int delayMs; if (int.TryParse(sd, out delayMs) && delayMs >= 0) _settingsDelayMs = delayMs; } catch { }
            }
            string startupPath = Path.Combine(exeDir, "startup.txt");
            if (string.IsNullOrEmpty(_startupFile) && File.Exists(startupPath))
            {
                // Used only when the command line gave no file; deleted after reading, and its
                // path is kept only if that file exists.
                try { string bookPath = File.ReadAllText(startupPath).Trim(); File.Delete(startupPath); if (File.Exists(bookPath)) _startupFile = bookPath; } catch { }
            }

            // A relative --data-dir value is resolved against the current working directory, not
            // the executable directory.
            string dataDir = string.IsNullOrWhiteSpace(_dataDirOverride) ? System.IO.Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "data") : System.IO.Path.GetFullPath(_dataDirOverride);
            Directory.CreateDirectory(dataDir);
            Directory.CreateDirectory(System.IO.Path.Combine(dataDir, "log"));
            EngineServices.Current.Paths = new FileAppPaths { Root = dataDir };
            // The log must be set before CleanLegacyTemp, which writes through
            // EngineServices.Current.Log.
            EngineServices.Current.Log = new FileLog(System.IO.Path.Combine(dataDir, "log", "app.log"));
            EngineServices.Current.EpubToPlainText = new EpubTextLoader().Load;

            var db = new SqliteStore(System.IO.Path.Combine(dataDir, "db5.data"));
            db.EnsureSchema();
            EngineServices.Current.Log.Log("[migrate] legacy table cleanup deferred during account migration");
            CleanLegacyTemp(dataDir);

            var win = new MainWindow(db);
            // The listener starts before Show, so a wake request arriving while the window appears
            // is still handled.
            win.StartupFile = _startupFile;
            StartWakeListener(win);
            win.Show();
            win.OpenStartupFile();
            if (_openVoice) win.OpenVoice();
            // The timer stops on its first tick, so settings open once after the delay, 1500 ms by
            // default.
            if (_openSettings) { var t = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(_settingsDelayMs < 0 ? 0 : _settingsDelayMs) }; t.Tick += (s2, e2) => { t.Stop(); win.OpenSettings(); }; t.Start(); }
        }

        protected override void OnExit(ExitEventArgs e)
        {
            // The wait is unregistered before its event is disposed; each step is guarded so one
            // failure does not skip the rest.
            try { if (_wakeRegistration != null) _wakeRegistration.Unregister(null); } catch { }
            try { if (_wakeRequest != null) _wakeRequest.Dispose(); } catch { }
            try { if (_reply != null) _reply.Dispose(); } catch { }
            try { if (_mutex != null) _mutex.Dispose(); } catch { }
            base.OnExit(e);
        }

        private bool TryTakeSingleInstance()
        {
            bool created;
            // Requests initial ownership; created is false when the name already exists, and this
            // handle is then released so only the owner keeps one.
            _mutex = new Mutex(true, @"ralbetra.SingleInstance", out created);
            if (created) return true;
            try { _mutex.Dispose(); } catch { }
            _mutex = null;
            return false;
        }

        private void StartWakeListener(MainWindow window)
        {
            try
            {
                _wakeRequest = new EventWaitHandle(false, EventResetMode.AutoReset, @"ralbetra.ShowRequest");
                // executeOnlyOnce is false, so every Set of the auto-reset request event runs the
                // callback once and the wait continues.
                _wakeRegistration = ThreadPool.RegisterWaitForSingleObject(_wakeRequest, (state, timedOut) =>
                {
                    try
                    {
                        // Restoring runs on the window's dispatcher, and the reply is set only
                        // after RestoreFromSingleInstanceRequest returns.
                        window.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            window.RestoreFromSingleInstanceRequest();
                            SignalReply();
                        }));
                    }
                    catch { }
                }, null, Timeout.Infinite, false);
            }
            catch { }
        }

        private static void SignalReply()
        {
            // Creates or opens the named manual-reset event only to set it; it stays set until a
            // later PrepareReply resets it.
            try { using (var r = new EventWaitHandle(false, EventResetMode.ManualReset, @"ralbetra.ShowReply")) r.Set(); } catch { }
        }

        // ---------- 唤醒已有窗口 ----------
        private static void WakeExisting()
        {
            // 1) 事件：已有实例的监听器会 BeginInvoke 到 UI 线程做恢复。
            try { using (var ev = new EventWaitHandle(false, EventResetMode.AutoReset, @"ralbetra.ShowRequest")) ev.Set(); } catch { }

            // 2) Posted Window Message（广播到所有顶层窗口）
            try { uint msg = RegisterWindowMessage("ralbetra.ShowExisting"); if (msg != 0) PostMessage(HWND_BROADCAST, msg, IntPtr.Zero, IntPtr.Zero); } catch { }

            // 3) 直接按标题找窗口恢复（兜底）
            try
            {
                // Fallback: finds a top-level window by either of two titles, then restores it and
                // brings it to the foreground.
                IntPtr hwnd = FindWindow(null, "\u900f\u660e\u9605\u8bfb");
                if (hwnd == IntPtr.Zero) hwnd = FindWindow(null, "\u667a\u6377\u9605\u8bfb");
                if (hwnd == IntPtr.Zero) return;
                ShowWindowNative(hwnd, SW_RESTORE);
                SetForegroundWindow(hwnd);
            }
            catch { }
        }

        private static void PrepareReply()
        {
            try
            {
                // On any failure _reply stays null, and WaitForReply then returns false at once.
                _reply = new EventWaitHandle(false, EventResetMode.ManualReset, @"ralbetra.ShowReply");
                _reply.Reset();
            }
            catch { if (_reply != null) try { _reply.Dispose(); } catch { } _reply = null; }
        }

        private static bool WaitForReply(int timeoutMs)
        {
            var wait = _reply;
            if (wait == null) return false;
            // True only if the running copy set the reply within the timeout; a timeout or error
            // counts as no reply.
            try { return wait.WaitOne(timeoutMs); }
            catch { return false; }
        }

        // 只处理同会话、可执行文件规范化路径完全一致的旧实例。
        private static bool RecoverStale()
        {
            using (var current = Process.GetCurrentProcess())
            {
                int pid = current.Id, session = current.SessionId;
                string baseName = current.ProcessName, currentPath = NormalizeExecutablePath(GetProcessPath(current));
                bool killed = false;
                try
                {
                    // A candidate has this process's name, is not this process, runs in the same
                    // session, and has the same normalized executable path, compared
                    // case-insensitively. If this process's own path is unreadable, nothing
                    // qualifies.
                    foreach (var p in Process.GetProcessesByName(baseName))
                    {
                        try
                        {
                            if (p.Id == pid || p.SessionId != session) continue;
                            string pp = NormalizeExecutablePath(GetProcessPath(p));
                            if (string.IsNullOrEmpty(currentPath) || !string.Equals(pp, currentPath, StringComparison.OrdinalIgnoreCase)) continue;
                            // A copy still starting (no window yet) or busy for less than the
                            // system's 5 s hang limit counts as responding and is left running.
                            if (p.Responding) continue;
                            // An error on one process only skips that process, and its handle is
                            // disposed either way.
                            p.Kill(); killed = true;
                        }
                        catch { }
                        finally { try { p.Dispose(); } catch { } }
                    }
                }
                catch { }
                // False means nothing was killed and the caller exits. The 400 ms pause gives a
                // killed process time to end before the caller retries the mutex.
                if (!killed) return false;
                Thread.Sleep(400);
                return true;
            }
        }

        private static string GetProcessPath(Process process)
        {
            // MainModule can throw for a process this one may not inspect; that gives null, which
            // excludes the process.
            try { return process.MainModule == null ? null : process.MainModule.FileName; }
            catch { return null; }
        }

        private static string NormalizeExecutablePath(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return null;
            // Trailing separators are trimmed so paths that differ only by a final slash compare
            // equal; a path that cannot be resolved gives null.
            try { return Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar); }
            catch { return null; }
        }

        private static void CrashLog(Exception ex, string source)
        {
            try
            {
                // Always under the executable's data\log, not a --data-dir override, since crashes
                // can happen before that override is read.
                string dir = System.IO.Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "data", "log");
                Directory.CreateDirectory(dir);
                File.AppendAllText(System.IO.Path.Combine(dir, "crash.log"),
                    "[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "][" + source + "] " + (ex == null ? "(null)" : ex.ToString()) + Environment.NewLine);
            }
            catch { }
        }

        private static void CleanLegacyTemp(string dataDir) {
            try {
                string temp = System.IO.Path.Combine(dataDir, "temp");
                if (!System.IO.Directory.Exists(temp)) return;
                // Deletes recursively; failures are logged and not thrown, so startup continues.
                System.IO.Directory.Delete(temp, true);
                EngineServices.Current.Log.Log("[migrate] removed legacy cache dir: " + temp);
            } catch (Exception ex) {
                EngineServices.Current.Log.Log("[migrate] remove legacy cache failed: " + ex.Message);
            }
        }
    }

    internal sealed class FileLog : IEngineLog
    {
        private readonly string _path;
        private readonly object _lock = new object();
        public FileLog(string path) { _path = path; }
        /// <summary>
        /// The lock serializes appends from threads in this process; write errors are dropped, and
        /// no space separates the timestamp bracket from the message.
        /// </summary>
        public void Log(string msg) { try { lock (_lock) { File.AppendAllText(_path, "[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "]" + msg + Environment.NewLine); } } catch { } }
    }
}
