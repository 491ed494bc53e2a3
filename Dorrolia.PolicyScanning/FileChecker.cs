/*
 * Decides whether a file's text matches a regular expression, returning 1 for a match, 2 for no
 * match and a negative code when the file cannot be opened or scanned. FileContentChecker picks a
 * reader by file extension. PDF, DOCX, XLSX and PPTX files are opened with their document
 * libraries, DOC, XLS and PPT go through IFilterReader, and TXT is streamed directly. The readers
 * stop at the first match and turn their own exceptions into codes such as -1, -7, -8, -10 or -12.
 * The stream readers scan in blocks of about a million characters with a 1000-character
 * carry-over, so a match that straddles two blocks is still found.
 */
using System;
using System.Linq;
using System.Text;
using System.IO;
using System.Text.RegularExpressions;
using System.Xml.Schema;
using System.Diagnostics;

using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using DocumentFormat.OpenXml.Drawing;
using BitMiracle.Docotic.Pdf;
using System.Runtime.InteropServices;
using EPocalipse.IFilter;

namespace Dorrolia.PolicyScanning
{
    /// <summary>
    /// Holds no fields, so one instance can scan any number of files; each call works only from its
    /// arguments.
    /// </summary>
    public class FileChecker
    {
        public FileChecker()
        {

        }
       
        ~FileChecker()
        {
            
        }

        /// <summary>
        /// Returns the code from the chosen reader. The extension compare is exact and
        /// case-sensitive, so "report.PDF" or a name with no extension falls through to -9. ".zip",
        /// which SupportedFormat may accept, has no branch here and also gets -9.
        /// </summary>
        public int FileContentChecker(string sFileName, Regex sMatch)
        {
            // An ArgumentException that escapes becomes -7 and any other exception -12. The
            // readers catch most of their own errors, so these handlers see what is raised outside
            // the readers' try blocks.
            try 
            {
                // GetExtension keeps the leading dot, which is why every compare below includes
                // it.
                String strFileExtension = System.IO.Path.GetExtension(sFileName);
                if (strFileExtension == ".pdf")
                {
                    return PdfReader(sFileName, sMatch);
                }
                else if (strFileExtension == ".doc")
                {
                    return DocReader(sFileName, sMatch);
                }
                else if (strFileExtension == ".docx")
                {
                    return DocxReader(sFileName, sMatch);
                }
                else if (strFileExtension == ".xls")
                {
                    return XlsReader(sFileName, sMatch);
                }
                else if (strFileExtension == ".xlsx")
                {
                    return XlsxReader(sFileName, sMatch);
                }
                else if (strFileExtension == ".ppt")
                {
                    return PptReader(sFileName, sMatch);
                }
                else if (strFileExtension == ".pptx")
                {
                    return PptxReader(sFileName, sMatch);
                }
                else if (strFileExtension == ".txt")
                {
                    return TxtReader(sFileName, sMatch);
                }
                //Cannot Prepare File for Sacan - File Not Supported for Scanning
                else { return -9; }
            }
            catch (System.ArgumentException)
            {
                //Cannot Prepare File for Sacan - File Not Supported for Scanning
                return -7;
            }
            catch (Exception)
            {
                //Problem during Scanning - Contact ADmin
                return -12;
            }
        }

        /// <summary>
        /// Tests the regex against each page's extracted text on its own, in page order, and
        /// returns 1 at the first matching page. Text that would match only across a page break is
        /// not found. Returns 2 when no page matches, including a document with zero pages.
        /// </summary>
        private int PdfReader(string sFileName, Regex sMatch)
        {
            try
            {
                // The using block disposes the document and releases the file even when a match
                // returns early from inside the loop.
                using (PdfDocument pdfDocument = new PdfDocument(sFileName))
                {
                    // Go through the document page by page and find entities in their text strings

                    for (int pageNumber = 0; pageNumber < pdfDocument.Pages.Count; pageNumber++)
                    {
                        // Pages is indexed from 0, so the loop runs from 0 to Count-1.
                        string pdfText = pdfDocument.Pages[pageNumber].GetText();
                        bool success = false;

                        success = sMatch.IsMatch(pdfText);
                        if (success == true)
                        {
                            return 1;
                        }

                    }
                }
            }
            catch (System.IO.FileFormatException)
            {
                // A FileFormatException maps to -1; any other failure while opening or reading
                // maps to -12.
                return -1;
            }
            catch (Exception)
            {
                //Problem during Scanning - Contact ADmin
                return -12;
            }
            return 2;
        }

