// Stand-in helper for the accounting product's report engine output: a plain PDF 1.4 file of A4
// pages holding lines of Helvetica text, written without a PDF library.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace TelroNex.Report
{
    /// <summary>
    /// Lays lines of text out top to bottom, starting a new page when one is full. A character the
    /// fonts' WinAnsi encoding shares with Latin-1 prints as itself, any other as ?.
    /// </summary>
    internal sealed class PdfWriter
    {
        private const float PageWidth = 595, PageHeight = 842, Margin = 40;
        private readonly string title;
        private readonly List<StringBuilder> pages = new List<StringBuilder>();
        private float top;

        public PdfWriter(string title)
        {
            this.title = title;
        }

        public void Heading(string text, float size = 11)
        {
            Row(new[] { text }, true, size);
        }

        public void Line(string text)
        {
            Row(new[] { text });
        }

        public void Gap()
        {
            top -= 6;
        }

        /// <summary>
        /// One line of cells in equal columns across the page; a cell too long for its column is
        /// cut and ends in "...".
        /// </summary>
        public void Row(IList<string> cells, bool bold = false, float size = 9)
        {
            if (pages.Count == 0 || top - size < Margin)
            {
                pages.Add(new StringBuilder());
                top = PageHeight - Margin;
            }
            top -= size + 4;
            float width = (PageWidth - 2 * Margin) / cells.Count;
            for (int i = 0; i < cells.Count; i++)
            {
                pages[pages.Count - 1].AppendFormat(CultureInfo.InvariantCulture, "BT /{0} {1} Tf {2:0.##} {3:0.##} Td ({4}) Tj ET\n",
                    bold ? "F2" : "F1", size, Margin + i * width, top, Escape(Fit(cells[i] ?? "", width, size)));
            }
        }

        /// <summary>
        /// The catalog, the page tree, the two fonts, the document information, then a page and its
        /// content stream per page (its last newline ends the data, outside the stream's length),
        /// and the cross-reference table with every object's byte offset.
        /// </summary>
        public void Save(string path)
        {
            if (pages.Count == 0) Line("");
            var objects = new List<string>
            {
                "<< /Type /Catalog /Pages 2 0 R >>",
                "<< /Type /Pages /Kids [" + string.Join(" ", pages.Select((page, i) => (6 + 2 * i) + " 0 R")) + "] /Count " + pages.Count + " >>",
                "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>",
                "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica-Bold /Encoding /WinAnsiEncoding >>",
                "<< /Title (" + Escape(title) + ") /Producer (TelroNex stand-in) >>"
            };
            for (int i = 0; i < pages.Count; i++)
            {
                objects.Add("<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Resources << /Font << /F1 3 0 R /F2 4 0 R >> >> /Contents " + (7 + 2 * i) + " 0 R >>");
                objects.Add("<< /Length " + (pages[i].Length - 1) + " >>\nstream\n" + pages[i] + "endstream");
            }
            using (var output = new MemoryStream())
            {
                Write(output, "%PDF-1.4\n%\u00e2\u00e3\u00cf\u00d3\n");
                var offsets = new List<long>();
                for (int i = 0; i < objects.Count; i++)
                {
                    offsets.Add(output.Position);
                    Write(output, (i + 1) + " 0 obj\n" + objects[i] + "\nendobj\n");
                }
                long xref = output.Position;
                Write(output, "xref\n0 " + (objects.Count + 1) + "\n0000000000 65535 f \n" + string.Concat(offsets.Select(offset => offset.ToString("D10", CultureInfo.InvariantCulture) + " 00000 n \n"))
                    + "trailer\n<< /Size " + (objects.Count + 1) + " /Root 1 0 R /Info 5 0 R >>\nstartxref\n" + xref + "\n%%EOF\n");
                File.WriteAllBytes(path, output.ToArray());
            }
        }

        private static void Write(Stream output, string text)
        {
            byte[] bytes = Encoding.GetEncoding(28591).GetBytes(text);
            output.Write(bytes, 0, bytes.Length);
        }

        /// <summary>
        /// Cut by Helvetica's glyph widths, in thousandths of the font size, grouped roughly: narrow
        /// punctuation, lower case, digits, capitals.
        /// </summary>
        private static string Fit(string text, float width, float size)
        {
            Func<string, float> measure = part => part.Sum(c => c == ' ' || c == '.' || c == ',' || c == 'i' || c == 'l' || c == 'I' ? 278
                : c == '-' ? 333 : c >= 'a' && c <= 'z' ? 520 : c >= 'A' && c <= 'Z' ? 680 : 556) * size / 1000f;
            if (measure(text) <= width - 4) return text;
            while (text.Length > 0 && measure(text + "...") > width - 4) text = text.Substring(0, text.Length - 1);
            return text + "...";
        }

        private static string Escape(string text)
        {
            var escaped = new StringBuilder();
            foreach (char c in text)
            {
                if (c == '\\' || c == '(' || c == ')') escaped.Append('\\').Append(c);
                else escaped.Append(c < ' ' || (c > '~' && c < '\u00a0') || c > '\u00ff' ? '?' : c);
            }
            return escaped.ToString();
        }
    }
}
