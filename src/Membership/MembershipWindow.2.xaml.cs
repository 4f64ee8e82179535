/*
 * Runs the membership center window: phone login and registration gated by an image captcha and an
 * SMS code, the cached membership state, the shop link, redeem codes, points redemption, invite
 * progress and the share package. The constructor builds a MembershipClient over the store and
 * defers Init to the Loaded event. Init draws from cached values first, then asks the server and
 * redraws if that works. Every successful login, registration or redemption saves the returned
 * state into the client before the panes are redrawn, because each pane reads the client's cached
 * fields. All feedback goes through Msg into one text block, so the last message written is the
 * one shown.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Media.Imaging;
using Newtonsoft.Json.Linq;
using RalbeTra.Storage;

namespace RalbeTra.Membership
{
    /// <summary>
    /// 会员中心：手机号登录/注册、会员状态、购买入口、兑换码与积分兑换。
    /// </summary>
    public partial class MembershipWindow : Window
    {
        /// <summary>
        /// Single source of server calls and cached account fields; every Refresh method reads
        /// Cached* values from it, so new state only shows after Save has stored it.
        /// </summary>
        private readonly MembershipClient _client;

        /// <summary>
        /// Passes an empty notice, so ShowNotice does nothing for windows opened this way.
        /// </summary>
        public MembershipWindow(SqliteStore store) : this(store, "") { }

        /// <summary>
        /// A null notice is stored as empty. Init, which may make network calls, runs on Loaded
        /// rather than inside the constructor.
        /// </summary>
        public MembershipWindow(SqliteStore store, string notice)
        {
            InitializeComponent();
            _client = new MembershipClient(store);
            _notice = notice ?? "";
            Loaded += (s, e) => Init();
        }

        private readonly System.Collections.Generic.List<Newtonsoft.Json.Linq.JObject> _plans = new System.Collections.Generic.List<Newtonsoft.Json.Linq.JObject>();
        private readonly string _notice = "";

        /// <summary>
        /// Filled from MembershipClient.LastToken after a successful login or registration and
        /// emptied on logout.
        /// </summary>
        private string _lastToken = "";

        /// <summary>把启动时传进来的提示显示出来（登录成功后会被覆盖）。</summary>
        private void ShowNotice()
        {
            // With no notice, whatever message Init already wrote stays visible.
            if (string.IsNullOrEmpty(_notice)) return;
            txtAccountMsg.Text = _notice;
            // A notice mentioning going online also replaces the footer that Init set, adding the
            // server address so the user can see which endpoint failed.
            if (_notice.Contains("联网"))
            {
                txtFooter.Text = _notice + "　服务端：" + _client.ApiBase;
            }
        }

        private void Init()
        {
            // Draws cached state first so the window shows something even offline;
            // TryRefreshFromServer below may redraw everything with server data.
            RefreshAccountPane();
            LoadLedger();
            RefreshInvite();
            TryRefreshFromServer();

            // The loopback suffix marks a locally hosted server.
            txtFooter.Text = "服务端：" + _client.ApiBase +
                             (_client.IsLoopback ? "（本机开发）" : "");

            // 推广渠道带邀请码安装的用户：登录表单填好，少一步手输
            TryPreFillInviteCode();

            // 分享包：已生成就显示「打开文件夹」
            RefreshShareButton();

            // 没登录才需要图形验证码
            if (!_client.LoggedIn) LoadCaptcha();

            // Runs last so the startup notice replaces any message the refresh and captcha above
            // just wrote. A successful login later overwrites it again.
            ShowNotice();
        }

        /// <summary>
        /// Shows either the login pane or the account pane depending on LoggedIn. When logged out
        /// it only adds the kicked-out message and leaves the account fields untouched.
        /// </summary>
        private void RefreshAccountPane()
        {
            bool loggedIn = _client.LoggedIn;
            paneLogin.Visibility = loggedIn ? Visibility.Collapsed : Visibility.Visible;
            paneAccount.Visibility = loggedIn ? Visibility.Visible : Visibility.Collapsed;
            if (!loggedIn)
            {
                if (_client.KickedOut) Msg("已在其他设备登录，本机需要重新登录。");
                return;
            }

            valPhone.Text = _client.CachedPhoneMask;
            // A value of 1 means lifetime membership and skips date handling; any other value is
            // judged by the expiry date.
            if (_client.CachedLifetime == 1)
            {
                valExpire.Text = "终身";
                valState.Text = "终身";
                valRemain.Text = "永久";
            }
            else
            {
                valExpire.Text = _client.CachedExpireAt;
                DateTime? exp = MembershipClient.ParseExpire(_client.CachedExpireAt);
                // An expiry that fails to parse is treated the same as one in the past: expired, 0
                // days.
                if (exp.HasValue && exp.Value > DateTime.Now)
                {
                    TimeSpan left = exp.Value - DateTime.Now;
                    valState.Text = "使用中";
                    // Days truncates, so 1 day 23 hours left shows as 1 day.
                    valRemain.Text = Math.Max(0, left.Days) + " 天";
                }
                else
                {
                    valState.Text = "已过期";
                    valRemain.Text = "0 天";
                }
            }
            string checkedAt = _client.CachedServerCheckedAt;
            // An empty check time means the server has not yet confirmed this state.
            valChecked.Text = string.IsNullOrEmpty(checkedAt) ? "尚未确认" : checkedAt;

            // 积分与封禁
            valPoints.Text = _client.CachedPoints.ToString();
            // Only the value 1 counts as banned. The reason text is assigned even while both ban
            // controls are collapsed.
            bool banned = _client.CachedBanned == 1;
            lblBanReason.Visibility = banned ? Visibility.Visible : Visibility.Collapsed;
            valBanReason.Visibility = banned ? Visibility.Visible : Visibility.Collapsed;
            valBanReason.Text = _client.CachedBannedReason;
        }

        // ---------------- 图形验证码 ----------------

        private void Captcha_Click(object sender, RoutedEventArgs e) { LoadCaptcha(); }

        /// <summary>
        /// Gets a captcha id from the server and keeps it in txtCaptcha.Tag, where SendSms_Click
        /// reads it, then downloads that captcha's image bytes. On failure both the image and the
        /// Tag are cleared, so a later send carries an empty captcha id.
        /// </summary>
        private void LoadCaptcha()
        {
            try
            {
                string cid = _client.Captcha();
                txtCaptcha.Tag = cid;
                byte[] img = _client.CaptchaImage(cid);
                BitmapImage bi = new BitmapImage();
                bi.BeginInit();
                bi.StreamSource = new MemoryStream(img);
                // OnLoad decodes the whole stream during EndInit, so the bitmap no longer needs
                // the MemoryStream afterwards.
                bi.CacheOption = BitmapCacheOption.OnLoad;
                bi.EndInit();
                imgCaptcha.Source = bi;
                txtCaptchaHint.Text = "";
                Msg("请输入图片中的数字。");
            }
            catch (ApiException ex)
            {
                imgCaptcha.Source = null;
                txtCaptcha.Tag = null;
                Msg(ex.Message);
            }
            catch (Exception ex)
            {
                imgCaptcha.Source = null;
                txtCaptcha.Tag = null;
                Msg("图形验证码加载失败：" + ex.Message);
            }
        }

        // ---------------- 发送短信验证码 ----------------

        private void SendSms_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // A Tag that is null because no captcha loaded becomes an empty id.
                string captchaId = txtCaptcha.Tag as string ?? "";
                // Anything other than the login radio being checked counts as registration.
                string purpose = rbPurposeLogin.IsChecked == true ? "login" : "register";
                _client.SendSms(txtPhone.Text.Trim(), captchaId,
                                txtCaptcha.Text.Trim(), purpose);
                Msg("验证码已发送（用途：" + (purpose == "login" ? "登录" : "注册") + "）。");
            }
            catch (ApiException ex)
            {
                Msg(ex.Message);
            }
        }

        // ---------------- 登录/注册（必须短信） ----------------

        private void Login_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Login sends phone, password and SMS code. AfterAuth runs before Msg so the
                // success text replaces anything the redraws wrote.
                var st = _client.Login(txtPhone.Text.Trim(), txtPassword.Password,
                                       txtSmsCode.Text.Trim());
                AfterAuth(st);
                Msg("已登录。");
            }
            catch (ApiException ex)
            {
                // Only a missing SMS code gets a hint to press send; every other error shows the
                // server's own message.
                if (ex.Code == "sms_required") Msg("登录需要短信验证码，请先点「发送」。");
                else if (ex.Code == "sms_invalid" || ex.Code == "sms_expired") Msg(ex.Message);
                else Msg(ex.Message);
            }
        }

        private void Register_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Registration also sends the invite code field, which TryPreFillInviteCode may
                // already have filled.
                var st = _client.Register(txtPhone.Text.Trim(), txtPassword.Password,
                                          txtSmsCode.Text.Trim(), txtInviteCode.Text.Trim());
                AfterAuth(st);
                Msg("注册成功。");
            }
            catch (ApiException ex)
            {
                Msg(ex.Message);
            }
        }

        // ---------------- 预填邀请码（渠道带码安装） ----------------

        /// <summary>
        /// 推广渠道带邀请码安装的用户：
        /// 1. 优先读本地配置里的邀请码——免网络；
        /// 2. 没有再问服务端 pre-register。
        /// 已登录或表单里已有内容就不动，避免覆盖用户输入。
        /// </summary>
        private void TryPreFillInviteCode()
        {
            // Does nothing once logged in or when the user has typed a code, so input is never
            // overwritten.
            if (_client.LoggedIn) return;
            if (!string.IsNullOrWhiteSpace(txtInviteCode.Text)) return;

            // A code from local configuration wins and avoids any network call.
            string conf = InviteConfig.Code;
            if (!string.IsNullOrEmpty(conf)) { txtInviteCode.Text = conf; return; }

            try
            {
                string code = _client.PreRegister();
                // Fills the field only when the server returned a code and the field is still
                // blank.
                if (!string.IsNullOrEmpty(code) && string.IsNullOrWhiteSpace(txtInviteCode.Text))
                {
                    txtInviteCode.Text = code;
                    Msg("已从邀请链接填入邀请码。");
                }
            }
            catch
            {
                // 离线/无归因：不影响正常注册，邀请码照常手输即可。
            }
        }

        private void AfterAuth(AccountState st)
        {
            // Stores the token and the returned state before any redraw, because
            // RefreshAccountPane and the others read LoggedIn and the cached values from the
            // client.
            _lastToken = MembershipClient.LastToken;
            _client.SaveToken(_lastToken);
            _client.Save(st);
            _client.ClearKickedOut();   // 重新登录是用户自己的操作，撤掉占位
            RefreshAccountPane();
            RefreshInvite();
            LoadLedger();
            RefreshShareButton();
        }

        /// <summary>
        /// Clears the ledger list directly instead of calling LoadLedger. The share button is not
        /// refreshed here.
        /// </summary>
        private void Logout_Click(object sender, RoutedEventArgs e)
        {
            _client.Logout();
            _lastToken = "";
            RefreshAccountPane();
            RefreshInvite();
            lstLedger.Items.Clear();
            Msg("已退出登录。");
        }

        // 购买入口（付完复制兑换码）
        private void BuyLifetime_Click(object sender, RoutedEventArgs e)
        {
            string url = "https://shop.example/item/lifetime";
            if (string.IsNullOrWhiteSpace(url))
            {
                Msg("商品页尚未配置。");
                valBuyHint.Text = "商品页尚未配置";
                return;
            }
            try
            {
                // UseShellExecute makes the shell open the URL in the default browser instead of
                // treating it as an executable path.
                Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });
                valBuyHint.Text = "已在浏览器打开商品页";
                Msg("已用浏览器打开商品页。付款后把兑换码粘贴到下方。");
            }
            catch (Exception ex)
            {
                valBuyHint.Text = "";
                Msg("打开商品页失败：" + ex.Message);
            }
        }

        private void RedeemCode_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The trimmed code goes to the server. The returned state is saved and the panes
                // are redrawn through AfterChange.
                var st = _client.RedeemCode(txtRedeemCode.Text.Trim());
                _client.Save(st);
                AfterChange();
                Msg("兑换成功。");
            }
            catch (ApiException ex)
            {
                // Two known error codes get local wording; any other code shows the server
                // message.
                if (ex.Code == "already_lifetime") Msg("已经是终身会员，无需兑换。");
                else if (ex.Code == "code_used") Msg("这张兑换码已经被使用过了。");
                else Msg(ex.Message);
            }
        }

        private void RedeemPoints_Click(object sender, RoutedEventArgs e)
        {
            int n;
            // Rejects non-numeric input and values of zero or below, for example "abc", "0" or
            // "-5".
            if (!int.TryParse(txtRedeemPoints.Text.Trim(), out n) || n <= 0)
            {
                Msg("请输入要兑换的积分数。");
                return;
            }
            // The cached lifetime flag blocks the call locally. If the cache is stale, the
            // server's already_lifetime code is handled below.
            if (_client.CachedLifetime == 1) { Msg("终身会员无需兑换。"); return; }
            try
            {
                var st = _client.RedeemPoints(n);
                _client.Save(st);
                AfterChange();
                Msg("兑换成功，到期日已延长。");
            }
            catch (ApiException ex)
            {
                if (ex.Code == "already_lifetime") Msg("已经是终身会员，无需兑换。");
                else if (ex.Code == "insufficient_points") Msg("积分不足。");
                else Msg(ex.Message);
            }
        }

        private void LoadLedger()
        {
            lstLedger.Items.Clear();
            // Leaves the list empty when logged out, since the ledger is per account.
            if (!_client.LoggedIn) return;
            try
            {
                // Requests at most 50 entries. In the format, +#;-#;0 writes 10 as "+10", -3 as
                // "-3" and 0 as "0", and a missing delta is read as 0.
                foreach (JObject it in _client.PointsLedger(50))
                {
                    lstLedger.Items.Add(string.Format("{0}　{1:+#;-#;0}　{2}",
                        (string)it["created_at"],
                        ((int?)it["delta"]).GetValueOrDefault(),
                        ReasonText((string)it["reason"])));
                }
            }
            catch (ApiException) { /* 离线：流水空着，不影响主流程 */ }
        }

        /// <summary>
        /// Maps known reason codes to display text. Unknown codes are shown as they are, and null
        /// becomes an empty string.
        /// </summary>
        private static string ReasonText(string reason)
        {
            switch (reason)
            {
                case "invite": return "邀请他人";
                case "invited": return "被邀请";
                case "pay_gift": return "支付赠送";
                case "redeem": return "兑换天数";
                case "code": return "兑换码";
                default: return reason ?? "";
            }
        }

        // ---------------- 邀请 ----------------

        private void RefreshInvite()
        {
            txtInviteUrl.Text = _client.CachedInviteUrl;
            valInviteCount.Text = _client.CachedInviteCount.ToString();
            if (_client.CachedLifetime == 1)
            {
                valInviteLeft.Text = "已是终身";
            }
            else
            {
                // Counts remaining invites against a target of 20; zero or fewer means the
                // lifetime condition is met.
                int left = MembershipClient.RemainingInvites(20, _client.CachedInviteCount);
                valInviteLeft.Text = left <= 0 ? "已满足终身条件" : "距离终身还差 " + left + " 人";
            }
        }

        private void CopyInvite_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // An empty link copies nothing and shows no message. Clipboard errors are caught
                // and reported as a copy failure.
                if (!string.IsNullOrEmpty(txtInviteUrl.Text))
                {
                    Clipboard.SetText(txtInviteUrl.Text);
                    Msg("邀请链接已复制。");
                }
            }
            catch { Msg("复制失败。"); }
        }

        /// <summary>
        /// 分享包：button 文案随状态切换。
        /// 没有包 → 点了生成；已经有包 → 点了直接打开所在文件夹。
        /// </summary>
        private void RefreshShareButton()
        {
            // The button text depends only on whether the zip exists at PathOf, not on whether it
            // was built for the current account.
            if (File.Exists(SharePackage.PathOf(_client)))
            {
                btnSharePack.Content = "打开分享包文件夹";
                valShareHint.Text = SharePackage.FileName + " 已生成";
            }
            else
            {
                btnSharePack.Content = "生成推广包";
                valShareHint.Text = "";
            }
        }

        private void SharePack_Click(object sender, RoutedEventArgs e)
        {
            // Building needs the invite URL and code from the logged-in account.
            if (!_client.LoggedIn)
            {
                Msg("请先登录再生成推广包。");
                return;
            }
            string path = SharePackage.PathOf(_client);
            // An existing package is never rebuilt here; the folder is only opened.
            if (File.Exists(path))
            {
                SharePackage.OpenFolder(path);
                Msg("分享包已存在，已打开所在文件夹。");
                RefreshShareButton();
                return;
            }
            try
            {
                // Build downloads the package and writes it to path, returning the invite code it
                // wrote so the hint can show it.
                string code = SharePackage.Build(_client.CachedInviteUrl,
                                                 _client.CachedInviteCode(),
                                                 path, "https://downloads.example/download/reader.zip");
                SharePackage.OpenFolder(path);
                valShareHint.Text = SharePackage.FileName + " 已生成（邀请码 " + code + "）";
                Msg("推广包已生成并打开所在文件夹。");
            }
            catch (Exception ex)
            {
                valShareHint.Text = "";
                Msg("生成推广包失败：" + ex.Message);
            }
            // Runs after both success and failure so the button matches whether the file now
            // exists.
            RefreshShareButton();
        }

        private void TryRefreshFromServer()
        {
            if (!_client.LoggedIn) return;
            try
            {
                var st = _client.Me();
                _client.Save(st);
                RefreshAccountPane();
                RefreshInvite();
                LoadLedger();
                RefreshShareButton();
            }
            catch (ApiException ex)
            {
                // A 401 redraws the pane from whatever the client now reports and asks for a new
                // login. Other errors keep the cached state and show nothing.
                if (ex.Status == 401)
                {
                    RefreshAccountPane();
                    Msg("已在其他设备登录，本机需要重新登录。");
                }
                // 离线 / 服务端临时不可达：不弹窗、不清本地
            }
        }

        /// <summary>
        /// Redraws account, invite and ledger after a redemption; the share button is left alone
        /// because a redemption does not change the package.
        /// </summary>
        private void AfterChange()
        {
            RefreshAccountPane();
            RefreshInvite();
            LoadLedger();
        }

        // ---------------- 小工具 ----------------

        private void Msg(string text) { txtAccountMsg.Text = text ?? ""; }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            // Reports false to a caller that opened the window with ShowDialog.
            DialogResult = false;
            Close();
        }
    }
}