        /// <summary>
        /// .doc files have no Open XML package, so their text comes from the filter reader, which
        /// also decides whether the OS version allows the scan.
        /// </summary>
        private int DocReader(string sFileName, Regex sMatch)
        {
            return IFilterReader(sFileName, sMatch);
        }

        /// <summary>
        /// Scans and reads a Docx File.
        /// </summary>
        private int DocxReader(string sFileName, Regex sMatch)
        {
            // Scans the main body, then each header, each footer, the footnotes and the endnotes,
            // returning 1 at the first part that matches. It returns 2 only after all of them
            // fail. Every part is read as its raw XML stream, so the regex sees element markup as
            // well as text, and words split across formatting runs have tags between them.
            try
            {
                // Opened read-only (false); the nested using blocks close the package and the part
                // stream on every return path.
                using (WordprocessingDocument doc = WordprocessingDocument.Open(sFileName, false))
                {
                    // The body can be large, so it is read in blocks with the same overlap scheme
                    // as TxtReader and IFilterReader rather than with ReadToEnd.
                    using (StreamReader sr = new StreamReader(doc.MainDocumentPart.GetStream()))
                    {
                        //Get Length of the Buffer String to overlap file scanning
                        int intbufferLength = 1000;
                        // block holds the count ReadBlock returned; 0 means end of stream and ends
                        // the loop.
                        int block = 0;
                        // 1048576 chars is both the first read size and the array size.
                        // intReadBlockNum drops to 1047576 after a full read, so the 1000 carried
                        // chars plus the next read still total at most 1048576.
                        int intBlockNum = 1048576;
                        int intReadBlockNum = intBlockNum;
                        char[] charBlockArray = new char[intReadBlockNum];


                        // strContent is the window the regex tests: the carry-over from the
                        // previous block followed by the new block.
                        StringBuilder strContent = new StringBuilder();
                        //Go through the file Block by Block Contertize the Block until file is read
                        while ((block = sr.ReadBlock(charBlockArray, 0, intReadBlockNum)) > 0)
                        {
                            String strBuffer = new String(charBlockArray, 0, block);
                            bool success = false;

                            strContent.Append(strBuffer);

                            // Because carry and block are tested together, a match that starts in
                            // the last 1000 chars of one block and ends in the next is still
                            // found.
                            success = sMatch.IsMatch(strContent.ToString());
                            if (success == true)
                            {
                                return 1;
                            }
                            //Rereading the overlapped words.
                            if (block == intBlockNum)
                            {
                                // Example: the first read returns all 1048576 chars. The read size
                                // becomes 1047576, and Substring(1047576, 1000) keeps exactly the
                                // last 1000 chars as carry.
                                intReadBlockNum = intBlockNum - intbufferLength;
                                strContent.Clear();
                                strContent.Insert(0, strBuffer.Substring(intReadBlockNum, intbufferLength));

                            }
                            else if (block < intBlockNum)
                            {

                                // Later full reads return 1047576, which lands here:
                                // Substring(1046576, 1000) again keeps the last 1000 chars. A
                                // short final read of 300 chars gives Substring(0, 300) and keeps
                                // the whole block.
                                strContent.Clear();
                                strContent.Insert(0, strBuffer.Substring(Math.Max(0, block - intbufferLength), Math.Min(block, intbufferLength)));
                            }
                        }
                        //Go through the Document Header
                        foreach (HeaderPart headerPart in doc.MainDocumentPart.HeaderParts)
                        {
                            // Each header part is read whole and tested on its own, so a match
                            // cannot span two headers or a header and the body.
                            using (StreamReader headerText = new StreamReader(headerPart.GetStream()))
                            {
                                string headerContents = headerText.ReadToEnd();

                                bool success = false;

                                success = sMatch.IsMatch(headerContents);
                                if (success == true)
                                {
                                    return 1;
                                }
                            }
                        }
                        //Go through the Document Footer
                        foreach (FooterPart footerPart in doc.MainDocumentPart.FooterParts)
                        {
                            using (StreamReader footerText = new StreamReader(footerPart.GetStream()))
                            {
                                string footerContents = footerText.ReadToEnd();

                                bool success = false;

                                success = sMatch.IsMatch(footerContents);
                                if (success == true)
                                {
                                    return 1;
                                }
                            }
                        }

                        // FootnotesPart and EndnotesPart are null when the document has none,
                        // hence these checks. HeaderParts and FooterParts are just empty in that
                        // case.
                        FootnotesPart footnotesPart = doc.MainDocumentPart.FootnotesPart;
                        if (footnotesPart != null)
                        {
                       using (StreamReader footnotesText = new StreamReader(footnotesPart.GetStream()))
                            {
                                string footnotesContent = footnotesText.ReadToEnd();

                                bool success = false;

                                success = sMatch.IsMatch(footnotesContent);
                                if (success == true)
                                {
                                    return 1;
                                }
                            }
                        }

                        EndnotesPart endnotesPart = doc.MainDocumentPart.EndnotesPart;
                        if (endnotesPart != null)
                        {
                        using (StreamReader endnotesText = new StreamReader(endnotesPart.GetStream()))
                        {
                            string endnotesContent = endnotesText.ReadToEnd();

                            bool success = false;

                            success = sMatch.IsMatch(endnotesContent);
                            if (success == true)
                            {
                                return 1;
                            }
                        }
                        }
                    }
                }
                // Reached only after the body, headers, footers, footnotes and endnotes have all
                // failed to match.
                return 2;
            }
            catch (System.IO.IOException)
            {
                // A file that cannot be opened raises IOException (FileNotFoundException included)
                // and gives -1. FileFormatException also gives -1, ArgumentException -7, and a
                // package the Open XML SDK rejects -8.
                return -1;
            }
            catch (System.ArgumentException)
            {
                return -7;
            }
            catch (System.IO.FileFormatException)
            {
                return -1;
            }
            catch (DocumentFormat.OpenXml.Packaging.OpenXmlPackageException)
            {
                return -8;
            }
            catch (Exception)
            {
                //Problem during Scanning - Contact ADmin
                return -12;
            }
        }

