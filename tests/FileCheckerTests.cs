using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using Dorrolia.PolicyScanning;
using Xunit;
using A = DocumentFormat.OpenXml.Drawing;
using P = DocumentFormat.OpenXml.Presentation;
using S = DocumentFormat.OpenXml.Spreadsheet;
using W = DocumentFormat.OpenXml.Wordprocessing;

// Each test writes its own documents into a fresh temp folder; every document holds "Bluebird"
// in the place its reader must find it, so "Bluebird" gives 1 and "Robin" gives 2.
public class FileCheckerTests : IDisposable
{
    private readonly string m_dir = Path.Combine(Path.GetTempPath(), "filechecker-" + Guid.NewGuid().ToString("N"));

    public FileCheckerTests()
    {
        Directory.CreateDirectory(m_dir);
    }

    public void Dispose()
    {
        Directory.Delete(m_dir, true);
    }

    private string FilePath(string name)
    {
        return Path.Combine(m_dir, name);
    }

    private static int Check(string path, string pattern)
    {
        return new FileChecker().FileContentChecker(path, new Regex(pattern));
    }

    [Theory]
    [InlineData("Bluebird", 1)]
    [InlineData("Robin", 2)]
    public void Txt(string pattern, int expected)
    {
        string path = FilePath("a.txt");
        File.WriteAllText(path, "a Bluebird sings\n");
        Assert.Equal(expected, Check(path, pattern));
    }

    [Theory]
    [InlineData("Bluebird", 1)]
    [InlineData("Robin", 2)]
    public void DocxMatchOnlyInHeader(string pattern, int expected)
    {
        string path = FilePath("a.docx");
        using (var doc = WordprocessingDocument.Create(path, WordprocessingDocumentType.Document))
        {
            MainDocumentPart main = doc.AddMainDocumentPart();
            HeaderPart header = main.AddNewPart<HeaderPart>();
            header.Header = new W.Header(new W.Paragraph(new W.Run(new W.Text("Bluebird"))));
            main.Document = new W.Document(new W.Body(
                new W.Paragraph(new W.Run(new W.Text("plain body"))),
                new W.SectionProperties(new W.HeaderReference { Type = W.HeaderFooterValues.Default, Id = main.GetIdOfPart(header) })));
        }
        Assert.Equal(expected, Check(path, pattern));
    }

    [Theory]
    [InlineData("Bluebird", 1)]
    [InlineData("Robin", 2)]
    public void XlsxSharedString(string pattern, int expected)
    {
        string path = FilePath("a.xlsx");
        using (var doc = SpreadsheetDocument.Create(path, SpreadsheetDocumentType.Workbook))
        {
            WorkbookPart workbook = doc.AddWorkbookPart();
            SharedStringTablePart strings = workbook.AddNewPart<SharedStringTablePart>();
            strings.SharedStringTable = new S.SharedStringTable(new S.SharedStringItem(new S.Text("Bluebird")));
            WorksheetPart sheet = workbook.AddNewPart<WorksheetPart>();
            sheet.Worksheet = new S.Worksheet(new S.SheetData(new S.Row(
                new S.Cell { CellReference = "A1", DataType = S.CellValues.SharedString, CellValue = new S.CellValue("0") })));
            workbook.Workbook = new S.Workbook(new S.Sheets(new S.Sheet { Name = "S", SheetId = 1, Id = workbook.GetIdOfPart(sheet) }));
        }
        Assert.Equal(expected, Check(path, pattern));
    }

    [Theory]
    [InlineData("Bluebird", 1)]
    [InlineData("Robin", 2)]
    public void PptxPatternSplitAcrossRuns(string pattern, int expected)
    {
        string path = FilePath("a.pptx");
        using (var doc = PresentationDocument.Create(path, PresentationDocumentType.Presentation))
        {
            PresentationPart presentation = doc.AddPresentationPart();
            SlidePart slide = presentation.AddNewPart<SlidePart>();
            slide.Slide = new P.Slide(new P.CommonSlideData(new P.ShapeTree(new P.Shape(new P.TextBody(
                new A.BodyProperties(),
                new A.Paragraph(new A.Run(new A.Text("Blue")), new A.Run(new A.RunProperties { Bold = true }, new A.Text("bird"))))))));
            presentation.Presentation = new P.Presentation(new P.SlideIdList(
                new P.SlideId { Id = 256, RelationshipId = presentation.GetIdOfPart(slide) }));
        }
        Assert.Equal(expected, Check(path, pattern));
    }

