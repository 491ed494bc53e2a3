// Stand-in for the BitMiracle.Docotic.Pdf library, which no package registry here serves.
// Written from FileChecker's calls alone: a document opened from a path, its page count and each
// page's text. The reading itself is handed on to the PdfPig package.
using System;
using System.Collections.Generic;
using System.Linq;
using UglyToad.PdfPig;

namespace BitMiracle.Docotic.Pdf
{
    public class PdfDocument : IDisposable
    {
        private readonly UglyToad.PdfPig.PdfDocument m_document;

        public PdfDocument(string fileName)
        {
            m_document = UglyToad.PdfPig.PdfDocument.Open(fileName);
            Pages = Enumerable.Range(1, m_document.NumberOfPages).Select(n => new PdfPage(m_document, n)).ToList();
        }

        public IList<PdfPage> Pages { get; private set; }

        public void Dispose()
        {
            m_document.Dispose();
        }
    }

    public class PdfPage
    {
        private readonly UglyToad.PdfPig.PdfDocument m_document;
        private readonly int m_number;

        internal PdfPage(UglyToad.PdfPig.PdfDocument document, int number)
        {
            m_document = document;
            m_number = number;
        }

        public string GetText()
        {
            return m_document.GetPage(m_number).Text;
        }
    }
}
