using System.Collections.Generic;
using Xunit;

public class RuleTests
{
    [Fact]
    public void GetAppStateReadsTheJsonArrayAndTheUrsMapForms()
    {
        Dictionary<string, string> json = dbrequest.GetAppState("[{\"a\":\"x\",\"n\":2}]");
        Assert.Equal("x", json["a"]);
        Assert.Equal("2", json["n"]);

        Dictionary<string, string> map = dbrequest.GetAppState("URS_MAP::a:x|b:y");
        Assert.Equal(2, map.Count);
        Assert.Equal("x", map["a"]);
        Assert.Equal("y", map["b"]);
    }
}
