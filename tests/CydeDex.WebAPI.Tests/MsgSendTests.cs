/*
 * Tests for the mass-messaging endpoints: building a member crowd from filters, uploading material
 * and news, sending to OpenIds with send history, and cards. Material uploads a PNG as material,
 * and News wraps a media_id into one news article. Together they let a send test run from upload
 * through to history.
 */
using Xunit;

namespace CydeDex.WebAPI.Tests;

public class MsgSendTests
{
    /// <summary>
    /// Uploads the shared PNG through UploadTests and returns the media_id from the reply.
    /// </summary>
    static string Material(Company c) => (string)UploadTests.Upload("UploadMpMaterial", c.Token, ("a.png", UploadTests.Png))["Data"]["media_id"];

    /// <summary>
    /// Builds one article whose thumb_media_id is the given id. An unknown id makes AddMpNews fail.
    /// </summary>
    static object News(string thumb) => new { Articles = new[] { new { title = "春季上新", thumb_media_id = thumb, content = "<p>新品</p>" } } };

    [Fact]
    public void Crowds_ConditionsCountAndMembers()
    {
        var c = new Company();
        int level = Site.Int("INSERT INTO MemberLevel(CompanyCode,LevelName) VALUES(@p0,'金卡');SELECT LAST_INSERT_ID()", c.Code);
        int tag = Site.Int("INSERT INTO Tag(CompanyCode,TagName) VALUES(@p0,'常客');SELECT LAST_INSERT_ID()", c.Code);
        // a and b will get the level, and d gets only the tag. a and d have 50 points, b has 500.
        int a = c.Member("甲", points: 50), b = c.Member("乙", points: 500), d = c.Member("丙", points: 50);
        // OpenId becomes "o" followed by the member id, so the result row can be checked below.
        Site.Sql("UPDATE Member SET OpenId=CONCAT('o',Id), LevelId=@p0 WHERE Id IN (@p1,@p2)", level, a, b);
        Site.Sql("INSERT INTO MemberTag VALUES(@p0,@p1),(@p2,@p1),(@p3,@p1)", a, tag, b, d);

        var cond = c.Call("MsgSend/SearchCondition")["Data"];
        Assert.Equal("金卡", (string)cond["Levels"][0]["LevelName"]);
        Assert.Equal("常客", (string)cond["Tags"][0]["TagName"]);
        // The company's two users are offered as saler filters.
        Assert.Equal(2, cond["Users"].AsArray().Count);
        Assert.Equal("总店", (string)cond["Branchs"][0]["BranchName"]);

        // Level, tag and at most 100 points together match only a. b has too many points, and d
        // lacks the level.
        var filter = new { LevelIds = new[] { level }, TagIds = new[] { tag }, MaxPoints = 100 };
        // MemberSearch returns only the count; MemberSearchResult returns the rows.
        Assert.Equal(1, (int)c.Call("MsgSend/MemberSearch", filter)["Data"]);
        var list = c.Call("MsgSend/MemberSearchResult", filter)["Data"];
        Assert.Equal(1, (int)list["Total"]);
        Assert.Equal("o" + a, (string)list["List"][0]["OpenId"]);

        Site.Sql("UPDATE Member SET SalerId=@p0 WHERE Id=@p1", c.User2Id, b);
        // Only b has the second user as saler, and b is in the company's branch.
        Assert.Equal(1, (int)c.Call("MsgSend/MemberSearch", new { SalerIds = new[] { c.User2Id }, BranchIds = new[] { c.BranchId } })["Data"]);
        // Branch id -1 matches no branch, so the result is empty.
        Assert.Equal(0, (int)c.Call("MsgSend/MemberSearchResult", new { BranchIds = new[] { -1 } })["Data"]["Total"]);
    }

