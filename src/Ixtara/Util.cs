/*
 * Shared helpers: a short MD5 key, logging through the engine's logger, reading a book file into
 * one string by extension and byte sniffing, and a chapter-heading test.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace Ixtara.Utils
{
    public static class Util
    {
        // 严格模式下，标题最多这么长；更长的是以"第…章"开头的正文。
        private const int MaxTitleLength = 30;

        private static readonly Regex ChapterRx = new Regex(
            @"^(第[0-9０-９零〇一二两三四五六七八九十百千万]+[章回卷节集部篇]|序章|楔子|番外|Chapter\s*[0-9]+)",
            RegexOptions.IgnoreCase);

        /// <summary>
        /// MD5 的 16 位写法：摘要中间 8 个字节的十六进制。
        /// </summary>
        public static string GetMD5_16(string s)
        {
            using (var md5 = MD5.Create())
            {
                byte[] hash = md5.ComputeHash(Encoding.UTF8.GetBytes(s ?? ""));
                var sb = new StringBuilder(16);
                // Bytes 4..11 of the 16-byte digest give 16 hex digits, and a null string hashes
                // as the empty one.
                for (int i = 4; i < 12; i++) sb.Append(hash[i].ToString("x2"));
                return sb.ToString();
            }
        }

        public static void AddLog(string msg)
        {
            var log = EngineServices.Current.Log;
            // Without a logger the message is dropped.
            if (log != null) log.Log(msg);
        }

        /// <summary>
        /// 整本书的文字。.epub 交给 EpubToPlainText，.mobi 由 MobiReader 读，其余按字节判断编码。
        /// </summary>
        public static string GetFileString(string path)
        {
            // The extension match is case-insensitive, so .EPUB and .Mobi take the same paths.
            string ext = Path.GetExtension(path).ToLowerInvariant();
            if (ext == ".epub") return EngineServices.Current.EpubToPlainText(path);
            if (ext == ".mobi") return MobiReader.Read(path);
            return Decode(File.ReadAllBytes(path));
        }

        // BOM 优先；否则合法的 UTF-8 按 UTF-8；再否则按 GB18030（中文小说多为 GBK）。
        private static string Decode(byte[] b)
        {
            if (b.Length >= 3 && b[0] == 0xEF && b[1] == 0xBB && b[2] == 0xBF) return Encoding.UTF8.GetString(b, 3, b.Length - 3);
            if (b.Length >= 2 && b[0] == 0xFF && b[1] == 0xFE) return Encoding.Unicode.GetString(b, 2, b.Length - 2);
            if (b.Length >= 2 && b[0] == 0xFE && b[1] == 0xFF) return Encoding.BigEndianUnicode.GetString(b, 2, b.Length - 2);
            // The strict decoder throws on any invalid byte sequence, which is what sends GBK or
            // GB18030 text to the fallback; pure ASCII is valid UTF-8 and stays on this path.
            try { return new UTF8Encoding(false, true).GetString(b); }
            catch (DecoderFallbackException) { return Encoding.GetEncoding("GB18030").GetString(b); }
        }

        /// <summary>
        /// 章节标题：第…章/回/卷/节、序章、楔子、番外、Chapter N。strict 时还须是短行。
        /// </summary>
        public static bool CheckIsChapterTitle(string title, bool strict)
        {
            if (string.IsNullOrWhiteSpace(title)) return false;
            title = title.Trim();
            if (strict && title.Length > MaxTitleLength) return false;
            // The pattern is anchored only at the start, so without strict any line beginning with
            // a heading word counts. The length limit is what rejects long sentences such as
            // "第一章的故事…".
            return ChapterRx.IsMatch(title);
        }
    }
}
