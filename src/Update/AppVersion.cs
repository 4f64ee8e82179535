/*
 * Reports the running assembly's version and compares four-part dotted version strings number by
 * number, so the update check can tell whether an offered version is newer.
 */
using System;
using System.Reflection;

namespace RalbeTra.Update
{
    /// <summary>
    /// 当前版本号，取自程序集的 AssemblyVersion。
    /// </summary>
    public static class AppVersion
    {
        public static string Current
        {
            get
            {
                System.Version v = Assembly.GetExecutingAssembly().GetName().Version;
                return v == null ? "0.0.0.0" : v.ToString();
            }
        }

        /// <summary>拆成四段数；格式不对就返回 false。</summary>
        public static bool TryParse(string raw, out int[] parts)
        {
            parts = null;
            if (string.IsNullOrWhiteSpace(raw)) return false;
            string[] a = raw.Trim().Split('.');
            // Exactly four parts are required, so "1.2.3" fails.
            if (a.Length != 4) return false;
            var n = new int[4];
            for (int i = 0; i < 4; i++)
            {
                int v;
                if (!int.TryParse(a[i], out v) || v < 0) return false;
                n[i] = v;
            }
            parts = n;
            return true;
        }

        /// <returns>a&gt;b 正数，相等 0，格式不对也当 0（不触发更新）</returns>
        public static int Compare(string a, string b)
        {
            int[] x, y;
            if (!TryParse(a, out x) || !TryParse(b, out y)) return 0;
            for (int i = 0; i < 4; i++)
                if (x[i] != y[i]) return x[i] - y[i];
            return 0;
        }
    }
}
