/*
 * Turns a PalmDB book into plain text. Record offsets come from the database header and the format
 * fields from record 0. TrailingSize cuts the extra data off each text record, which is then
 * copied or expanded by Lz77 into one shared stream. All multi-byte fields are big-endian, read by
 * U16 and U32.
 */
using System;
using System.IO;
using System.Text;

namespace Ixtara.Utils
{
    /// <summary>
    /// .mobi 书的文字：PalmDB 记录 0 的 PalmDOC/MOBI 头，文本记录解压（无压缩或 PalmDOC LZ77）后
    /// 是书的 HTML，再像 EPUB 一样转成一段一行的纯文本。
    /// </summary>
    internal static class MobiReader
    {
        public static string Read(string path)
        {
            byte[] f = File.ReadAllBytes(path);
            // The 78-byte check covers the database header up to the record count, and the type
            // and creator fields at offset 60 must read "BOOKMOBI".
            if (f.Length < 78 || Encoding.ASCII.GetString(f, 60, 8) != "BOOKMOBI")
                throw new InvalidDataException("不是 MOBI 文件");
            int count = U16(f, 76);
            var starts = new int[count + 1];
            for (int i = 0; i < count; i++) starts[i] = U32(f, 78 + i * 8);
            // This sentinel lets record i always end at starts[i + 1], the last one at the file's
            // end.
            starts[count] = f.Length;

            int r0 = starts[0];
            int compression = U16(f, r0), textLength = U32(f, r0 + 4), textRecords = U16(f, r0 + 8);
            if (compression != 1 && compression != 2)
                throw new InvalidDataException("不支持的 MOBI 压缩方式: " + compression);
            int headerLength = U32(f, r0 + 20);
            Encoding enc = U32(f, r0 + 28) == 65001 ? Encoding.UTF8 : Encoding.GetEncoding(1252);
            // MOBI 头够长时，0xF2 处的标志说明每条记录末尾附带了哪些数据。
            int extraFlags = headerLength >= 0xE4 ? U16(f, r0 + 0xF2) : 0;

            var text = new MemoryStream();
            // The i < count bound keeps starts[i + 1] inside the table when record 0 claims more
            // text records than the file has.
            for (int i = 1; i <= textRecords && i < count; i++)
            {
                int end = starts[i + 1] - TrailingSize(f, starts[i], starts[i + 1], extraFlags);
                if (compression == 1) text.Write(f, starts[i], end - starts[i]);
                else Lz77(f, starts[i], end, text);
            }
            // GetBuffer may be longer than what was written, so the decoded length is capped by
            // both Length and the declared text length.
            string html = enc.GetString(text.GetBuffer(), 0, (int)Math.Min(text.Length, textLength));
            return EpubSharp.HtmlText.ToPlainText(html);
        }

        // 记录末尾的附加数据：标志位 1..15 各有一段（长度是倒着读的变长整数），位 0 是多字节残余。
        private static int TrailingSize(byte[] f, int start, int end, int flags)
        {
            int size = 0;
            // Entries are read from the record's end inward. Example: flags 3, record ending 00 AA
            // BB 83. Bit 1 reads 0x83, whose high bit ends the number at once: 3 bytes, counting
            // its own length byte. Bit 0 then reads 00 and adds (0 & 3) + 1, so 4 bytes are cut.
            for (int bits = flags >> 1; bits != 0; bits >>= 1)
            {
                if ((bits & 1) == 0) continue;
                int value = 0, shift = 0;
                for (int i = end - size - 1; i >= start && shift < 28; i--)
                {
                    value |= (f[i] & 0x7F) << shift;
                    shift += 7;
                    if ((f[i] & 0x80) != 0) break;
                }
                size += value;
            }
            if ((flags & 1) != 0) size += (f[end - size - 1] & 3) + 1;
            return size;
        }

        private static void Lz77(byte[] f, int i, int end, MemoryStream o)
        {
            while (i < end)
            {
                int c = f[i++];
                // 0 and 0x09..0x7F are literals, and 1..8 copy that many raw bytes. 0xC0 and up
                // give a space plus the byte with bit 7 cleared (0xF4 is " t"), and 0x80..0xBF
                // start a back reference.
                if (c >= 1 && c <= 8) { o.Write(f, i, c); i += c; }
                else if (c < 0x80) o.WriteByte((byte)c);
                else if (c >= 0xC0) { o.WriteByte(0x20); o.WriteByte((byte)(c ^ 0x80)); }
                else
                {
                    // The distance takes 11 bits and the length 3 bits plus 3, so copies are 3..10
                    // bytes; bytes 0x80 0x81 give pair 129, distance 16, length 4.
                    int pair = ((c << 8) | f[i++]) & 0x3FFF, distance = pair >> 3, length = (pair & 7) + 3;
                    // 一个字节一个字节地拷，重叠的引用才能重复刚写出的字节。
                    for (int k = 0; k < length; k++) o.WriteByte(o.GetBuffer()[o.Length - distance]);
                }
            }
        }

        private static int U16(byte[] b, int i) { return (b[i] << 8) | b[i + 1]; }
        private static int U32(byte[] b, int i) { return (b[i] << 24) | (b[i + 1] << 16) | (b[i + 2] << 8) | b[i + 3]; }
    }
}
