// Stand-in for the EPocalipse.IFilter library, which reads a file's text through Windows' IFilter
// handlers. Written from FileChecker's one call: a TextReader over the file's text. Here the text
// is the file's readable runs, 8-bit and UTF-16LE, of four or more characters each, a line apiece.
using System;
using System.IO;
using System.Text;

namespace EPocalipse.IFilter
{
    public class FilterReader : StringReader
    {
        public FilterReader(string fileName) : base(ReadableText(File.ReadAllBytes(fileName)))
        {
        }

        private static string ReadableText(byte[] data)
        {
            StringBuilder text = new StringBuilder();
            StringBuilder run = new StringBuilder();
            // 8-bit runs
            for (int i = 0; i <= data.Length; i++)
            {
                if (i < data.Length && IsReadable(data[i]))
                {
                    run.Append((char)data[i]);
                    continue;
                }
                EndRun(text, run);
            }
            // UTF-16LE runs, at both byte alignments
            for (int start = 0; start < 2; start++)
            {
                for (int i = start; i + 1 <= data.Length; i += 2)
                {
                    if (i + 1 < data.Length && data[i + 1] == 0 && IsReadable(data[i]))
                    {
                        run.Append((char)data[i]);
                        continue;
                    }
                    EndRun(text, run);
                }
                EndRun(text, run);
            }
            return text.ToString();
        }

        private static bool IsReadable(byte b)
        {
            return (b >= 0x20 && b < 0x7f) || b == '\t';
        }

        private static void EndRun(StringBuilder text, StringBuilder run)
        {
            if (run.Length >= 4)
            {
                text.Append(run).Append('\n');
            }
            run.Clear();
        }
    }
}
