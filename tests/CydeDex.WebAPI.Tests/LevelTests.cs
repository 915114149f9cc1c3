/*
 * Tests for member levels and for behaviour shared by all calls: token checking, validation
 * replies, request logging to SysLog and the CORS header. Each test works on its own Company and
 * checks ResponseID, Message and rows read back with SQL.
 */
using System.Net.Http.Json;
using Xunit;

namespace CydeDex.WebAPI.Tests;

public class LevelTests
{
    [Fact]
    public void Levels_AddUpdateListDelete()
    {
        var c = new Company();
        int gold = (int)c.Call("MemCenter/MemberLevelAdd", new { LevelName = "金卡", MinAmount = 1000, Discount = 9 })["Data"];
        int silver = (int)c.Call("MemCenter/MemberLevelAdd", new { LevelName = "银卡", MinAmount = 2000 })["Data"];
        // A second level with an existing name is refused with ResponseID 0.
        Assert.Equal(0, (int)c.Call("MemCenter/MemberLevelAdd", new { LevelName = "金卡" })["ResponseID"]);
        // Lowering silver's MinAmount from 2000 to 100 puts it below gold's 1000, which decides
        // the list order below.
        Assert.Equal(1, (int)c.Call("MemCenter/MemberLevelUpdate", new { Id = silver, LevelName = "银卡", MinAmount = 100 })["ResponseID"]);
        Site.Sql("UPDATE Member SET LevelId=@p0 WHERE Id=@p1", gold, c.Member());

        var list = c.Call("MemCenter/MemberLevelList")["Data"].AsArray();
        // Expected order follows MinAmount: silver at 100, then gold at 1000.
        Assert.Equal(new[] { "银卡", "金卡" }, list.Select(l => (string)l["LevelName"]));
        // The member assigned to gold above is counted against gold.
        Assert.Equal(1, (int)list[1]["MemberCount"]);

        // Gold still has a member, so deleting it is refused. Silver has none, so it is removed.
        Assert.Equal(0, (int)c.Call("MemCenter/MemberLevelDelete", new { Id = gold })["ResponseID"]);
        Assert.Equal(1, (int)c.Call("MemCenter/MemberLevelDelete", new { Id = silver })["ResponseID"]);
        // Another company cannot update a level it does not own.
        Assert.Equal(0, (int)new Company().Call("MemCenter/MemberLevelUpdate", new { Id = gold, LevelName = "x" })["ResponseID"]);
    }

    [Fact]
    public void BadToken_IsRefusedByTheTokenFilter()
    {
        var r = new Company().Call("MemCenter/MemberLevelAdd", new { token = "no-such-token", LevelName = "金卡" });
        // An unknown token gets ResponseID 100 instead of a business result.
        Assert.Equal(100, (int)r["ResponseID"]);
    }

    [Fact]
    public void MissingLevelName_ComesBackAsResponse2()
    {
        var r = new Company().Call("MemCenter/MemberLevelAdd", new { MinAmount = 10 });
        // Validation failures use ResponseID 2 and carry the expected message text.
        Assert.Equal(2, (int)r["ResponseID"]);
        Assert.Equal("等级名称不能为空", (string)r["Message"]);
    }

    [Fact]
    public void EachCall_LeavesASysLogRow()
    {
        var c = new Company();
        c.Call("MemCenter/MemberLevelList");
        // The log row may appear after the response returns. The loop polls up to 50 times at 100
        // ms, about five seconds, before asserting.
        for (int i = 0; i < 50 && Site.Int("SELECT COUNT(*) FROM SysLog WHERE Token=@p0", c.Token) == 0; i++) Thread.Sleep(100);
        Assert.Contains("MemberLevelList", (string)Site.Sql("SELECT ApiUrl FROM SysLog WHERE Token=@p0", c.Token));
        // The test expects Para to hold the request parameters, including the token that Call
        // sent.
        Assert.Contains(c.Token, (string)Site.Sql("SELECT Para FROM SysLog WHERE Token=@p0", c.Token));
    }

    [Fact]
    public void CrossOrigin_OnlyTheConfiguredOriginIsAllowed_Once()
    {
        var c = new Company();
        string[] AllowedOrigin(string origin)
        {
            var request = new HttpRequestMessage(HttpMethod.Post, "MemCenter/MemberLevelList") { Content = JsonContent.Create(new { token = c.Token }) };
            request.Headers.Add("Origin", origin);
            // Returns the Access-Control-Allow-Origin values, or an empty array when the header is
            // absent.
            return Site.Http.Send(request).Headers.TryGetValues("Access-Control-Allow-Origin", out var v) ? v.ToArray() : [];
        }
        // The configured origin is echoed back exactly once.
        Assert.Equal(new[] { "http://127.0.0.1:8080" }, AllowedOrigin("http://127.0.0.1:8080"));
        // An origin that is not configured gets no header at all.
        Assert.Empty(AllowedOrigin("http://elsewhere.example"));
    }
}