        /// <summary>
        /// Same route as .doc: binary workbooks are read through IFilterReader.
        /// </summary>
        private int XlsReader(string sFileName, Regex sMatch)
        {
            return IFilterReader(sFileName, sMatch);
        }

        /// <summary>
        /// Tests only cells whose type is SharedString, looking each one up in the workbook's
        /// shared string table. Numbers, formulas and inline strings are not checked. Returns 1 at
        /// the first matching cell and 2 otherwise.
        /// </summary>
        private int XlsxReader(string sFileName, Regex sMatch)
        {
            try
            {
                // Open a SpreadsheetDocument based on a filepath.
                using (SpreadsheetDocument spreadsheetDocument = SpreadsheetDocument.Open(sFileName, false))
                {
                    WorkbookPart workbookPart = spreadsheetDocument.WorkbookPart;
                    Workbook workbook = workbookPart.Workbook;

                    //Get sheet's and sheet names
                    
                    DocumentFormat.OpenXml.Spreadsheet.Sheet[] sheets = workbook.Descendants<DocumentFormat.OpenXml.Spreadsheet.Sheet>().ToArray();

                    //Go through every sheet
                    bool success = false;
                    // Sheets are walked in workbook order, and each sheet's Id links it to its
                    // worksheet part.
                    foreach (DocumentFormat.OpenXml.Spreadsheet.Sheet sheet in sheets)
                    {
     

                        //Get worksheet part from sheet
                        WorksheetPart worksheetPart = (WorksheetPart)workbookPart.GetPartById(sheet.Id);
                        // The shared string table belongs to the workbook, so it is the same on
                        // every pass. When the workbook has none, every sheet is skipped and the
                        // method returns 2.
                        SharedStringTablePart stringTablePart = workbookPart.SharedStringTablePart;
                        if (stringTablePart == null)
                        {
                            continue;
                        }
                        // Copied to an array so that a cell's stored index can address it
                        // directly.
                        SharedStringItem[] stringItem = stringTablePart.SharedStringTable.Elements<SharedStringItem>().ToArray();

                        //Get worksheet cells
                        DocumentFormat.OpenXml.Spreadsheet.Cell[] cells = worksheetPart.Worksheet.Descendants<DocumentFormat.OpenXml.Spreadsheet.Cell>().ToArray();

                        //Go through every cell
                        foreach (DocumentFormat.OpenXml.Spreadsheet.Cell c in cells)
                        {
                            // DataType is null for plain numeric cells, so the null test must come
                            // before reading Value.
                            if (c.DataType != null && c.DataType.Value == DocumentFormat.OpenXml.Spreadsheet.CellValues.SharedString)
                            {
                                // A shared-string cell stores the item's zero-based index, so the
                                // value "3" reads stringItem[3]. A value that does not parse or is
                                // out of range throws, and the final catch turns that into -12.
                                int x = int.Parse(c.CellValue.Text);
                                string y = stringItem[x].InnerText;
                                success = sMatch.IsMatch(y);
                                if (success == true)
                                {
                                    return 1;
                                }
                            }
                        }
                    }
                }
                // Reached after every sheet and every shared-string cell has been tested without a
                // match.
                return 2;
            }
            catch (System.IO.IOException)
            {
                return -1;
            }
            catch (ArgumentNullException)
            {
                return -7;
            }
            catch (DocumentFormat.OpenXml.Packaging.OpenXmlPackageException)
            {
                return -8;
            }
            catch (System.IO.FileFormatException)
            {
                return -1;
            }
            catch (Exception)
            {
                //Problem during Scanning - Contact ADmin
                return -12;
            }
        }

