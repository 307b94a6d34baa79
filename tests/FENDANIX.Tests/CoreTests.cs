namespace FENDANIX.Tests;

using System.IO;
using Xunit;

public class CoreTests
{
    [Fact]
    public void DataFolderIsTheTestOverride()
    {
        Assert.StartsWith(TestData.Root, Paths.DataDir);
    }
}
