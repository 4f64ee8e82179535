/*
 * Decides when to ask the update service and whether to show the update window, with a silent
 * background check after login and a manual check from the About screen. Both build an
 * UpdateClient over the given store and pass any offer to Show, which opens the modal window and
 * shuts the application down when a forced offer is not carried through.
 */
using System;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Threading;
using System.Windows;
using Newtonsoft.Json.Linq;
using RalbeTra.Storage;

namespace RalbeTra.Update
{
    /// <summary>把“是否有更新、弹不弹窗”的判断收在一处。</summary>
    public static class UpdateCheck
    {
        /// <summary>
        /// 登录后静默检查。后台线程，任何失败都不弹窗 —— 登录已经成功，用户关心的是书，
        /// 弹一个“检查更新失败”只会让人觉得程序不靠谱。
        /// </summary>
        public static void Silent(Window owner, SqliteStore store)
        {
            new Thread(() =>
            {
                try
                {
                    var client = new UpdateClient(store);
                    UpdateOffer offer = client.Check();
                    if (offer == null) return;
                    // A skipped version suppresses only optional offers; a forced offer always
                    // reaches the window.
                    if (!offer.Force && string.Equals(offer.Version, client.SkippedVersion, StringComparison.OrdinalIgnoreCase))
                        return;
                    // The check runs on a worker thread, so the window has to be opened through
                    // the owner's dispatcher.
                    owner.Dispatcher.BeginInvoke(new Action(() => Show(owner, client, offer)));
                }
                catch { /* 静默 */ }
            })
            { IsBackground = true }.Start();
        }

        /// <summary>“关于”里的手动检查。失败要说话，因为用户是主动要求的。</summary>
        public static void Manual(Window owner, SqliteStore store)
        {
            // The manual path runs the request on the calling thread, so that thread waits up to
            // the client's 8-second timeout.
            UpdateOffer offer = null;
            string err = null;
            try
            {
                var client = new UpdateClient(store);
                if (!client.Enabled)
                {
                    Dialogs.InkDialog.Info(owner, "检查更新", "更新服务没有配置。", null);
                    return;
                }
                offer = client.Check();
                if (offer == null)
                    Dialogs.InkDialog.Info(owner, "检查更新", "当前已是最新版本 " + AppVersion.Current + "。", null);
                else
                    Show(owner, client, offer);
            }
            catch (Exception ex) { err = ex.Message; }
            // Any exception from the check, whether network, status parsing or JSON, ends in this
            // one generic message.
            if (err != null)
                Dialogs.InkDialog.Info(owner, "检查更新", "暂时连不上更新服务。", null);
        }

        private static void Show(Window owner, UpdateClient client, UpdateOffer offer)
        {
            var w = new UpdateWindow(owner, client, offer);
            bool? r = w.ShowDialog();
            // 强制更新点了“现在更新”：安装器已经启动并会关掉本程序。
            // 这里再兜一层：只要还没启动安装器就退出，绝不让人带着老版本继续用。
            if (offer.Force && r != true)
                Application.Current.Shutdown();
        }
    }
}
