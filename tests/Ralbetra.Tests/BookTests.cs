/*
 * Book-loading tests follow the reader's own path. OpenLines sets the EPUB loader on the shared
 * engine services, reads the file through Util.GetFileString and splits it into raw lines for
 * comparison. LineInfo rules and chapter detection are checked on their own.
 */
using System.IO;
using System.IO.Compression;
using System.Text;
using Ixtara.Model;
using Ixtara.Utils;
using RalbeTra.Storage;
using Xunit;

namespace Ralbetra.Tests
{
    public class BookTests
    {
        // What MainWindow.OpenText does with a path, with the EPUB loader wired as App wires it.
        internal static string[] OpenLines(string path)
        {
            EngineServices.Current.EpubToPlainText = new EpubTextLoader().Load;
            // Splitting only on '\n' leaves each CRLF line's '\r' in place, and LineInfo removes
            // it later.
            return Util.GetFileString(SqliteStore.NormalizeFilePath(path)).Split('\n');
        }

        [Fact]
        public void TextBooksAreDecodedByTheirBytes()
        {
            using (var dir = new TempDir())
            {
                // GB18030 bytes for Chinese are not valid UTF-8, so this file reaches the GB18030
                // fallback.
                File.WriteAllBytes(dir.File("gbk.txt"), Encoding.GetEncoding("GB18030").GetBytes("第一章 山门\r\n　　他走了。"));
                Assert.Equal(new[] { "第一章 山门\r", "　　他走了。" }, OpenLines(dir.File("gbk.txt")));
                File.WriteAllText(dir.File("bom.txt"), "序章\n风起", new UTF8Encoding(true));
                Assert.Equal(new[] { "序章", "风起" }, OpenLines(dir.File("bom.txt")));
                // WriteAllText with this encoding writes an FE FF mark first, which Decode strips.
                File.WriteAllText(dir.File("utf16.txt"), "楔子", Encoding.BigEndianUnicode);
                Assert.Equal(new[] { "楔子" }, OpenLines(dir.File("utf16.txt")));
            }
        }

        [Fact]
        public void EpubOpensAsOneParagraphALineWithoutItsContentsLine()
        {
            using (var dir = new TempDir())
            {
                string path = dir.File("book.epub");
                WriteEpub(path,
                    "<html><head><title>x</title></head><body><p>目录</p><p>第一章</p></body></html>",
                    "<html><body><h1>第一章 风起</h1><p>他说：&ldquo;走吧&rdquo;&amp;<b>笑</b>了。</p></body></html>");
                // Of the contents page only its "目录" paragraph is gone; entities are decoded and
                // the inline tag drops away without a line break.
                Assert.Equal(new[] { "", "第一章", "第一章 风起", "他说：“走吧”&笑了。" }, OpenLines(path));
            }
        }

        [Fact]
        public void LineRulesAndLineNumbers()
        {
            var text = new LineInfo("　　他走了。 \r", 11);
            Assert.Equal(LineType.Text, text.Type);
            Assert.Equal("他走了。", text.Txt);
            var link = new LineInfo("https://example.org/a?b=1\r", 2);
            Assert.Equal(LineType.Link, link.Type);
            Assert.Equal("https://example.org/a?b=1", link.Url);
            // U+3000 counts as whitespace for Trim, so this line is empty.
            Assert.Equal(LineType.Empty, new LineInfo(" \u3000\r", 3).Type);
            Assert.Equal(LineType.Empty, new LineInfo(null, 3).Type);
            try
            {
                // ShowCurrentLine lives on shared engine state, so the finally block restores it
                // for the other tests.
                EngineServices.Current.ShowCurrentLine = 1;
                Assert.Equal("12 他走了。", text.GetTxt());
            }
            finally { EngineServices.Current.ShowCurrentLine = 0; }
            Assert.Equal("他走了。", text.GetTxt());
        }

        [Fact]
        public void ChapterHeadingsAreFoundAndLongSentencesRejected()
        {
            foreach (var t in new[] { "第十二章 风起", "第3回", "第一卷 山门", "第十节", "序章", "楔子", "番外一", "Chapter 7" })
                Assert.True(Util.CheckIsChapterTitle(t, true), t);
            // This sentence does match the heading pattern; only its length over 30 characters
            // makes strict mode reject it.
            Assert.False(Util.CheckIsChapterTitle("第一章的故事讲到这里，他终于明白了师父当年为什么要离开山门去往远方。", true));
            Assert.False(Util.CheckIsChapterTitle("他走了。", true));
            Assert.False(Util.CheckIsChapterTitle("", true));
        }

        /// <summary>
        /// Builds a minimal EPUB 2 package. container.xml points at content.opf, whose manifest
        /// lists the NCX and each chapter file c0, c1, and so on, and whose spine keeps the given
        /// order.
        /// </summary>
        private static void WriteEpub(string path, params string[] chapters)
        {
            using (var zip = ZipFile.Open(path, ZipArchiveMode.Create))
            {
                Add(zip, "mimetype", "application/epub+zip");
                Add(zip, "META-INF/container.xml", "<?xml version=\"1.0\"?><container version=\"1.0\" xmlns=\"urn:oasis:names:tc:opendocument:xmlns:container\"><rootfiles><rootfile full-path=\"content.opf\" media-type=\"application/oebps-package+xml\"/></rootfiles></container>");
                var manifest = new StringBuilder("<item id=\"ncx\" href=\"toc.ncx\" media-type=\"application/x-dtbncx+xml\"/>");
                var spine = new StringBuilder();
                for (int i = 0; i < chapters.Length; i++)
                {
                    Add(zip, "c" + i + ".xhtml", chapters[i]);
                    manifest.Append("<item id=\"c" + i + "\" href=\"c" + i + ".xhtml\" media-type=\"application/xhtml+xml\"/>");
                    spine.Append("<itemref idref=\"c" + i + "\"/>");
                }
                Add(zip, "content.opf", "<?xml version=\"1.0\"?><package xmlns=\"http://www.idpf.org/2007/opf\" version=\"2.0\" unique-identifier=\"id\"><metadata xmlns:dc=\"http://purl.org/dc/elements/1.1/\"><dc:title>书</dc:title><dc:identifier id=\"id\">x</dc:identifier></metadata><manifest>"
                    + manifest + "</manifest><spine toc=\"ncx\">" + spine + "</spine></package>");
                Add(zip, "toc.ncx", "<?xml version=\"1.0\"?><ncx xmlns=\"http://www.daisy.org/z3986/2005/ncx/\" version=\"2005-1\"><head/><docTitle><text>书</text></docTitle><navMap/></ncx>");
            }
        }

        private static void Add(ZipArchive zip, string name, string text)
        {
            // Entries are written as UTF-8 without a byte order mark.
            using (var w = new StreamWriter(zip.CreateEntry(name).Open(), new UTF8Encoding(false))) w.Write(text);
        }
    }
}