        /// <summary>
        /// .ppt goes through IFilterReader, like .doc and .xls.
        /// </summary>
        private int PptReader(string sFileName, Regex sMatch)
        {
            return IFilterReader(sFileName, sMatch);
        }

        /// <summary>
        /// Walks every slide and tests each DrawingML paragraph on its own, joining the paragraph's
        /// text runs first so that a phrase split over formatting runs still matches. A match that
        /// spans two paragraphs or two slides is not found. Returns 1 at the first match and 2
        /// after all slides.
        /// </summary>
        private int PptxReader(string sFileName, Regex sMatch)
        {
            //Open a Opens a PresentationDocument using the file at the specified path. 
            try
            {
                //Grabs the file.
                using (PresentationDocument doc = PresentationDocument.Open(sFileName, false))
                {
                    PresentationPart presentationPart = doc.PresentationPart;

                    bool success = false;

                    SlidePart[] slides = presentationPart.SlideParts.ToArray();
                    foreach (SlidePart slide in slides)
                    {
                        foreach (Paragraph paragraph in slide.Slide.Descendants<Paragraph>())
                        {
                            // A new builder for each paragraph keeps every test confined to that
                            // paragraph.
                            StringBuilder content = new StringBuilder();

                            foreach (DocumentFormat.OpenXml.Drawing.Text text in paragraph.Descendants<DocumentFormat.OpenXml.Drawing.Text>())
                            {
                                content.Append(text.Text);
                            }

                            // An empty paragraph is still tested as an empty string, so a pattern
                            // that matches empty input returns 1 here.
                            success = sMatch.IsMatch(content.ToString());
                            if (success == true)
                            {
                                return 1;
                            }
                        }
                    }
                }
                return 2;
            }
            catch (System.IO.IOException)
            {
                return -1;
            }
            catch (ArgumentNullException)
            {
                //The Path Passed cannot be null
                return -7;
            }
            catch (DocumentFormat.OpenXml.Packaging.OpenXmlPackageException)
            {
                return -8;
            }
            catch (System.IO.FileFormatException)
            {
                return -1;
            }
            catch (Exception)
            {
                //Problem during Scanning - Contact ADmin
                return -12;
            }
        }

