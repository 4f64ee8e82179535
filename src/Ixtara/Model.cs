/*
 * Plain data for reading history, chapters and book lines. LineInfo classifies each line once,
 * when built, and only GetTxt reads the shared engine settings.
 */
using System.Text.RegularExpressions;
using Ixtara.Utils;

namespace Ixtara.Model
{
    /// <summary>
    /// 阅读历史的一行：文件与行号。
    /// </summary>
    public sealed class TxtInfo
    {
        public TxtInfo(string filePath, int line) { FilePath = filePath; Line = line; }
        public string FilePath { get; set; }
        public int Line { get; set; }
    }

    public enum LineType { Empty, Text, Link }

    /// <summary>
    /// 书中的一行：去掉行尾 '\r' 与首尾空白（含全角空格）后的文字及其类型。
    /// </summary>
    public class LineInfo
    {
        /// <summary>
        /// A link is a whole line holding one http or https address with no spaces, in any letter
        /// case.
        /// </summary>
        private static readonly Regex LinkRx = new Regex(@"^https?://\S+$", RegexOptions.IgnoreCase);

        public LineInfo(string lineData, int lineIndex)
        {
            // string.Trim 也去掉全角空格 U+3000。
            Txt = (lineData ?? "").TrimEnd('\r').Trim();
            LineIndex = lineIndex;
            // Type and Url are fixed here, and Url stays null except for links.
            if (Txt.Length == 0) Type = LineType.Empty;
            else if (LinkRx.IsMatch(Txt)) { Type = LineType.Link; Url = Txt; }
            else Type = LineType.Text;
        }

        // 每次取都是新的空行，调用方自己设 LineIndex。
        public static LineInfo Empty => new LineInfo(null, 0);

        public string Txt { get; }
        public LineType Type { get; }
        public string Url { get; }
        public int LineIndex { get; set; }
        public string DisplayText { get; set; }
        // 这一行换行后占几行。
        public int TextLine { get; set; }

        public string GetTxt()
        {
            // The prefix is the 1-based line number, so LineIndex 11 gives "12 他走了。".
            return EngineServices.Current.ShowCurrentLine != 0 ? (LineIndex + 1) + " " + Txt : Txt;
        }
    }

    public sealed class ChapterInfo
    {
        public ChapterInfo(int line, string title) { Line = line; Title = title; }
        public int Line { get; set; }
        public string Title { get; set; }
    }
}
