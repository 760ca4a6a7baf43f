/*
 * Converts an HTML report into a PDF with MigraDoc. The HTML is first patched until it parses as
 * XML, then the children of Body are walked recursively and turned into paragraphs, headings and
 * tables, and the finished document is rendered and saved. Parsing shares state through fields: an
 * indent and a stack of section titles, driven by particular div ids, set indentation, heading
 * spacing and text prefixes. The first H2 triggers a table of contents whose links target
 * bookmarks placed on the H2 texts. Table columns are sized by measuring text with PdfSharpCore on
 * a scratch page, which Dispose releases.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Xml.Linq;

using MigraDocCore.DocumentObjectModel;
using MigraDocCore.DocumentObjectModel.Tables;
using MigraDocCore.Rendering;

using PdfSharpCore.Drawing;
using PdfSharpCore.Pdf;

namespace Launcher
{
    /// <summary>
    /// Each instance runs a single conversion, since fields such as _firstPage, _sections and
    /// _curIndent carry parse state; Convert creates it, uses it once and disposes it.
    /// </summary>
    internal class PdfConverter : IDisposable
    {
        public static void Convert(string htmlPath, string pdfPath)
        {
            // The using block makes Dispose run even when parsing or rendering throws.
            using (PdfConverter instance = new PdfConverter())
            {
                instance.ConvertInternal(htmlPath, pdfPath);
            }
        }

        private XDocument _htmlDoc;
        private Document _doc;
        private Unit _contentWidth;
        private Unit _curIndent;
        /// <summary>
        /// Stays true until the first H2 has produced the table of contents; every later H2 opens a
        /// new section instead.
        /// </summary>
        private bool _firstPage = true;
        private string _refPath;
        /// <summary>
        /// Text of the most recent heading div; a SectionDiv or CollectionDiv pushes it onto
        /// _sections.
        /// </summary>
        private string _curHeader;
        private Paragraph _lastHeader;
        private Table _lastTable;
        private List<string> _tempFiles = new List<string>();
        /// <summary>
        /// Count is the current nesting depth; it selects heading spacing and decides whether title
        /// prefixes are used.
        /// </summary>
        private Stack<string> _sections = new Stack<string>();
        /// <summary>
        /// Heading spacing in points, indexed by _sections.Count, so the eight entries cover depths
        /// 0 to 7; at depth 0 a heading gets 0 before and 16 after.
        /// </summary>
        private int[] _spaceBefore = { 0, 16, 12, 8, 8, 8, 8, 8 };
        private int[] _spaceAfter = { 16, 8, 6, 4, 4, 4, 4, 4 };
        /// <summary>
        /// Scratch document and graphics used only for measuring text; MeasureString creates both
        /// together on its first call.
        /// </summary>
        private PdfDocument _measureDoc;
        private XGraphics _measureGfx;

        private PdfConverter()
        {
        }

        public void Dispose()
        {
            // Checking only _measureDoc is enough because the two are always created together.
            if (_measureDoc != null)
            {
                _measureDoc.Dispose();
                _measureGfx.Dispose();
            }

            foreach (string file in _tempFiles)
            {
                // Failures are swallowed so that one locked file neither stops the remaining
                // deletions nor makes Dispose throw.
                try { File.Delete(file); } catch { }
            }
            _tempFiles.Clear();
        }

        private void ConvertInternal(string htmlPath, string pdfPath)
        {
            _refPath = Path.GetDirectoryName(htmlPath);

            // Load and parse HTML file.
            // Must exclude 'meta' elements which clash with XHTML standard.
            const string metaMatch = "<meta ";
            // Only lines whose trimmed text starts with a meta tag are dropped, because such tags
            // are left unclosed in HTML and XDocument.Parse would reject them.
            string xhtml = string.Join(Environment.NewLine,
                File.ReadAllLines(htmlPath).Where(l => !l.TrimStart().StartsWith(metaMatch, StringComparison.OrdinalIgnoreCase)));
            // Only the exact uppercase forms are made self-closing; any other unclosed tag still
            // makes Parse throw.
            xhtml = xhtml.Replace("<HR>", "<HR/>")
                         .Replace("<BR>", "<BR/>");
            // XML names are case-sensitive, so the body element must be spelled Body for the loop
            // below to find it.
            _htmlDoc = XDocument.Parse(xhtml);

            // Setup PDF properties.
            _doc = new Document();
            DefineStyles(_doc);
            PageSetup pageStyle = _doc.DefaultPageSetup;
            pageStyle.LeftMargin = Unit.FromCentimeter(2);
            pageStyle.RightMargin = Unit.FromCentimeter(1);

            // With a 21 cm page this leaves 18 cm; ParseTable further subtracts the current
            // indent.
            _contentWidth = pageStyle.PageWidth - pageStyle.LeftMargin - pageStyle.RightMargin;
            // This first section takes all content up to the second H2, and AddFooter writes its
            // footer.
            _doc.AddSection();

            foreach (var elem in _htmlDoc.Root.Element("Body").Elements())
            {
                // Each top-level element starts with Normal style and no div id, bold, italic or
                // prefix.
                ParseElement(elem, "Normal", "", false, false, "");
            }

            // This must run after parsing, because _lastHeader and _lastTable are only set while
            // elements are parsed. Both stay null if the body has no heading or no table, and
            // are then skipped.
            AddFooter();
            if (_lastHeader != null) _lastHeader.Format.SpaceBefore = 40;
            if (_lastTable != null) _lastTable.Borders.Width = 0;

            // The true argument makes the renderer write text with Unicode encoding.
            PdfDocumentRenderer renderer = new PdfDocumentRenderer(true)
            {
                Document = _doc
            };
            renderer.RenderDocument();
            renderer.PdfDocument.Save(pdfPath);
        }

        /// <summary>
        /// Lists every H2 of the whole document, not only those parsed so far, and tags each with a
        /// tocid attribute that ParseElement later turns into a bookmark; it must therefore run
        /// before any H2 text is parsed, which the first-H2 trigger ensures.
        /// </summary>
        private void AddToc()
        {
            // Add TOC entries in the last section alone at a specific position.
            Section curSection = _doc.LastSection;
            curSection.AddParagraph().Format.SpaceBefore = 40;

            foreach (var elem in _htmlDoc.Descendants("H2"))
            {
                // The 32 hex digits of a new Guid are cut to their last 22 characters, which serve
                // as both bookmark name and link target.
                string id = Guid.NewGuid().ToString("N").Substring(10);
                elem.Add(new XAttribute("tocid", id));

                Paragraph tocPara = curSection.AddParagraph();
                tocPara.Style = "TOC";

                Hyperlink link = tocPara.AddHyperlink(id);
                link.AddText(elem.Value.Trim());
                // The tab jumps to the right-aligned, dot-led stop of the TOC style, so page
                // numbers line up at the right edge.
                link.AddTab();
                // Resolves at render time to the page holding the bookmark of the same id.
                link.AddPageRefField(id);
            }

            curSection.AddParagraph().Format.SpaceBefore = 40;
        }

        /// <summary>
        /// Builds a footer line in the first section: title on the left, current date in the
        /// centre, page number and page count on the right.
        /// </summary>
        private void AddFooter()
        {
            // The first H1 text becomes the left-hand footer text. It is null when there is no H1,
            // and the left-hand footer text is then empty.
            string header = _htmlDoc.Descendants("H1").FirstOrDefault()?.Value.Trim();
            Section section = _doc.Sections[0];

            section.Footers.Primary.AddParagraph(header ?? string.Empty);

            var p = section.Footers.Primary.AddParagraph(DateTime.Now.ToShortDateString());
            p.Format.Alignment = ParagraphAlignment.Center;
            // A negative space of 11 points pulls this paragraph up onto the previous line, so the
            // three footer parts share one line.
            p.Format.SpaceBefore = -11;

            Paragraph footer = section.Footers.Primary.AddParagraph();
            footer.Format.Alignment = ParagraphAlignment.Right;
            footer.Format.SpaceBefore = -11;

            footer.AddPageField();
            footer.AddText("/");
            footer.AddNumPagesField();
        }

        /// <summary>
        /// The style, divid, bold, italic and prefix arguments are values, so a change made here
        /// reaches only this element's descendants; indent and section stack are shared fields,
        /// changed before the children and restored after them.
        /// </summary>
        private void ParseElement(XElement elem, string style, string divid, bool bold, bool italic, string prefix)
        {
            bool addSecLevel = false, removeSecLevel = false;

            switch (elem.Name.LocalName.ToLowerInvariant())
            {
                case "h1": style = "Heading1"; break;
                case "h2":
                    // The first H2 inserts the TOC ahead of its own text; each later H2 starts a
                    // new section whose page header repeats the H2 text.
                    if (_firstPage)
                    {
                        AddToc();
                        _firstPage = false;
                    }
                    else
                    {
                        _doc.AddSection();
                        _doc.LastSection.Headers.Primary.AddParagraph(elem.Value.Trim());
                    }
                    style = "Heading2";
                    break;
                case "h3": style = "Heading3"; break;
                case "h4":
                case "h5":
                case "h6": style = "Heading4"; break;

                // ParseTable lays out the whole table, so its children are not walked here.
                case "table": ParseTable(elem); return;

                case "image": return;

                case "div":
                    // A div without an id sets divid to null, which also clears an id inherited
                    // from an enclosing div.
                    divid = elem.Attribute("id")?.Value;
                    if (divid == "SectionHeadingDiv" || divid == "CollectionHeadingDiv")
                    {
                        // Single throws unless the heading div has exactly one child element.
                        _curHeader = elem.Elements().Single().Value.Trim();
                        // Titles are prefixed only when nested deeper than two levels: with three
                        // titles on the stack and T on top, text under this div gets the prefix "T
                        // - ".
                        if (_sections.Count > 2)
                        {
                            prefix = _sections.Peek() + " - ";
                        }
                        else
                        {
                            prefix = string.Empty;
                        }
                    }

                    // The pushed title and, for CollectionDiv, 10 points of extra indent apply
                    // only to this div's subtree; both are undone at the end of this call.
                    if (divid == "SectionDiv") { _sections.Push(_curHeader); removeSecLevel = true; }
                    if (divid == "CollectionDiv") { _sections.Push(_curHeader); removeSecLevel = addSecLevel = true; }
                    // Peek needs a non-empty stack, so a VerifiedDiv must sit inside a SectionDiv
                    // or CollectionDiv or an InvalidOperationException follows.
                    if (divid == "VerifiedDiv") prefix = _sections.Peek() + " ";
                    break;

                case "b": bold = true; break;
                case "i": italic = true; break;
            }

            if (addSecLevel) _curIndent += 10;

            foreach (var n in elem.Nodes())
            {
                if (n is XElement child)
                {
                    ParseElement(child, style, divid, bold, italic, prefix);
                }
                else if (n is XText text)
                {
                    // Each text node becomes its own paragraph, so text, a b element and more text
                    // yield three paragraphs.
                    string s = prefix + text.Value.Trim();
                    var para = _doc.LastSection.AddParagraph(s, style);
                    para.Format.LeftIndent = _curIndent;
                    if (bold) para.Format.Font.Bold = true;
                    if (italic) para.Format.Font.Italic = true;
                    if (divid == "VerifiedDiv") para.Format.SpaceBefore = 24;
                    if (style.StartsWith("Heading", StringComparison.InvariantCulture))
                    {
                        _lastHeader = para;
                        // Inside one SectionDiv, for example, a heading gets 16 points before and
                        // 8 after.
                        para.Format.SpaceBefore = _spaceBefore[_sections.Count];
                        para.Format.SpaceAfter = _spaceAfter[_sections.Count];
                    }

                    // Only H2 elements tagged by AddToc carry tocid; the bookmark is what their
                    // TOC link and page reference resolve to.
                    var bookmark = elem.Attribute("tocid")?.Value;
                    if (bookmark != null) para.AddBookmark(bookmark);
                }
            }

            // Restoring indent and stack here puts sibling elements back at the depth they had
            // before this element.
            if (addSecLevel) _curIndent -= 10;
            if (removeSecLevel) _sections.Pop();
        }

        private Unit MeasureString(string s, bool bold)
        {
            if (_measureDoc == null)
            {
                _measureDoc = new PdfDocument();
                _measureGfx = XGraphics.FromPdfPage(_measureDoc.AddPage());
            }

            // Text is measured in the Normal font, 9 points after DefineStyles, in bold when the
            // row is a heading row.
            Font normFont = _doc.Styles["Normal"].Font;
            XFont norm = new XFont(normFont.Name, normFont.Size.Point, bold ? XFontStyle.Bold : XFontStyle.Regular);

            var size = _measureGfx.MeasureString(s, norm);
            return Unit.FromPoint(size.Width);
        }

        /// <summary>
        /// Builds a table from tr rows, sizes each column from measured text so it fits the width
        /// left at the current indent, and appends it to the last section.
        /// </summary>
        private void ParseTable(XElement elem)
        {
            Table table = new Table();
            table.Borders.Style = BorderStyle.Single;
            table.TopPadding = 1;
            table.BottomPadding = 1;

            // The column count is the largest number of td plus th cells in any row; Max throws
            // when there is no tr element.
            int maxColumnCount = elem.Elements("tr").Max(r => r.Elements("td").Count() + r.Elements("th").Count());
            for (int i = 0; i < maxColumnCount; i++)
            {
                table.AddColumn();
            }

            // Each measured width gets both cell paddings plus 10 more points.
            Unit padding = table.LeftPadding + table.RightPadding + 10;
            float contentWidth = _contentWidth - _curIndent;

            Unit[] colWidths = new Unit[maxColumnCount];
            Unit[] minColWidths = new Unit[maxColumnCount];

            foreach (var r in elem.Elements("tr"))
            {
                Row row = table.AddRow();
                int cIndex = 0;
                foreach (var c in r.Elements())
                {
                    // Cells are filled left to right by position, so a row shorter than the widest
                    // row leaves trailing cells empty.
                    Cell cell = row.Cells[cIndex];
                    string cellContent = CellContent(c);
                    var para = cell.AddParagraph(cellContent);

                    // Cells containing three underscores get 20 points of space above.
                    if (cellContent.Contains("___"))
                    {
                        para.Format.SpaceBefore = 20;
                    }

                    if (c.Name.LocalName.ToLowerInvariant() == "th")
                    {
                        para.Format.Font.Bold = true;
                        // Once a row holds a th cell it becomes a heading row, and its remaining
                        // cells are measured in bold.
                        row.HeadingFormat = true;
                    }

                    // colWidths keeps each column's widest line, its width without wrapping;
                    // minColWidths keeps its widest single word, the least it can wrap to.
                    foreach (string line in cellContent.Split('\r', '\n'))
                    {
                        float w = MeasureString(line, row.HeadingFormat) + padding;
                        if (w > colWidths[cIndex]) colWidths[cIndex] = w;

                        foreach (string word in line.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
                        {
                            w = MeasureString(word, row.HeadingFormat) + padding;
                            if (w > minColWidths[cIndex]) minColWidths[cIndex] = w;
                        }
                    }

                    cIndex++;
                }
            }

            // Check if column width mins go over content width. Then find share of extra space to add.
            if (colWidths.Sum(u => u.Point) > contentWidth)
            {
                double minWidths = minColWidths.Sum(u => u.Point);
                double extraSpace = contentWidth - minWidths;

                // When even the minimum widths do not fit, the widths without wrapping are kept
                // unchanged.
                if (extraSpace > 0)
                {
                    // Scale up width for columns where min is still smaller than max.
                    int[] flexCols = Enumerable.Range(0, maxColumnCount).Where(i => colWidths[i] > minColWidths[i]).ToArray();
                    for (int i = 0; i < maxColumnCount; i++)
                    {
                        Unit colWidth = minColWidths[i];
                        if (flexCols.Contains(i))
                        {
                            // With 400 points available and minimums of 100 and 50, 250 points are
                            // left; if only column 0 can wrap, it becomes 350 wide and column 1
                            // stays at 50.
                            colWidth += extraSpace / flexCols.Length;
                        }

                        colWidths[i] = colWidth;
                    }
                }
            }

            for (int i = 0; i < maxColumnCount; i++)
            {
                table.Columns[i].Width = colWidths[i];
            }

            // Indenting the rows keeps the table aligned with the surrounding text at the same
            // depth.
            table.Rows.LeftIndent = _curIndent;
            _doc.LastSection.Add(table);
            _lastTable = table;
        }

        /// <summary>
        /// Flattens a cell into text: a cell holding only text returns it trimmed, otherwise the
        /// text of each leaf element is written on its own line, with th texts inserted as section
        /// headers.
        /// </summary>
        private string CellContent(XElement cellElem)
        {
            // Check if there's only textual content. If so, return it immediately.
            if (!cellElem.Elements().Any())
            {
                return cellElem.Value.Trim();
            }

            // Otherwise, handle as list or multiple paragraphs. First separate lists, and add headers.
            XElement[] headers = cellElem.Descendants().Where(e => e.Name.LocalName.ToLowerInvariant() == "th").ToArray();
            // Leaf descendants are those without child elements; th elements are excluded here
            // because they are emitted as headers.
            string[] rest = cellElem.Descendants().Except(headers).Where(e => !e.Elements().Any()).Select(e => e.Value.Trim()).ToArray();

            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < rest.Length; i++)
            {
                // Add segment header after number of elements calculated as number per header.
                if (headers.Length > 0)
                {
                    // Items are divided evenly between headers. For example, 6 items and 2 headers
                    // put a header before items 0 and 3. Left-over items stay with the last header,
                    // and with fewer items than headers each item gets one header.
                    int numPerHeader = Math.Max(1, rest.Length / headers.Length);
                    if (i % numPerHeader == 0 && i / numPerHeader < headers.Length)
                    {
                        sb.Append(headers[i / numPerHeader].Value.Trim());
                        sb.Append(Environment.NewLine);
                    }
                }

                sb.Append(rest[i]);
                // An item ending in a colon is a label, so the next item follows it on the same
                // line after a space.
                if (rest[i].EndsWith(":", StringComparison.InvariantCulture))
                {
                    sb.Append(' ');
                }
                else
                {
                    sb.Append(Environment.NewLine);
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// Sets the fonts and spacing of the Normal, heading and TOC styles; ParseElement and
        /// AddToc apply them by name.
        /// </summary>
        private void DefineStyles(Document document)
        {
            Style style = document.Styles["Normal"];
            style.Font.Size = 9;
            style.ParagraphFormat.SpaceBefore = 1;
            style.ParagraphFormat.SpaceAfter = 1;

            style = document.Styles["Heading1"];
            style.Font.Size = 16;
            style.Font.Color = Colors.DarkBlue;
            style.ParagraphFormat.PageBreakBefore = false;
            style.ParagraphFormat.KeepWithNext = true;

            document.Styles["Heading2"].Font.Size = 14;
            document.Styles["Heading3"].Font.Size = 12;
            document.Styles["Heading4"].Font.Size = 10;

            style = document.Styles.AddStyle("TOC", "Normal");
            // Right-aligned dotted tab stop at 16 cm, used by TOC entries for their page numbers.
            style.ParagraphFormat.AddTabStop("16cm", TabAlignment.Right, TabLeader.Dots);
            style.ParagraphFormat.Font.Color = Colors.Blue;
            style.ParagraphFormat.Font.Size = 10;
            style.ParagraphFormat.SpaceAfter = 4;
        }
    }
}
