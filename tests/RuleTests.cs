/*
 * Calls the page classes directly, without the web host, to check app-state parsing, variable
 * substitution in query files, reading stored-procedure names and the parameter order in SPHelper.
 */
using System.Collections.Generic;
using System.Web;
using Xunit;

public class RuleTests
{
    [Fact]
    public void GetAppStateReadsTheJsonArrayAndTheUrsMapForms()
    {
        Dictionary<string, string> json = dbrequest.GetAppState("[{\"a\":\"x\",\"n\":2}]");
        Assert.Equal("x", json["a"]);
        Assert.Equal("2", json["n"]);

        // URS_MAP:: pairs are split on "|", and each pair is split only on its first ":", which is
        // why "C:\temp" survives.
        Dictionary<string, string> map = dbrequest.GetAppState("URS_MAP::a:x|b:y");
        Assert.Equal(2, map.Count);
        Assert.Equal("x", map["a"]);
        Assert.Equal("y", map["b"]);

        Assert.Equal("say \"hi\" C:\\temp", dbrequest.GetAppState("URS_MAP::a:say \"hi\" C:\\temp")["a"]);
        Assert.Equal("say \"hi\" C:\\temp", restproxy.GetAppState("URS_MAP::a:say \"hi\" C:\\temp")["a"]);
    }

    [Fact]
    public void QueryFileQuotesAppStateValuesUnlessNumbersOrAlreadyQuoted()
    {
        // A null context is enough for replaceVars and getStoredProcName.
        HttpContext context = null;
        string name = "q.sql";
        CVDBQueryFile file = new CVDBQueryFile(ref name, ref context, new Dictionary<string, string> {
            { "n", "5" }, { "s", "O'Brien" }, { "q", "'kept'" } });
        string sql = "SELECT {n}, {s}, {q}";
        // 5 stays bare as a number, O'Brien is quoted with its quote doubled, and 'kept' is left
        // as it is.
        Assert.Equal("SELECT 5, 'O''Brien', 'kept'", file.replaceVars(ref sql));
        string call = "{call p({n})}";
        Assert.Equal("{call p(5)}", file.replaceVars(ref call));
    }

    [Fact]
    public void StoredProcNameIsReadWithAndWithoutParentheses()
    {
        HttpContext context = null;
        string name = "q.sql";
        CVDBQueryFile file = new CVDBQueryFile(ref name, ref context, new Dictionary<string, string>());
        Assert.Equal("product_report", file.getStoredProcName("{call product_report(?,?,?)}"));
        Assert.Equal("product_report", file.getStoredProcName("{call product_report}"));
    }

    [Fact]
    public void SPHelperPutsTheReturnParameterFirst()
    {
        HttpRequest request = new HttpRequest("", "http://localhost/include/dbrequest.aspx",
            "sp_param_a=in$VARCHAR${x}&sp_param_r=return$INTEGER$0");
        string[] tokens = null;
        SPHelper helper = new SPHelper(request, "a r", ref tokens, new Dictionary<string, string> { { "x", "from state" } });
        // r comes second in "a r" yet is first in the list, and {x} is taken from the state
        // dictionary.
        Assert.Equal(new[] { "r", "a" }, helper.m_paramsList.ConvertAll(p => p.ParamName));
        Assert.Equal("from state", helper.m_paramsList[1].ParamInputValue);
    }
}