    [Fact]
    public void MassSend_NewsSendAndHistory()
    {
        var c = new Company();
        var media = (string)c.Call("MsgSend/AddMpNews", News(Material(c)))["Data"]["media_id"];
        // The reply is the message id. The history row is keyed on it, with Total 2 for the two
        // OpenIds.
        var msgId = (string)c.Call("MsgSend/SendWxMsg", new { MediaId = media, OpenIds = new[] { "o1", "o2" } })["Data"];
        Assert.Equal("SENDING", (string)Site.Sql("SELECT Status FROM MsgSendHistory WHERE CompanyCode=@p0 AND MsgId=@p1 AND MediaId=@p2 AND Total=2", c.Code, msgId, media));

        // A later row is inserted so the history list has a newer entry above the sent one.
        Site.Sql("INSERT INTO MsgSendHistory(CompanyCode,MediaId,MsgId,Total,Status) VALUES(@p0,@p1,'999',1,'SENDING')", c.Code, media);
        var list = c.Call("MsgSend/WxMsgSendHistory")["Data"]["List"];
        // The list is newest first, so the inserted row leads and keeps SENDING.
        Assert.Equal("999 SENDING", $"{list[0]["MsgId"]} {list[0]["Status"]}");
        var row = list[1];
        Assert.Equal(msgId, (string)row["MsgId"]);
        // Listing the history refreshed the sent message's status to SEND_SUCCESS.
        Assert.Equal("SEND_SUCCESS", (string)row["Status"]);
        // The refreshed status is also written back to the table, not only returned in the list.
        Assert.Equal("SEND_SUCCESS", (string)Site.Sql("SELECT Status FROM MsgSendHistory WHERE MsgId=@p0", msgId));
    }

    [Fact]
    public void Cards_CreateAndListWithDetail()
    {
        var c = new Company();
        var card = new { card_type = "GROUPON", groupon = new { base_info = new { title = "满100减10" }, deal_detail = "全场通用" } };
        var id = (string)c.Call("MsgSend/AddMpCard", new { Card = card })["Data"];
        // Cards of other types have no groupon node, hence the null-conditional lookups when
        // matching on the returned id.
        var got = c.Call("MsgSend/GetWxCards")["Data"].AsArray().Single(x => (string)x["groupon"]?["base_info"]?["id"] == id);
        Assert.Equal("满100减10", (string)got["groupon"]["base_info"]["title"]);
    }

    [Fact]
    public void ArticleMaterialAdd_UploadsASiteImage()
    {
        var c = new Company();
        var local = (string)UploadTests.Upload("UploadMpImage", c.Token, ("a.png", UploadTests.Png))["Data"]["LocalUrl"];
        // The image is passed by its absolute URL on the site.
        var data = c.Call("MsgSend/ArticleMaterialAdd", new { ImageUrl = "http://127.0.0.1:8080" + local })["Data"];
        // The returned url serves the same bytes that were uploaded.
        Assert.Equal(UploadTests.Png, Site.Http.GetByteArrayAsync((string)data["url"]).Result);
        // The media_id from this call is accepted as a news thumb.
        Assert.Equal(1, (int)c.Call("MsgSend/AddMpNews", News((string)data["media_id"]))["ResponseID"]);
    }

    [Fact]
    public void SendWxMsg_WithoutOpenIds_IsRefused()
    {
        var r = new Company().Call("MsgSend/SendWxMsg", new { MediaId = "m1", OpenIds = new string[0] });
        // An empty OpenIds list fails validation with ResponseID 2.
        Assert.Equal(2, (int)r["ResponseID"]);
        Assert.Equal("请选择发送对象", (string)r["Message"]);
    }

    [Fact]
    public void AddMpNews_UnknownThumb_IsABusinessError()
    {
        var r = new Company().Call("MsgSend/AddMpNews", News("no-such-media"));
        // An unknown thumb comes back as ResponseID 0, carrying the upstream error text in
        // Message.
        Assert.Equal(0, (int)r["ResponseID"]);
        Assert.Contains("invalid media_id", (string)r["Message"]);
    }
}
