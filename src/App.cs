/*
 * Starts the WPF app: it hooks crash logging onto three unhandled-exception sources and lets only
 * one instance run, through a named mutex. Startup options come from command-line arguments, then
 * from two one-shot marker files in the program directory. It then builds the data directory,
 * installs paths, log and EPUB loader on EngineServices.Current, and opens and migrates the SQLite
 * store. Finally it shows MainWindow and fires the startup actions. FileLog appends timestamped
 * lines to the app log under a lock.
 */
#region App.cs
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Ixtara.Utils;
using RalbeTra.Storage;

namespace RalbeTra
{
    /// <summary>应用入口：解析启动参数、准备数据目录与存储，然后打开主窗口。</summary>
    public partial class App : Application
    {
        /// <summary>
        /// Created with initial ownership and kept in a field so the named mutex stays referenced
        /// while the app runs.
        /// </summary>
        private Mutex _mutex;
        // [启动参数] 由命令行或启动标记文件设置。
        /// <summary>--open file：一启动就读这本。</summary>
        private static string _startupFile;
        /// <summary>--settings：启动后自动打开设置。</summary>
        private static bool _openSettings;
        /// <summary>--voice：启动后打开朗读。</summary>
        private static bool _openVoice;
        /// <summary>[设置延时] --settings-delay ms：等渲染好再开设置。</summary>
        private static int _settingsDelayMs = 1500;
        /// <summary>[数据位置] 默认是程序目录下的 data 文件夹，--data-dir 时指哪里。</summary>
        private string _dataDirOverride;

        protected override void OnStartup(StartupEventArgs e)
        {
            AppDomain.CurrentDomain.UnhandledException += (s, ex) => CrashLog(ex.ExceptionObject as Exception, "AppDomain");
            DispatcherUnhandledException += (s, ex) => CrashLog(ex.Exception, "Dispatcher");
            TaskScheduler.UnobservedTaskException += (s, ex) => CrashLog(ex.Exception, "Task");

            base.OnStartup(e);

            bool createdNew;
            // A second launch finds the name already taken, shows the notice and exits with code 0
            // before any argument or data handling.
            _mutex = new Mutex(true, "ralbetra.SingleInstance", out createdNew);
            if (!createdNew)
            {
                MessageBox.Show("已经打开了一个阅读器，请不要重复打开（可能被老板键隐藏）");
                Environment.Exit(0);
            }

            string[] args = e.Args ?? new string[0];
            // Later occurrences of a flag override earlier ones. --data-dir skips its value, but
            // --open does not, so the path is looked at again as an argument. "--settings-delay
            // 300" sets 300ms, while a non-numeric value keeps 1500.
            for (int idx = 0; idx < args.Length; idx++)
            {
                if (args[idx] == "--open" || args[idx] == "-o")
                {
                    if (idx + 1 < args.Length)
                        _startupFile = args[idx + 1];
                }
                if (args[idx] == "--settings")
                    _openSettings = true;
                if (args[idx] == "--data-dir" && idx + 1 < args.Length)
                {
                    _dataDirOverride = args[idx + 1];
                    idx++;
                }
                if (args[idx] == "--voice")
                    _openVoice = true;
                int delay;
                if (args[idx] == "--settings-delay" && idx + 1 < args.Length && int.TryParse(args[idx + 1], out delay))
                    _settingsDelayMs = delay;
            }
            // Bare-path fallback: with no --open, "reader.exe book.txt" opens book.txt, but only
            // if that file exists.
            if (_startupFile == null && args.Length != 0 && File.Exists(args[0]))
                _startupFile = args[0];

            string baseDir = AppDomain.CurrentDomain.BaseDirectory;
            string settingsFlag = Path.Combine(baseDir, "startup.settings");
            // The marker is deleted as soon as it is read, so it acts once. Its text, if a
            // non-negative integer, replaces any command-line delay because it is processed later.
            // Read or delete errors are silently ignored.
            if (File.Exists(settingsFlag))
            {
                try
                {
                    string text = File.ReadAllText(settingsFlag).Trim();
                    File.Delete(settingsFlag);
                    _openSettings = true;
                    int delay;
                    if (int.TryParse(text, out delay) && delay >= 0)
                        _settingsDelayMs = delay;
                }
                catch { }
            }

            string startupTxt = Path.Combine(baseDir, "startup.txt");
            // Used only when no file came from the arguments. The marker is deleted even when the
            // path inside it does not exist.
            if (string.IsNullOrEmpty(_startupFile) && File.Exists(startupTxt))
            {
                try
                {
                    string path = File.ReadAllText(startupTxt).Trim();
                    File.Delete(startupTxt);
                    if (File.Exists(path))
                        _startupFile = path;
                }
                catch { }
            }

            string exeDir = AppDomain.CurrentDomain.BaseDirectory;
            // A relative --data-dir is resolved against the current working directory, not the
            // program directory.
            string dataDir = string.IsNullOrWhiteSpace(_dataDirOverride)
                ? Path.Combine(exeDir, "data")
                : Path.GetFullPath(_dataDirOverride);
            Directory.CreateDirectory(dataDir);
            Directory.CreateDirectory(Path.Combine(dataDir, "log"));

            // Log must be set here, before migration, because the steps below write through
            // EngineServices.Current.Log.
            EngineServices.Current.Paths = new FileAppPaths { Root = dataDir };
            EngineServices.Current.Log = new FileLog(Path.Combine(dataDir, "log", "app.log"));
            EngineServices.Current.EpubToPlainText = new EpubTextLoader().Load;

            var store = new SqliteStore(Path.Combine(dataDir, "db5.data"));
            store.EnsureSchema();
            List<string> dropped = store.DropLegacyTables();
            if (dropped.Count > 0)
                EngineServices.Current.Log.Log("[migrate] dropped legacy tables: " + string.Join(", ", dropped));
            CleanLegacyTemp(dataDir);

            var win = new MainWindow(store);
            win.StartupFile = _startupFile;
            win.Show();
            // Called after Show so the book opens in a window that already exists.
            // StartupFile must be set before this call.
            win.OpenStartupFile();
            if (_openVoice)
                win.OpenVoice();
            if (_openSettings)
            {
                // The delay lets the window render before settings open. Stopping in Tick makes
                // the timer fire once, and a negative delay is clamped to 0.
                DispatcherTimer timer = new DispatcherTimer
                {
                    Interval = TimeSpan.FromMilliseconds(_settingsDelayMs < 0 ? 0 : _settingsDelayMs)
                };
                timer.Tick += (s2, e2) =>
                {
                    timer.Stop();
                    win.OpenSettings();
                };
                timer.Start();
            }
        }