    [Theory]
    [InlineData("Bluebird", 1)]
    [InlineData("Robin", 2)]
    public void Pdf(string pattern, int expected)
    {
        string path = FilePath("a.pdf");
        // ASCII keeps one byte per char, so the StringBuilder lengths are valid byte offsets and
        // the /Length value is correct.
        File.WriteAllText(path, OnePagePdf("a Bluebird sings"), Encoding.ASCII);
        Assert.Equal(expected, Check(path, pattern));
    }

    [Theory]
    [InlineData("missing.txt", -4)]
    [InlineData("missing.docx", -1)]
    [InlineData("missing.abc", -9)]
    public void ErrorCodesByReader(string name, int expected)
    {
        // None of these files is ever created, so the result depends only on the extension and the
        // reader chosen for it.
        Assert.Equal(expected, Check(FilePath(name), "Bluebird"));
    }

    // A full first block of 1048576 chars, then a short second one. "NEEDLE" straddles the
    // boundary; "AX" would only match if stale chars of the first block trailed the second.
    [Theory]
    [InlineData("", 1048573, "NEEDLE", "NEEDLE", 1)]
    [InlineData("xX", 1048574, "A", "AX", 2)]
    public void TxtAcrossBlockBoundary(string head, int fill, string tail, string pattern, int expected)
    {
        string path = FilePath("big.txt");
        // With an empty head, 1048573 + 6 = 1048579 chars: "NEE" ends the first block and "DLE"
        // starts the second. With "xX", 2 + 1048574 fills the first block exactly, and the second
        // block is just "A".
        File.WriteAllText(path, head + new string('y', fill) + tail);
        Assert.Equal(expected, Check(path, pattern));
    }

    // The main part's XML is a full first block, then a short second one; "document>Q" would only
    // match if the first block's char after the second one's length trailed it.
    [Fact]
    public void DocxShortBlockAfterAFullOne()
    {
        string prefix = "<w:document xmlns:w=\"http://schemas.openxmlformats.org/wordprocessingml/2006/main\"><w:body><w:p><w:r><w:t>";
        string tail = new string('y', 200) + "</w:t></w:r></w:p></w:body></w:document>";
        char[] first = (prefix + new string('y', 1048576 - prefix.Length)).ToCharArray();
        // tail is about 241 chars long, so this 'Q' sits in the 'y' fill of the first block. A
        // reader that decodes the whole reused buffer after the short second read would see
        // "</w:document>" followed by this 'Q'.
        first[tail.Length] = 'Q';
        string path = FilePath("big.docx");
        using (var doc = WordprocessingDocument.Create(path, WordprocessingDocumentType.Document))
        using (var writer = new StreamWriter(doc.AddMainDocumentPart().GetStream(), new UTF8Encoding(false)))
        {
            // Without a byte order mark every char here is one byte, so the block sizes in chars
            // and in bytes agree.
            writer.Write(new string(first) + tail);
        }
        Assert.Equal(2, Check(path, "document>Q"));
    }

    [Theory]
    [InlineData(".zip", true, true)]
    [InlineData(".zip", false, false)]
    [InlineData(".docx", false, true)]
    public void SupportedFormat(string extension, bool enableZip, bool expected)
    {
        // .zip is supported only when enabled, and .docx is supported either way.
        Assert.Equal(expected, FileChecker.SupportedFormat(extension, enableZip));
    }

    // One page of text in Helvetica, with the cross-reference offsets worked out as it is written.
    private static string OnePagePdf(string text)
    {
        // The text goes into a literal string unescaped, so it must not contain parentheses or
        // backslashes.
        string content = "BT /F1 12 Tf 72 720 Td (" + text + ") Tj ET";
        string[] objects =
        {
            "<< /Type /Catalog /Pages 2 0 R >>",
            "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
            "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 612 792] /Resources << /Font << /F1 4 0 R >> >> /Contents 5 0 R >>",
            "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>",
            "<< /Length " + content.Length + " >>\nstream\n" + content + "\nendstream",
        };
        var pdf = new StringBuilder("%PDF-1.4\n");
        // "0 6" covers the free object 0 plus the five objects, which matches /Size 6.
        var xref = new StringBuilder("xref\n0 6\n0000000000 65535 f \n");
        for (int i = 0; i < objects.Length; i++)
        {
            // The offset is taken before the object is appended, so it points at "N 0 obj". Each
            // entry is 20 bytes, as the table requires.
            xref.AppendFormat("{0:D10} 00000 n \n", pdf.Length);
            pdf.AppendFormat("{0} 0 obj\n{1}\nendobj\n", i + 1, objects[i]);
        }
        // startxref must give the offset of the "xref" keyword, so it is taken before the table is
        // appended.
        int start = pdf.Length;
        return pdf.Append(xref).AppendFormat("trailer\n<< /Size 6 /Root 1 0 R >>\nstartxref\n{0}\n%%EOF\n", start).ToString();
    }
}
