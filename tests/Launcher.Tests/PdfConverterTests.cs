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
            string folder = Directory.CreateTempSubdirectory().FullName;
            string html = Path.Combine(folder, "report.html");
            string pdf = Path.Combine(folder, "report.pdf");
            File.WriteAllText(html,
                "<html><Body><H1>Report</H1>" +
                "<H2>Summary</H2><table><tr><th>Axis</th><th>Value</th></tr><tr><td>1</td><td>12.5</td></tr></table>" +
                "<H2>Details</H2><table><tr><th>Name</th></tr><tr><td>Gripper</td></tr></table>" +
                "</Body></html>");

            PdfConverter.Convert(html, pdf);

            Assert.Equal(2, PdfReader.Open(pdf, PdfDocumentOpenMode.Import).PageCount);
        }
    }
}