        /// <summary>
        /// Swallows its own errors so a failure while logging a crash cannot raise another
        /// exception. ex is null when the AppDomain exception object is not an Exception, and
        /// "(null)" is written.
        /// </summary>
        private static void CrashLog(Exception ex, string source)
        {
            try
            {
                // Always the program directory's data/log, regardless of --data-dir.
                string dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "log");
                Directory.CreateDirectory(dir);
                File.AppendAllText(Path.Combine(dir, "crash.log"),
                    "[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "][" + source + "] "
                    + (ex == null ? "(null)" : ex.ToString()) + Environment.NewLine);
            }
            catch { }
        }

        /// <summary>
        /// Recursively removes data/temp if present. A failure is logged instead of thrown, so
        /// startup continues.
        /// </summary>
        private static void CleanLegacyTemp(string dataDir)
        {
            try
            {
                string temp = Path.Combine(dataDir, "temp");
                if (!Directory.Exists(temp))
                    return;
                Directory.Delete(temp, true);
                EngineServices.Current.Log.Log("[migrate] removed legacy cache dir: " + temp);
            }
            catch (Exception ex)
            {
                EngineServices.Current.Log.Log("[migrate] remove legacy cache failed: " + ex.Message);
            }
        }
    }

    /// <summary>把 IEngineLog 写入数据目录下的 log/app.log。</summary>
    internal sealed class FileLog : IEngineLog
    {
        private readonly string _path;
        /// <summary>
        /// Serializes appends from different threads in this process so lines don't interleave.
        /// </summary>
        private readonly object _lock = new object();
        public FileLog(string path) { _path = path; }
        public void Log(string msg)
        {
            // Write errors are swallowed, so Log never throws to its caller.
            try
            {
                lock (_lock)
                {
                    File.AppendAllText(_path,
                        "[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "]" + msg + Environment.NewLine);
                }
            }
            catch { }
        }
    }
}
#endregion
