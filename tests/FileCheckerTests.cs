using System.IO;
using System.Text.RegularExpressions;
using Dorrolia.PolicyScanning;
using Xunit;

public class FileCheckerTests
{
    [Fact]
    public void UnknownExtension()
    {
        Assert.Equal(-9, new FileChecker().FileContentChecker(Path.Combine(Path.GetTempPath(), "x.abc"), new Regex("a")));
    }
}
