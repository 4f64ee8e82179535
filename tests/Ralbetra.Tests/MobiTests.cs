/*
 * Builds small MOBI files by hand, with one record for the text. It checks that PalmDOC-compressed
 * text opens as lines and that other files and compression modes are refused.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace Ralbetra.Tests
{
    public class MobiTests
    {
        [Fact]
        public void PalmDocCompressedMobiOpensAsLines()
        {
            using (var dir = new TempDir())
            {
                var text = new List<byte>();
                text.AddRange(Encoding.ASCII.GetBytes("<p>"));
                byte[] title = Encoding.UTF8.GetBytes("第一章");
                // A literal run holds at most 8 bytes, so the 9-byte UTF-8 title takes a run of 8
                // and a run of 1.
                text.Add(8); text.AddRange(title.Take(8));
                text.Add(1); text.Add(title[8]);
                text.AddRange(Encoding.ASCII.GetBytes("</p><p>tick"));
                text.Add(0x74 ^ 0x80); // " t"
                text.AddRange(Encoding.ASCII.GetBytes("ock"));
                int distance = "</p><p>tick tock".Length; // back to the first "</p>"
                // Distance 16 goes in the upper bits and length 4 is stored as 1: pair 129,
                // written as 0x80 0x81.
                int pair = (distance << 3) | (4 - 3);
                text.Add((byte)(0x80 | (pair >> 8))); text.Add((byte)pair);
                // extra data: a multibyte byte, then one trailing entry of three bytes
                text.AddRange(new byte[] { 0x00, 0xAA, 0xBB, 0x83 });
                string path = dir.File("book.mobi");
                File.WriteAllBytes(path, Mobi(2, Encoding.UTF8.GetByteCount("<p>第一章</p><p>tick tock</p>"), text.ToArray()));

                Assert.Equal(new[] { "第一章", "tick tock" }, BookTests.OpenLines(path));
            }
        }

        [Fact]
        public void OtherFilesAndCompressionsFail()
        {
            using (var dir = new TempDir())
            {
                // The text is longer than 78 bytes, so it fails on the type and creator check, not
                // on size.
                File.WriteAllText(dir.File("a.mobi"), "just some text, not a palm database at all, but long enough to hold a header of seventy-eight bytes");
                Assert.Contains("MOBI", Assert.Throws<InvalidDataException>(() => BookTests.OpenLines(dir.File("a.mobi"))).Message);
                // Any compression other than 1 or 2 is refused, with its value in the message.
                File.WriteAllBytes(dir.File("b.mobi"), Mobi(17480, 1, new byte[] { 1 }));
                Assert.Contains("17480", Assert.Throws<InvalidDataException>(() => BookTests.OpenLines(dir.File("b.mobi"))).Message);
            }
        }

        // A PalmDB of two records: record 0 with the PalmDOC and MOBI headers (UTF-8, extra-data
        // flags 3), record 1 the text.
        private static byte[] Mobi(int compression, int textLength, byte[] record)
        {
            // 0xF4 bytes reach the extra-data flags at 0xF2, and header length 0xE8 is at least
            // 0xE4, so MobiReader reads them; MobiReader does not read the 4096 at offset 10.
            var r0 = new byte[0xF4];
            Put(r0, 0, compression, 2); Put(r0, 4, textLength, 4); Put(r0, 8, 1, 2); Put(r0, 10, 4096, 2);
            Encoding.ASCII.GetBytes("MOBI").CopyTo(r0, 16);
            Put(r0, 20, 0xE8, 4); Put(r0, 28, 65001, 4); Put(r0, 0xF2, 3, 2);
            var f = new byte[78 + 16];
            Encoding.ASCII.GetBytes("BOOKMOBI").CopyTo(f, 60);
            // Two record entries follow the 78-byte header, so record 0 starts at 94 and record 1
            // right after record 0's 0xF4 bytes.
            Put(f, 76, 2, 2); Put(f, 78, f.Length, 4); Put(f, 86, f.Length + r0.Length, 4);
            return f.Concat(r0).Concat(record).ToArray();
        }

        private static void Put(byte[] b, int at, int value, int size)
        {
            // Writes big-endian, last byte first.
            for (int i = size - 1; i >= 0; i--, value >>= 8) b[at + i] = (byte)value;
        }
    }
}