        /// <summary>
        /// Extracts text through the IFilter-based FilterReader and scans it in overlapping blocks,
        /// like TxtReader. It runs only when the reported OS version is below 6.2 and returns -9
        /// otherwise.
        /// </summary>
        private int IFilterReader(string sFileName, Regex sMatch)
        {
            // Example: version 6.1 passes the check below, while 6.2 or 10.0 goes straight to -9
            // without opening the file.
            System.OperatingSystem osInfo = System.Environment.OSVersion;
            Version version = osInfo.Version;
            //ONLY RUN FOR Windows 7 and lower Windows Versions
            if (version.Major < 6 || (version.Major == 6 && (version.Minor < 2)))
            {
            //Use this for legacy doc formats.

            try
            {
                // FilterReader exposes the extracted text as a TextReader, so the same ReadBlock
                // loop used for plain streams applies.
                using (TextReader FilterReader = new EPocalipse.IFilter.FilterReader(sFileName))
                {
                    //Get Length of the Buffer String to overlap file scanning
                    int intbufferLength = 1000;
                    int block = 0;
                    int intBlockNum = 1048576;
                    int intReadBlockNum = intBlockNum;
                    // The array is allocated once and reused; on each pass only its first block
                    // chars are valid.
                    char[] charBlockArray = new char[intReadBlockNum];


                    StringBuilder strContent = new StringBuilder();

                    //Go through the file Block by Block Contertize the Block until file is read
                    while ((block = FilterReader.ReadBlock(charBlockArray, 0, intReadBlockNum)) > 0)
                    {
                        String strBuffer = new String(charBlockArray, 0, block);
                        bool success = false;

                        strContent.Append(strBuffer);
                        //Scan for matches
                        success = sMatch.IsMatch(strContent.ToString());
                        if (success == true)
                        {
                            return 1;
                        }
                        //Rereading the overlapped words.
                        if (block == intBlockNum)
                        {
                            // The same overlap steps as DocxReader: after a full 1048576-char
                            // read, keep its last 1000 chars and read 1000 fewer next time.
                            intReadBlockNum = intBlockNum - intbufferLength;
                            strContent.Clear();
                            strContent.Insert(0, strBuffer.Substring(intReadBlockNum, intbufferLength));
                        }
                        else if (block < intBlockNum)
                        {
                            strContent.Clear();
                            strContent.Insert(0, strBuffer.Substring(Math.Max(0, block - intbufferLength), Math.Min(block, intbufferLength)));
                        }

                    }  
                }
            }
            catch (System.IO.IOException)
            {
                // Here an IOException gives -10, unlike the Open XML readers, which return -1 for
                // it. COMException and FileFormatException give -1, both argument exceptions give
                // -7, and anything else gives -12.
                return -10;
            }
            catch (ArgumentNullException)
            {
                return -7;
            }
            catch (ArgumentException)
            {
                //File Scanning not supported
                return -7;
            }
            catch (COMException)
            {
                //Update Handlers for this File Type
                return -1;
            }
            catch (FileFormatException)
            {
                return -1;
            }
            catch (Exception)
            {
                //Problem during Scanning - Contact ADmin
                return -12;
            }
                // Reached when the whole extracted text was read without a match.
                return 2;
            }
            else
            {
                // -9 is also what FileContentChecker returns for an unsupported extension.
                return -9;
            }
        }

