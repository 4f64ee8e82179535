/*
 * Code-behind for the modal window that shows an offer and runs the download. Later and Skip close
 * it with DialogResult false, and Skip also records the version. Now downloads on a worker thread,
 * reports progress through the dispatcher, and on success hands the package to a renamed copy of
 * the executable before shutting the application down. A busy flag blocks every button while a
 * download runs; for forced offers Skip is hidden and Later becomes an exit, which the caller
 * turns into a shutdown.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Windows;
using Newtonsoft.Json.Linq;
using RalbeTra.Storage;

namespace RalbeTra.Update
{
    /// <summary>检查到新版本时的窗口。强制更新时不能跳过，关掉就退出程序。</summary>
    public partial class UpdateWindow : Window
    {
        private readonly UpdateClient _client;
        private readonly UpdateOffer _offer;
        private bool _busy;

        public UpdateWindow(Window owner, UpdateClient client, UpdateOffer offer)
        {
            _client = client;
            _offer = offer;
            InitializeComponent();
            Owner = owner;
            tbVersion.Text = "当前 " + AppVersion.Current + "    新版本 " + offer.Version;
            tbNotes.Text = string.IsNullOrWhiteSpace(offer.Notes) ? "这次没有更新说明。" : offer.Notes;
            if (offer.Force)
            {
                tbTitle.Text = "需要更新后才能继续使用";
                btnSkip.Visibility = Visibility.Collapsed;
                btnLater.Content = "退出";
            }
        }

        private void Chrome_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Clicks on buttons inside the title area must not start a window drag.
            if (e.OriginalSource is System.Windows.Controls.Button) return;
            // DragMove throws when the left button is no longer pressed; that case is ignored.
            try { DragMove(); } catch { }
        }

        private void Later_Click(object sender, RoutedEventArgs e)
        {
            if (_busy) return;
            DialogResult = false;
            Close();
        }

        private void Skip_Click(object sender, RoutedEventArgs e)
        {
            // Forced offers cannot be skipped even though the button is only collapsed.
            if (_busy || _offer.Force) return;
            // Persists the version so the silent check stays quiet until a different version is
            // offered.
            _client.Skip(_offer.Version);
            DialogResult = false;
            Close();
        }

        private void Now_Click(object sender, RoutedEventArgs e)
        {
            if (_busy) return;
            // Set before the worker starts so repeated clicks during the download are ignored.
            _busy = true;
            btnNow.IsEnabled = false;
            btnSkip.IsEnabled = false;
            btnLater.IsEnabled = false;
            pBar.Visibility = Visibility.Visible;
            tbProgress.Visibility = Visibility.Visible;
            tbProgress.Text = "正在下载";

            new Thread(() =>
            {
                try
                {
                    // Progress arrives on the worker thread and is posted with BeginInvoke so the
                    // download never waits for the UI.
                    string zip = _client.Download(_offer, (got, total) => Dispatcher.BeginInvoke(new Action(() =>
                    {
                        // With an unknown total of 0, only the byte count is shown.
                        if (total > 0)
                        {
                            // Clamped at 100 in case more bytes arrive than announced: 5,242,880
                            // of 4,194,304 still shows 100.
                            pBar.Value = Math.Min(100, got * 100.0 / total);
                            tbProgress.Text = "已下载 " + (got / 1024) + " / " + (total / 1024) + " KB";
                        }
                        else tbProgress.Text = "已下载 " + (got / 1024) + " KB";
                    })));
                    // Invoke runs HandOff on the UI thread, which it needs for its buttons, dialog
                    // and shutdown.
                    Dispatcher.Invoke(new Action(() => HandOff(zip)));
                }
                catch (Exception ex)
                {
                    Dispatcher.Invoke(new Action(() =>
                    {
                        // Restores the buttons so the user can retry; Skip stays disabled for
                        // forced offers.
                        _busy = false;
                        btnNow.IsEnabled = true;
                        btnLater.IsEnabled = true;
                        if (!_offer.Force) btnSkip.IsEnabled = true;
                        Dialogs.InkDialog.Info(this, "更新没有完成", ex.Message, null);
                    }));
                }
            })
            { IsBackground = true }.Start();
        }

        /// <summary>
        /// 把更新包和升级器交出去，自己退出。
        /// 升级器是本程序换个名字的拷贝：它要替换的正是本程序自己，不能用原文件来跑。
        /// </summary>
        private void HandOff(string zip)
        {
            string installDir = AppDomain.CurrentDomain.BaseDirectory;
            string exe = System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName;
            string stub = Path.Combine(installDir, "IxtaraUpdater.exe");
            try
            {
                // Overwrites any copy left from an earlier update; the running executable cannot
                // be replaced, so the copy does the replacing.
                File.Copy(exe, stub, true);
            }
            catch (Exception ex)
            {
                // A failed copy leaves the window usable and the package in place, so Now can be
                // tried again.
                _busy = false;
                btnNow.IsEnabled = true;
                btnLater.IsEnabled = true;
                if (!_offer.Force) btnSkip.IsEnabled = true;
                Dialogs.InkDialog.Info(this, "更新没有完成", "无法准备升级程序：" + ex.Message, null);
                return;
            }

            // The install directory loses its trailing backslash because a backslash before the
            // closing quote would escape it in command-line parsing; the process id lets the new
            // process wait for this one to exit.
            var psi = new System.Diagnostics.ProcessStartInfo
            {
                FileName = stub,
                UseShellExecute = false,
                Arguments =
                    "--ixtara-update --zip \"" + zip + "\"" +
                    " --dir \"" + installDir.TrimEnd('\\') + "\"" +
                    " --sha256 " + _offer.Sha256 +
                    " --pid " + System.Diagnostics.Process.GetCurrentProcess().Id +
                    " --exe \"" + exe + "\""
            };
            System.Diagnostics.Process.Start(psi);
            // DialogResult true keeps Show from shutting down a second time, and shutting down
            // releases the files the new process must replace.
            DialogResult = true;
            Application.Current.Shutdown();
        }
    }
}
