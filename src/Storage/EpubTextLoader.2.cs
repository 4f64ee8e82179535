/*
 * Reads an EPUB via EpubSharp as trimmed plain text; when it begins with 目录, everything before the
 * first newline is dropped, and text with no newline is returned whole.
 */
using EpubSharp;

namespace RalbeTra.Storage
{
    /// <summary>
    /// EPUB 文本加载：用 EpubSharp 读取纯文本，去掉开头的"目录"行。
    /// </summary>
    public sealed class EpubTextLoader
    {
        public string Load(string path)
        {
            EpubBook book = EpubReader.Read(path);
            // 先 Trim，再把前导"目录"行去掉
            string text = book.ToPlainText().Trim();
            if (text.StartsWith("目录"))
            {
                try { text = text.Substring(text.IndexOf("\n")); } catch { }
            }
            return text;
        }
    }
}