        /// <summary>
        /// Streams a plain text file in blocks with the 1000-char overlap and returns 1 at the
        /// first match or 2 at end of file.
        /// </summary>
        private int TxtReader(string sFileName, Regex sMatch)
        {
            // A missing file gives -4 and a missing directory -3. ArgumentNullException must be
            // caught before ArgumentException because it derives from it; both give -7.
            try
            {
                // Uses StreamReader's default decoding: UTF-8, with byte-order-mark detection.
                using (StreamReader sr = new StreamReader(sFileName))
                {
                    //Get Length of the Buffer String to overlap file scanning
                    int intbufferLength = 1000;
                    int block = 0;
                    int intBlockNum = 1048576;
                    int intReadBlockNum = intBlockNum;
                    char[] charBlockArray = new char[intReadBlockNum];


                    StringBuilder strContent = new StringBuilder();
                    //Go through the file Block by Block Contertize the Block until file is read
                    while ((block = sr.ReadBlock(charBlockArray, 0, intReadBlockNum)) > 0)
                    {
                        String strBuffer = new String(charBlockArray, 0, block);
                        bool success = false;

                        strContent.Append(strBuffer);

                        success = sMatch.IsMatch(strContent.ToString());
                        if (success == true)
                        {
                            return 1;
                        }
                        //Rereading the overlapped words.
                        if (block == intBlockNum)
                        {
                            // After this first full read the read size stays at 1047576 for the
                            // rest of the file.
                            intReadBlockNum = intBlockNum - intbufferLength;
                            strContent.Clear();
                            strContent.Insert(0, strBuffer.Substring(intReadBlockNum, intbufferLength));

                        }
                        else if (block < intBlockNum)
                        {

                            // A final short block under 1000 chars is kept whole, since
                            // Math.Min(block, 1000) equals block and the start clamps to 0.
                            strContent.Clear();
                            strContent.Insert(0, strBuffer.Substring(Math.Max(0, block - intbufferLength), Math.Min(block, intbufferLength)));
                        }
                    }
                }
            }
            catch (System.IO.FileNotFoundException)
            {
                //File could not be opened
                return -4;
            }
            catch (System.IO.DirectoryNotFoundException)
            {
                //Directory could not be opened
                return -3;
            }
            catch (ArgumentNullException)
            {
                //Process: File Could not be readen
                return -7;
            }
            catch (ArgumentException)
            {
                //Process: File Could not be readen
                return -7;
            }
            catch (Exception)
            {
                //Problem during Scanning - Contact ADmin
                return -12;
            }

            // Also reached for an empty file, because the first ReadBlock returns 0 and the loop
            // never runs.
            return 2;
        }

        /// <summary>
        /// Reports whether an extension is one the scanner handles. The match is exact and
        /// case-sensitive, and FileContentChecker does not call this method, so callers check it
        /// themselves before scanning.
        /// </summary>
        public static bool SupportedFormat(string sExtension, bool bEnableZip)
        {
            switch (sExtension) {
                case ".pdf":
                    return true;
                case ".xls":
                    return true;
                case ".xlsx":
                    return true;
                case ".doc":
                    return true;
                case ".docx":
                    return true;
                case ".ppt":
                    return true;
                case ".pptx":
                    return true;
                case ".txt":
                    return true;
                case ".zip":
                    // ".zip" is the only extension whose answer depends on the flag.
                    return bEnableZip;
                default:
                    // Anything else, including an empty string or an uppercase variant such as
                    // ".PDF", is unsupported.
                    return false;
            }
        }

    }
}
