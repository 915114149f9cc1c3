/*
 * Tests for the member-centre endpoints: point rules, centre settings, dashboard figures, member
 * records and their history tabs, tags, Excel export and import, staff assignment and present
 * exchange. M routes an action under MemCenter through the company's Call, and Rid pulls out the
 * ResponseID. The assertions treat ResponseID 1 as success and 0 as a business refusal. Each test
 * starts from a new Company and seeds related rows with raw SQL.
 */
using System.Text.Json.Nodes;
using Xunit;

namespace CydeDex.WebAPI.Tests;

public class MemberTests
{
    /// <summary>
    /// Reads ResponseID as an int for the success and refusal checks.
    /// </summary>
    static int Rid(JsonNode r) => (int)r["ResponseID"];
    /// <summary>
    /// Prefixes the action with MemCenter/ and passes the optional body on to Call.
    /// </summary>
    static JsonNode M(Company c, string action, object body = null) => c.Call("MemCenter/" + action, body);

    [Fact]
    public void PointRules_InsertUpdateDelete_RefuseAmountZero()
    {
        var c = new Company();
        // Amount 0 is refused, so the final count starts from the one valid rule.
        Assert.Equal(0, Rid(M(c, "MemberPointRuleInsert", new { RuleName = "消费", Amount = 0, Points = 1 })));
        int id = (int)M(c, "MemberPointRuleInsert", new { RuleName = "消费", Amount = 10, Points = 1 })["Data"];
        M(c, "MemberPointRuleUpdate", new { Id = id, RuleName = "满百", Amount = 100, Points = 12 });
        // The row must carry both the new name and 12 points, which shows the update wrote every
        // field.
        Assert.Equal(12, Site.Int("SELECT Points FROM PointRule WHERE Id=@p0 AND RuleName='满百'", id));
        Assert.Equal(1, Rid(M(c, "MemberPointRuleDelete", new { Id = id })));
        Assert.Equal(0, Site.Int("SELECT COUNT(*) FROM PointRule WHERE CompanyCode=@p0", c.Code));
    }

    [Fact]
    public void Settings_SetUpdateView_RootCates()
    {
        var c = new Company();
        Site.Sql("INSERT INTO InfoCate(CompanyCode,ParentId,CateName) VALUES(@p0,0,'爱好'),(@p0,1,'子类')", c.Code);
        Site.Sql("INSERT INTO PointRule(CompanyCode,RuleName,Amount,Points) VALUES(@p0,'r',10,1)", c.Code);
        // Update before any Set is refused because no settings exist yet. Set succeeds once, and a
        // second Set is refused.
        Assert.Equal(0, Rid(M(c, "MemberCenterUpdate", new { Settings = new { Title = "a" } })));
        Assert.Equal(1, Rid(M(c, "MemberCenterSet", new { Settings = new { Title = "a" } })));
        Assert.Equal(0, Rid(M(c, "MemberCenterSet", new { Settings = new { Title = "a" } })));
        M(c, "MemberCenterUpdate", new { Settings = new { Title = "会员中心" } });
        var v = M(c, "MemberCenterView")["Data"];
        Assert.Equal("会员中心", (string)v["Settings"]["Title"]);
        Assert.Equal("r", (string)v["PointRules"][0]["RuleName"]);
        // Only the category with ParentId 0 is a root, so the child row is left out.
        Assert.Equal("爱好", (string)Assert.Single(M(c, "AllRootCates")["Data"].AsArray())["CateName"]);
    }

    [Fact]
    public void Dashboard_CountsMembersAndOrders()
    {
        var c = new Company();
        int a = c.Member(points: 30), b = c.Member(points: 5);
        // Moving b's join date back 40 days leaves only a as new today and this month. Forty days
        // always reaches before the first of the current month.
        Site.Sql("UPDATE Member SET DateAdded=NOW()-INTERVAL 40 DAY WHERE Id=@p0", b);
        Site.Sql("INSERT INTO MemberOrder(CompanyCode,MemberId,Amount,DateAdded) VALUES(@p0,@p1,10,NOW()),(@p0,@p2,10,NOW()),(@p0,@p2,10,NOW()-INTERVAL 3 DAY)", c.Code, a, b);
        var d = M(c, "MemberIndexData")["Data"];
        // Total is 2 members. New today and new this month are 1 each, namely a. Points are 30
        // plus 5, which is 35.
        Assert.Equal(new[] { 2, 1, 1, 35 }, new[] { "Total", "NewToday", "NewThisMonth", "Points" }.Select(k => (int)d[k]));
        var today = M(c, "MemberIndexChartData", new { Days = 7 })["Data"].AsArray().Last();
        // For today: 1 new member (a) and 2 active members, both with an order today. There is 1
        // returning member, b, the only one with an earlier order, three days back.
        Assert.Equal(new[] { 1, 2, 1 }, new[] { "NewMembers", "ActiveMembers", "ReturningMembers" }.Select(k => (int)today[k]));
    }

