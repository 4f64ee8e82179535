// Stand-in for the EpubSharp library (not served by any registry here). It holds only what
// the reader calls: EpubReader.Read(path) and EpubBook.ToPlainText(). The reading itself is
// handed on to the served package VersOne.Epub; this file turns the reading-order documents
// into plain text, one paragraph or heading a line.
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;

namespace EpubSharp
{
    public static class EpubReader
    {
        public static EpubBook Read(string path)
        {
            return new EpubBook(VersOne.Epub.EpubReader.ReadBook(path));
        }
    }

    public sealed class EpubBook
    {
        private readonly VersOne.Epub.EpubBook _book;

        internal EpubBook(VersOne.Epub.EpubBook book) { _book = book; }

        public string ToPlainText()
        {
            return string.Join("\n", _book.ReadingOrder.Select(d => HtmlText.ToPlainText(d.Content)));
        }
    }

    /// <summary>
    /// HTML to plain text: one paragraph, heading or line break a line, tags dropped, entities
    /// decoded, blank lines left out.
    /// </summary>
    public static class HtmlText
    {
        private static readonly Regex Hidden = new Regex(@"<(head|script|style)\b.*?</\1\s*>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        private static readonly Regex Breaks = new Regex(@"<(br|/?p|/?div|/?h[1-6]|/?li|/?tr|/?blockquote)\b[^>]*>", RegexOptions.IgnoreCase);
        private static readonly Regex Tags = new Regex(@"<[^>]*>");

        public static string ToPlainText(string html)
        {
            string text = Hidden.Replace(html ?? "", "");
            text = Breaks.Replace(text, "\n");
            text = WebUtility.HtmlDecode(Tags.Replace(text, ""));
            return string.Join("\n", text.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0));
        }
    }
}
