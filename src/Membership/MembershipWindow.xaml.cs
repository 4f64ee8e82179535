/*
 * A WPF window that signs the user in by WeChat QR code and then shows their membership account.
 * On load, Init runs inside RunBusy, which disables the tabs and pages while one async action
 * runs, and then a scan starts automatically if the user is not logged in. A scan goes
 * StartScanQr, BeginScan, CreateWechatQrAsync, ShowQrImage and StartWechatPoll; each two-second
 * timer tick calls PollWechatAsync until the status leaves "pending", then exchanges the ticket
 * and commits the login. _scanSession, _creatingQr, _exchanging and OperationInProgress keep scans
 * and busy actions from overlapping, and also block closing while an action runs.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Newtonsoft.Json.Linq;
using RalbeTra.Storage;
namespace RalbeTra.Membership
{
    /// <summary>透明阅读会员窗口。</summary>
    public partial class MembershipWindow : Window
    {
        private readonly MembershipClient _client;
        /// <summary>
        /// Shown once, after Init finishes; an empty value shows nothing.
        /// </summary>
        private readonly string _notice = "";
        /// <summary>
        /// Scene id returned with the QR code and sent with every poll; while it is empty
        /// StartWechatPoll will not start a timer, and CancelScan resets it.
        /// </summary>
        private string _wechatScene = "";
        /// <summary>
        /// The one timer allowed to drive polls; WechatPoll_Tick compares its sender with this
        /// field, so a late tick from a replaced timer is ignored.
        /// </summary>
        private DispatcherTimer _wechatPollTimer;
        /// <summary>
        /// One token source per scan attempt; cancelling it makes every pending create, poll or
        /// exchange await drop its result, and null means no scan is running.
        /// </summary>
        private CancellationTokenSource _scanSession;
        private bool _closed;
        /// <summary>
        /// True from BeginScan until CreatedQr; with _exchanging, it makes StartScanQr return, so
        /// refresh clicks in those phases do nothing.
        /// </summary>
        private bool _creatingQr;
        private bool _exchanging;

        public MembershipWindow(SqliteStore store) : this(store, "") { }
        public MembershipWindow(SqliteStore store, string notice) : this(new MembershipClient(store), notice) { }

        internal MembershipWindow(MembershipClient client, string notice)
        {
            InitializeComponent();
            _client = client;
            _notice = notice ?? "";
            // Pages are synced here as well because Tab_Checked does nothing while pageAccount is
            // still null.
            SyncPageVisibility();
            Loaded += async (s, e) =>
            {
                await RunBusy(Init);
                // The finally block in RunBusy has usually started a scan already, and that scan
                // set _scanSession synchronously, so this call then returns without starting a
                // second one.
                StartDefaultScan();
            };
            // While a busy action runs the window refuses to close, so the action never writes to
            // a closed window.
            Closing += (s, e) => { e.Cancel = OperationInProgress; };
            Closed += MembershipWindow_Closed;
        }

        private void StartDefaultScan()
        {
            // A scan is started only when the window is open, idle and logged out, and only if
            // none is already running.
            if (_closed || OperationInProgress || _client.LoggedIn) return;
            // 当前首要登录方式：尚未登录且停在扫码页时，自动开始扫码。
            if (tabScan.IsChecked == true && _scanSession == null) StartScanQr();
        }

        private void ShowNotice()
        {
            if (string.IsNullOrEmpty(_notice)) return;
            txtAccountMsg.Text = _notice;
        }

        internal bool OperationInProgress { get; private set; }
        private async Task RunBusy(Func<Task> action)
        {
            // A call made while another action runs is dropped, not queued.
            if (OperationInProgress) return;
            // Any scan is cancelled before a busy action runs while the account tab is shown.
            if (tabAccount.IsChecked == true) CancelScan(true);
            OperationInProgress = true;
            formTabs.IsEnabled = formPages.IsEnabled = false;
            txtFooter.Text = "正在处理，请稍候…";
            // Any exception the action lets escape becomes one generic message, and the window is
            // re-enabled whatever happened.
            try { await action(); }
            catch (Exception)
            {
                Msg("处理失败，请稍后重试。");
            }
            finally
            {
                txtFooter.Text = "";
                formTabs.IsEnabled = formPages.IsEnabled = true;
                OperationInProgress = false;
                // This is what restarts scanning after logout: LogoutCore checks the scan tab
                // while still busy, so StartDefaultScan returns there, and this call runs once the
                // busy flag is cleared.
                StartDefaultScan();
            }
        }

        private async Task Init()
        {
            // The cached values are drawn first, so the pane shows something before the network
            // reply, and TryRefreshFromServer draws it again.
            RefreshAccountPane();
            // 有有效登录态时，静默刷新一次账号信息。
            await TryRefreshFromServer();
            txtFooter.Text = "";
            // The notice comes last, so it overwrites any message left by the refresh.
            ShowNotice();
        }

        private void RefreshAccountPane()
        {
            bool loggedIn = _client.LoggedIn;
            // 首要登录方式是微信扫码：登录前仅展示并激活「扫码登录」tab，账号页留到登录后。
            tabScan.Visibility = loggedIn ? Visibility.Collapsed : Visibility.Visible;
            tabAccount.Visibility = loggedIn ? Visibility.Visible : Visibility.Collapsed;
            paneAccount.Visibility = loggedIn ? Visibility.Visible : Visibility.Collapsed;
            txtWinTitle.Text = loggedIn ? "透明阅读会员" : "账号";
            if (!loggedIn)
            {
                // Logged out: the scan tab is forced on and the account page hidden, whatever tab
                // was checked before.
                if (tabScan.IsChecked != true) tabScan.IsChecked = true;
                pageAccount.Visibility = Visibility.Collapsed;
                if (_client.KickedOut)
                    Msg("已在其他设备登录，本机需要重新微信扫码登录。");
                return;
            }

            tabAccount.IsChecked = true;
            Brush normal = (Brush)FindResource("Ixtara.Text");
            Brush warn = (Brush)FindResource("Ixtara.Brush.Warn");
            Brush ok = (Brush)FindResource("Ixtara.Brush.Success");
            valUserId.Text = _client.CachedUserId;
            valPhone.Text = _client.CachedIdentityMask;
            valState.Foreground = normal;
            valExpire.Foreground = normal;
            valRemain.Foreground = normal;
            // A lifetime value of exactly 1 skips the expiry date altogether.
            if (_client.CachedLifetime == 1)
            {
                valExpire.Text = "终身";
                valState.Text = "终身";
                valRemain.Text = "永久";
                valState.Foreground = ok;
            }
            else
            {
                valExpire.Text = _client.CachedExpireAt;
                // An expiry that does not parse counts as expired, just like a past one.
                DateTime? exp = MembershipClient.ParseExpire(_client.CachedExpireAt);
                if (exp.HasValue && exp.Value > DateTime.Now)
                {
                    TimeSpan left = exp.Value - DateTime.Now;
                    valState.Text = "使用中";
                    // Days truncates, so 7.5 days left shows "7 天"; because TotalDays is not above
                    // 7, both values turn to the warning colour.
                    valRemain.Text = left.Days + " 天";
                    if (left.TotalDays <= 7) { valExpire.Foreground = warn; valRemain.Foreground = warn; }
                }
                else
                {
                    valState.Text = "已过期";
                    valRemain.Text = "0 天";
                    valState.Foreground = warn;
                    valExpire.Foreground = warn;
                    valRemain.Foreground = warn;
                }
            }

            string lastChecked = _client.CachedServerCheckedAt;
            valChecked.Text = string.IsNullOrEmpty(lastChecked) ? "尚未确认" : lastChecked;

            // Only the value 1 counts as banned, which shows the ban row and reason.
            bool banned = _client.CachedBanned == 1;
            rowBan.Visibility = banned ? Visibility.Visible : Visibility.Collapsed;
            lblBanReason.Visibility = banned ? Visibility.Visible : Visibility.Collapsed;
            valBanReason.Visibility = banned ? Visibility.Visible : Visibility.Collapsed;
            valBanReason.Text = _client.CachedBannedReason;
        }

        private void MembershipWindow_Closed(object sender, EventArgs e)
        {
            _closed = true;
            // The visuals are left alone because the window is already closed, and the token is
            // still cancelled so late replies are dropped.
            CancelScan(false);
            Closed -= MembershipWindow_Closed;
        }

        // ---------------- 微信扫码登录（当前首要方式）----------------

        private void CancelScan(bool clearVisuals = true)
        {
            // Teardown shared by tab switches, logout, close and every new scan: the timer stops,
            // the token is cancelled, the scene is cleared and both phase flags are reset.
            StopWechatPoll();
            if (_scanSession != null) { _scanSession.Cancel(); _scanSession.Dispose(); _scanSession = null; }
            _wechatScene = "";
            _creatingQr = _exchanging = false;
            if (clearVisuals) { btnScanRefresh.IsEnabled = true; imgScanQr.Source = null; }
        }
        private CancellationToken BeginScan()
        {
            // The previous session is cancelled first, so only the token returned here stays live,
            // and every await of this attempt checks it.
            CancelScan(true);
            _scanSession = new CancellationTokenSource();
            _creatingQr = true;
            btnScanRefresh.IsEnabled = false;
            imgScanQr.Source = null;
            return _scanSession.Token;
        }
        private void CreatedQr(CancellationToken ct)
        {
            // If this token was cancelled, a newer session or CancelScan already owns the flags
            // and the button, so they are left alone.
            if (ct.IsCancellationRequested) return;
            _creatingQr = false;
            btnScanRefresh.IsEnabled = true;
        }

        private async void WechatPoll_Tick(object sender, EventArgs e)
        {
            // Ticks are ignored if they come from a replaced timer, if no session exists, or if
            // the timer was already stopped.
            if (!(sender is DispatcherTimer timer) || timer != _wechatPollTimer || _scanSession == null || !timer.IsEnabled)
                return;
            CancellationToken ct = _scanSession.Token;
            // The timer stops during the request so a slow poll never overlaps the next tick; it
            // restarts only on "pending", which gives two seconds after each reply.
            timer.Stop();
            try
            {
                JObject body = await _client.PollWechatAsync(_wechatScene, ct);
                if (ct.IsCancellationRequested) return;
                string status = (string)body["status"] ?? "";
                if (status == "pending") { timer.Start(); return; }
                StopWechatPoll();
                // The ticket is used only if it is a JSON string; any other token type leaves it
                // null.
                string ticket = body["ticket"]?.Type == JTokenType.String ? (string)body["ticket"] : null;
                // Any status other than "bound", or a bound status with a blank ticket, ends
                // polling and shows a stop message; for example, "expired" asks the user to
                // refresh the QR code.
                if (status != "bound" || string.IsNullOrWhiteSpace(ticket))
                {
                    string stop = status == "expired" ? "二维码已过期，请刷新二维码。"
                        : status == "consumed" ? "二维码已使用，请刷新二维码。"
                        : status == "invalid" ? "二维码无效，请刷新二维码。"
                        : "扫码状态响应异常，请刷新二维码。（poll/protocol）";
                    ScanStatus(stop, true);
                    Msg(stop);
                    return;
                }
                // During the exchange the refresh button is disabled and StartScanQr returns, so a
                // new QR code cannot replace a login in progress.
                _exchanging = true;
                btnScanRefresh.IsEnabled = false;
                MembershipClient.PendingWechatLogin pending = await _client.ExchangeWechatAsync(ticket, ct);
                if (ct.IsCancellationRequested) return;
                // The login is committed only after the token is checked again, so a scan
                // cancelled during the exchange never commits.
                pending.Commit(ct);
                RefreshAccountPane();
                Msg("微信登录成功，阅读签名权益已验证。");
                ScanStatus("已登录。要换账号，请重新生成二维码。");
                _exchanging = false;
                btnScanRefresh.IsEnabled = true;
            }
            catch (Exception) when (ct.IsCancellationRequested) { }
            catch (Exception ex)
            {
                StopWechatPoll();
                string msg;
                // Entitlement failures map their code to a message and append it, as in
                // "（entitlement/inactive）"; the pane is redrawn for inactive or expired codes
                // only.
                if (ex is Security.EntitlementVerificationException entitlement)
                {
                    string code = entitlement.UiCode;
                    msg = code == "entitlement_expired" ? "微信身份已确认，阅读权益已到期。"
                        : code == "inactive" ? "微信身份已确认，当前阅读权益不可用。"
                        : code == "offline_expired" ? "阅读权益凭证已过期，请联网刷新。"
                        : "无法验证阅读权益，本次未授权阅读。";
                    msg += "（entitlement/" + code + "）";
                    if (code == "inactive" || code == "entitlement_expired") RefreshAccountPane();
                }
                else if (ex is ApiException apiEx) msg = apiEx.Message;
                else msg = _exchanging ? "未能完成桌面登录，请刷新二维码重试。（login/local）" : "无法读取扫码状态，请刷新二维码。（poll/local）";
                Msg(msg);
                ScanStatus(msg, true);
            }
            finally
            {
                // If the session was cancelled, CancelScan already reset these values, and a newer
                // session may own them.
                if (!ct.IsCancellationRequested)
                {
                    _exchanging = false;
                    btnScanRefresh.IsEnabled = true;
                }
            }
        }

        private void StopWechatPoll()
        {
            if (_wechatPollTimer == null) return;
            _wechatPollTimer.Stop();
            // The handler is detached and the field cleared, so a later StartWechatPoll always
            // builds a new timer.
            _wechatPollTimer.Tick -= WechatPoll_Tick;
            _wechatPollTimer = null;
        }

        private void ScanStatus(string text, bool warn = false)
        {
            txtScanStatus.Text = text;
            txtScanStatus.Foreground = (Brush)FindResource(warn ? "Ixtara.Brush.Warn" : "Ixtara.TextSoft");
        }

        private async void StartScanQr()
        {
            if (_closed || OperationInProgress || _creatingQr || _exchanging) return;
            CancellationToken ct = BeginScan();
            try
            {
                ScanStatus("正在生成二维码…");
                JObject body = await _client.CreateWechatQrAsync(true, ct);
                if (ct.IsCancellationRequested) return;
                // A missing scene becomes empty, so the QR code may still be shown but no polling
                // starts.
                _wechatScene = (string)body["scene"] ?? "";
                // service-mock：服务端未填微信密钥时 URL 不是真实微信链接，无法被扫出。
                ShowQrImage(body, imgScanQr);
                // A "mock" flag of true gives a warning instead of scan instructions; polling
                // still starts if a scene exists.
                ScanStatus((bool?)body["mock"] == true
                    ? "服务端未配置微信密钥，暂时无法生成可扫的二维码。"
                    : "请用微信「扫一扫」扫描二维码，并在手机上确认登录。", warn: (bool?)body["mock"] == true);
                StartWechatPoll();
            }
            catch (ApiException ex) when (!ct.IsCancellationRequested) { ScanStatus(ex.Message, true); }
            catch (Exception) when (ct.IsCancellationRequested) { }
            catch (Exception) { ScanStatus("生成二维码失败，请检查网络后刷新。", true); }
            finally { CreatedQr(ct); }
        }

        private static void ShowQrImage(JObject body, Image target)
        {
            string img = (string)body["image"] ?? "";
            // An empty or missing image clears the picture instead of failing.
            if (img.Length == 0) { target.Source = null; return; }
            int comma = img.IndexOf(',');
            // Any text up to the first comma, such as a data-URI header, is dropped before Base64
            // decoding; invalid Base64 throws, and StartScanQr's generic catch handles it.
            if (comma >= 0) img = img.Substring(comma + 1);
            byte[] bytes = Convert.FromBase64String(img);
            BitmapImage bitmap = new BitmapImage();
            bitmap.BeginInit();
            bitmap.StreamSource = new MemoryStream(bytes);
            // OnLoad decodes the whole image at EndInit, so the MemoryStream is not needed after
            // this method returns.
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.EndInit();
            target.Source = bitmap;
        }

        private void StartWechatPoll()
        {
            StopWechatPoll();
            if (string.IsNullOrEmpty(_wechatScene)) return;
            _wechatPollTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
            _wechatPollTimer.Tick += WechatPoll_Tick;
            _wechatPollTimer.Start();
        }

        private void ScanRefresh_Click(object sender, RoutedEventArgs e)
        {
            StartScanQr();
        }

        // ---------------- 账号页动作 ----------------

        private async void Logout_Click(object sender, RoutedEventArgs e)
        {
            await RunBusy(LogoutCore);
        }

        private async Task LogoutCore()
        {
            // The scan is cancelled before logging out, so a poll or exchange cannot log back in
            // afterwards.
            CancelScan(true);
            await Task.Run(delegate { _client.Logout(); });
            // Redrawing while logged out checks the scan tab, and RunBusy's finally then starts a
            // new QR code.
            RefreshAccountPane();
            Msg("已退出登录。");
        }

        private void CopyUserId_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                string id = valUserId.Text;
                // An empty id copies nothing, and clipboard errors only show a message.
                if (!string.IsNullOrEmpty(id)) { Clipboard.SetText(id); Msg("用户ID已复制。"); }
            }
            catch { Msg("复制失败。"); }
        }

        private async Task TryRefreshFromServer()
        {
            // Nothing is fetched without a login; on success the empty success text means no
            // message appears.
            if (!_client.LoggedIn) return;
            string message = await RefreshMembership("", "暂未确认阅读权益，请在账号页点击「刷新阅读权益」。");
            if (!string.IsNullOrEmpty(message)) Msg(message);
        }

        private async void RefreshEntitlement_Click(object sender, RoutedEventArgs e)
        {
            await RunBusy(RefreshEntitlementCore);
        }

        private async Task RefreshEntitlementCore()
        {
            // 强制从服务端刷新一次阅读权益展示。
            Msg(await RefreshMembership("阅读权益已刷新。", "暂未确认阅读权益，请稍后重试。"));
        }

        private async Task<string> RefreshMembership(string success, string offline)
        {
            string message;
            // Me runs on a worker thread and only its effect on the client's cached state is used;
            // after any handled outcome the pane is redrawn.
            try { await Task.Run(delegate { return _client.Me(); }); message = success; }
            catch (ApiException ex) when (ex.Status == 401 && !_client.LoggedIn)
            {
                // A 401 gives the sign-in message only if the client has already dropped its
                // login; otherwise it falls to the generic ApiException case.
                message = "登录已失效，请重新微信扫码登录后刷新阅读权益。";
            }
            catch (Security.EntitlementVerificationException ex) when (
                ex.UiCode == "entitlement_expired" || ex.UiCode == "inactive")
            {
                message = offline;
            }
            catch (Security.EntitlementVerificationException) { message = offline; }
            catch (ApiException) { message = offline; }
            RefreshAccountPane();
            return message;
        }

        private void Msg(string text)
        {
            txtAccountMsg.Text = text ?? "";
        }

        // ---------------- 标题栏拖动 / 关闭 ----------------

        private void Title_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Walking up the visual tree stops a click on any button inside the title bar from
            // starting a drag.
            for (DependencyObject source = e.OriginalSource as DependencyObject; source != null; source = VisualTreeHelper.GetParent(source))
            {
                if (source is Button) return;
            }
            if (e.LeftButton != MouseButtonState.Pressed) return;
            // DragMove needs the left button still pressed, and any error it raises is ignored.
            try { DragMove(); } catch { }
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            // Closing is ignored while busy, just like the Closing handler.
            if (OperationInProgress) return;
            DialogResult = false;
            Close();
        }

        private void SyncPageVisibility()
        {
            pageScan.Visibility = tabScan.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
            pageAccount.Visibility = tabAccount.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        }

        private void Tab_Checked(object sender, RoutedEventArgs e)
        {
            // This event can fire during InitializeComponent, before the pages exist.
            if (pageAccount == null) return;
            SyncPageVisibility();
            if (_client == null || !IsLoaded) return;
            // Leaving the scan tab cancels the scan, and returning to it while logged out starts a
            // new one.
            if (tabScan.IsChecked != true) CancelScan(true);
            if (tabScan.IsChecked == true && !_client.LoggedIn) StartDefaultScan();
        }
    }
}
