using System;
using System.Text.RegularExpressions;
using Dorrolia.PolicyScanning;

namespace FileCheckerExample
{
    /// <summary>
    /// Prints the code FileContentChecker returns for FILE and PATTERN: 1 match, 2 no match,
    /// negative on failure, -9 for an extension with no reader.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.Error.WriteLine("usage: FileCheckerExample FILE PATTERN");
                return 1;
            }
            Console.WriteLine(new FileChecker().FileContentChecker(args[0], new Regex(args[1])));
            return 0;
        }
    }
}
