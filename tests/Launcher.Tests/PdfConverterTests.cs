using System.IO;
using PdfSharpCore.Pdf.IO;
using Xunit;

namespace Launcher.Tests
{
    public class PdfConverterTests
    {
        [Fact]
        public void Convert_WritesTocPageAndOnePagePerLaterH2()
        {
            // Each run writes into its own new temp folder, so tests cannot overwrite each other's
            // files.
            string folder = Directory.CreateTempSubdirectory().FullName;
            string html = Path.Combine(folder, "report.html");
            string pdf = Path.Combine(folder, "report.pdf");
            // Capitalised Body, H1 and H2 tags are part of the input the converter must accept.
            File.WriteAllText(html,
                "<html><Body><H1>Report</H1>" +
                "<H2>Summary</H2><table><tr><th>Axis</th><th>Value</th></tr><tr><td>1</td><td>12.5</td></tr></table>" +
                "<H2>Details</H2><table><tr><th>Name</th></tr><tr><td>Gripper</td></tr></table>" +
                "</Body></html>");

            PdfConverter.Convert(html, pdf);

            // Two H2 sections with a table each must give exactly two pages.
            Assert.Equal(2, PdfReader.Open(pdf, PdfDocumentOpenMode.Import).PageCount);
        }

        /// <summary>
        /// A missing table, a missing H2, five cells under two headers, and one cell under two
        /// headers must each still give exactly one page.
        /// </summary>
        [Theory]
        [InlineData("<H1>Report</H1><H2>Summary</H2><p>All axes OK</p>")]
        [InlineData("<p>Plain</p><table><tr><td>a</td></tr></table>")]
        [InlineData("<table><tr><td><table><tr><th>Motors</th><th>Brakes</th></tr><tr><td>M1</td><td>M2</td><td>M3</td><td>B1</td><td>B2</td></tr></table></td></tr></table>")]
        [InlineData("<table><tr><td><table><tr><th>Motors</th><th>Brakes</th></tr><tr><td>M1</td></tr></table></td></tr></table>")]
        public void Convert_HandlesMissingTableOrHeadingAndUnevenCellHeaders(string body)
        {
            string folder = Directory.CreateTempSubdirectory().FullName;
            string html = Path.Combine(folder, "report.html");
            string pdf = Path.Combine(folder, "report.pdf");
            File.WriteAllText(html, "<html><Body>" + body + "</Body></html>");

            PdfConverter.Convert(html, pdf);

            Assert.Equal(1, PdfReader.Open(pdf, PdfDocumentOpenMode.Import).PageCount);
        }
    }
}