    [Fact]
    public void Members_AddListUpdateInfo_RefusePhoneTaken()
    {
        var c = new Company();
        int id = (int)M(c, "MemberAdd", new { Name = "李四", Phone = "13911112222", Sex = 1, Birthday = "1990-05-06" })["Data"];
        // A second member with the same phone number is refused.
        Assert.Equal(0, Rid(M(c, "MemberAdd", new { Name = "王五", Phone = "13911112222" })));
        // The generated card number is expected to be exactly twelve digits.
        Assert.Matches(@"^\d{12}$", (string)Site.Sql("SELECT CardNo FROM Member WHERE Id=@p0", id));
        c.Member("赵六");
        // The keyword matches only the member added through MemberAdd, not the one from c.Member.
        var list = M(c, "MemberList", new { Keyword = "李" })["Data"];
        Assert.Equal(1, (int)list["Total"]);
        // The saler shown is the account that added the member.
        Assert.Equal("管理员", (string)list["List"][0]["SalerName"]);
        M(c, "MemberUpdate", new { Id = id, Name = "李四四", Sex = 1 });
        Assert.Equal("李四四", (string)M(c, "MemberInfo", new { MemberId = id })["Data"]["Name"]);
        var h = M(c, "MemberInfo_UpdateHistory", new { MemberId = id })["Data"]["List"].AsArray();
        // Only Name changed, since Sex stays 1, so the history holds one entry. Its format is the
        // field name, a full-width colon, the old value, an arrow and the new value.
        Assert.Equal("Name：李四 -> 李四四", (string)Assert.Single(h)["Content"]);

        Site.Sql("INSERT INTO MemberOrder(CompanyCode,MemberId,OrderCode,Amount) VALUES(@p0,@p1,'O1',99)", c.Code, id);
        Site.Sql("INSERT INTO PointsHistory(CompanyCode,MemberId,Points,Balance) VALUES(@p0,@p1,9,9)", c.Code, id);
        Site.Sql("INSERT INTO ImMsgRecord(CompanyCode,MemberId,Content,IsCollect,MsgTime) VALUES(@p0,@p1,'收藏',1,NOW()),(@p0,@p1,'普通',0,NOW())", c.Code, id);
        Assert.Equal("O1", (string)M(c, "MemberInfo_ConsumeHistory", new { MemberId = id })["Data"]["List"][0]["OrderCode"]);
        Assert.Equal(9, (int)M(c, "MemberInfo_PointsDetail", new { MemberId = id })["Data"]["List"][0]["Balance"]);
        var chat = M(c, "MemberInfo_ChatHistory", new { MemberId = id })["Data"]["List"].AsArray();
        // Only the collected message (IsCollect 1) is listed; the plain one is left out.
        Assert.Equal("收藏", (string)Assert.Single(chat)["Content"]);
    }

    [Fact]
    public void Tags_AddSetListDelete()
    {
        var c = new Company();
        int m1 = c.Member(), m2 = c.Member();
        int vip = (int)M(c, "MemberTagAdd", new { TagName = "VIP" })["Data"];
        int old = (int)M(c, "MemberTagAdd", new { TagName = "老客" })["Data"];
        Assert.Equal(0, Rid(M(c, "MemberTagAdd", new { TagName = "VIP" })));
        M(c, "MemberTagUpdate", new { Id = old, TagName = "老客户" });
        // Both members get VIP in one call.
        M(c, "MemberSetTags", new { MemberIds = new[] { m1, m2 }, TagIds = new[] { vip } });
        // The assertion below expects setting m2's tags by id to replace its set, which leaves VIP
        // with only m1.
        M(c, "MemberSetTagsById", new { MemberId = m2, TagIds = new[] { old } });
        Assert.Equal(m1, (int)Assert.Single(M(c, "MemberTagUsers", new { TagId = vip })["Data"]["List"].AsArray())["Id"]);
        var all = M(c, "MemberAllTags")["Data"];
        // Tags are listed in creation order, so the renamed second tag sits at index 1 and is used
        // by m2 alone.
        Assert.Equal("老客户", (string)all[1]["TagName"]);
        Assert.Equal(1, (int)all[1]["MemberCount"]);
        Assert.Equal(1, (int)M(c, "MemberTagList", new { Keyword = "老" })["Data"]["Total"]);
        // Another company cannot delete this company's tag.
        Assert.Equal(0, Rid(M(new Company(), "MemberTagDelete", new { Id = vip })));
        M(c, "MemberTagDelete", new { Id = vip });
        // Deleting a tag removes both its member links and the tag row, so the sum is 0.
        Assert.Equal(0, Site.Int("SELECT COUNT(*) FROM MemberTag WHERE TagId=@p0", vip) + Site.Int("SELECT COUNT(*) FROM Tag WHERE Id=@p0", vip));
    }

