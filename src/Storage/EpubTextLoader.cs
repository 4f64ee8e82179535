/*
 * Reads an EPUB as trimmed plain text; when it opens with the contents heading, drops that first
 * line but keeps its newline.
 */
using System;
using EpubSharp;

namespace RalbeTra.Storage
{
    public sealed class EpubTextLoader
    {
        public string Load(string path)
        {
            string text = EpubReader.Read(path).ToPlainText();
            text = text.Trim();
            if (text.StartsWith("目录"))
            {
                try
                {
                    // With no newline, IndexOf gives -1, Substring throws, and the catch leaves
                    // the text whole.
                    text = text.Substring(text.IndexOf("\n"));
                }
                catch { }
            }

            return text;
        }
    }
}