    [Fact]
    public void ImportExport_ExportedFileImportsBack()
    {
        var c = new Company();
        c.Member("甲", "13700000001");
        c.Member("乙", "13700000002");
        c.Member("丙");
        // The keyword is a prefix shared by the two phone numbers. The member made without a phone
        // is not exported.
        string path = (string)M(c, "MemberExport", new { Keyword = "1370000" })["Data"];
        // Clearing the company's members lets the import add them back instead of skipping them.
        Site.Sql("DELETE FROM Member WHERE CompanyCode=@p0", c.Code);
        // The export path is site-rooted, so ".." steps out of the client's base path. The
        // downloaded bytes are uploaded again as the multipart "file" field.
        var form = new MultipartFormDataContent { { new ByteArrayContent(Site.Http.GetByteArrayAsync(".." + path).Result), "file", "m.xlsx" } };
        string file = (string)Site.Send(new HttpRequestMessage(HttpMethod.Post, "UploadFile/UploadExcel") { Content = form })["Data"];
        var r = M(c, "MemberImport", new { FilePath = file })["Data"];
        // Both exported members come back and none are skipped.
        Assert.Equal((2, 0), ((int)r["Added"], (int)r["Skipped"]));
        Assert.Equal("乙", Site.Sql("SELECT Name FROM Member WHERE CompanyCode=@p0 AND Phone='13700000002'", c.Code));
        r = M(c, "MemberImport", new { FilePath = file })["Data"];
        // Importing the same file again skips both members, because their phones now exist.
        Assert.Equal((0, 2), ((int)r["Added"], (int)r["Skipped"]));
    }

    [Fact]
    public void Staff_ListAndSetKF()
    {
        var c = new Company();
        int m = c.Member();
        // The staff list holds the company's two users in Id order.
        Assert.Equal(new[] { c.UserId, c.User2Id }, M(c, "GetSalerList")["Data"].AsArray().Select(s => (int)s["Id"]));
        // A staff user from another company cannot be assigned.
        Assert.Equal(0, Rid(M(c, "MemberSetKF", new { MemberIds = new[] { m }, KFId = new Company().UserId })));
        M(c, "MemberSetKF", new { MemberIds = new[] { m }, KFId = c.User2Id });
        // After the assignment, KFName shows the second user's name.
        Assert.Equal("销售", (string)M(c, "MemberInfo", new { MemberId = m })["Data"]["KFName"]);
    }

    [Fact]
    public void Presents_Exchange_RefusePointsOrStockShort()
    {
        var c = new Company();
        int m = c.Member(points: 100);
        int p = Site.Int("INSERT INTO Present(CompanyCode,PresentName,Points,Stock) VALUES(@p0,'杯子',30,2);SELECT LAST_INSERT_ID()", c.Code);
        Assert.Equal("杯子", (string)M(c, "PresentList")["Data"]["List"][0]["PresentName"]);
        // 4 × 30 = 120 points, more than the 100 held. Quantity 4 also exceeds the stock of 2, so
        // getting the points message shows points are checked first.
        Assert.Equal("积分不足", (string)M(c, "MemberPointExchange", new { MemberId = m, PresentId = p, Quantity = 4 })["Message"]);
        // 3 × 30 = 90 points fits, but the stock is only 2.
        Assert.Equal("库存不足", (string)M(c, "MemberPointExchange", new { MemberId = m, PresentId = p, Quantity = 3 })["Message"]);
        // 2 × 30 = 60 points. The reply is the new balance, 100 − 60 = 40.
        Assert.Equal(40, (int)M(c, "MemberPointExchange", new { MemberId = m, PresentId = p, Quantity = 2 })["Data"]);
        Assert.Equal(40, Site.Int("SELECT Points FROM Member WHERE Id=@p0", m));
        Assert.Equal(0, Site.Int("SELECT Stock FROM Present WHERE Id=@p0", p));
        Assert.Equal(40, Site.Int("SELECT Balance FROM PointsHistory WHERE MemberId=@p0 AND Points=-60", m));
        // The exchange writes an order for the acting user, already pushed to the ERP with state 1
        // and an ERP-prefixed code.
        Assert.Equal(1, Site.Int("SELECT ErpState FROM PresentOrder WHERE MemberId=@p0 AND UserId=@p1 AND Points=60 AND ErpOrderCode LIKE 'ERP%'", m, c.UserId));
    }
}
