/*
 * Integration tests for the IM, sales-app and report endpoints. Each test creates a new Company
 * and seeds rows with raw SQL through Site. It then calls endpoints with Call or the shared
 * Site.Http client. Each test checks both the JSON reply and the rows the server wrote. Chat
 * plants one message between a member and a saler so that message counts and chat lists have known
 * contents.
 */
using Xunit;

namespace CydeDex.WebAPI.Tests;

public class ImAppReportTests
{
    static int Chat(Company c, int member, int saler) =>
        Site.Int("INSERT INTO ImMsgRecord(CompanyCode,MemberId,SalerId,FromUserId,ToUserId,Content,MsgTime) VALUES(@p0,@p1,@p2,'','','你好',NOW());SELECT LAST_INSERT_ID()", c.Code, member, saler);

    [Fact]
    public async Task ReceiveMsg_StoresTheImCloudForm()
    {
        var c = new Company();
        int m = c.Member();
        // The IM callback posts form fields, not JSON. The "U" and "M" prefixes mark the staff
        // user and the member, and the assertion below expects them to land in SalerId and
        // MemberId.
        var form = new FormUrlEncodedContent(new Dictionary<string, string> {
            ["fromUserId"] = "U" + c.UserId, ["toUserId"] = "M" + m, ["objectName"] = "RC:TxtMsg",
            ["content"] = "{\"content\":\"在吗\"}", ["msgTimestamp"] = new DateTimeOffset(2024, 5, 6, 7, 8, 9, TimeSpan.Zero).ToUnixTimeMilliseconds().ToString() });
        Assert.True((await Site.Http.PostAsync("IM/ReceiveMsg", form)).IsSuccessStatusCode);
        Assert.Equal(c.UserId, Site.Int("SELECT SalerId FROM ImMsgRecord WHERE CompanyCode=@p0 AND MemberId=@p1 AND ObjectName='RC:TxtMsg' AND Content LIKE '%在吗%'", c.Code, m));
        // msgTimestamp is Unix milliseconds in UTC. MsgTime is expected back as local time, so
        // 2024-05-06 07:08:09Z reads back shifted by the test machine's offset.
        Assert.Equal(new DateTime(2024, 5, 6, 7, 8, 9, DateTimeKind.Utc).ToLocalTime(), (DateTime)Site.Sql("SELECT MsgTime FROM ImMsgRecord WHERE MemberId=@p0", m));
    }

    [Fact]
    public void SalesFigures_FollowDataRight()
    {
        var c = new Company();
        int m1 = c.Member("甲"), m2 = c.Member("乙");
        // IF gives m1 the first user as saler and m2 the second user, in one statement.
        Site.Sql("UPDATE Member SET SalerId=IF(Id=@p0,@p1,@p2) WHERE Id IN (@p0,@p3)", m1, c.UserId, c.User2Id, m2);
        Chat(c, m1, c.UserId);
        var all = c.Call("IM/GetSalersMemberCount")["Data"].AsArray();
        // Both salers are listed, ordered by Id, even though only the first one has a chat.
        Assert.Equal(new[] { c.UserId, c.User2Id }, all.Select(s => (int)s["Id"]));
        Assert.Equal("甲", (string)all[0]["Chats"][0]["Name"]);
        // The second token's account is expected to see only its own saler row.
        var own = c.Call("IM/GetSalersMemberCount", new { token = c.Token2 })["Data"].AsArray();
        Assert.Equal(c.User2Id, (int)own.Single()["Id"]);
        // Chat planted one message, so the first saler's MsgCount is 1.
        Assert.Equal(1, (int)c.Call("IM/GetSalers")["Data"][0]["MsgCount"]);
        Assert.Equal("你好", (string)c.Call("IM/GetMembersBySalerId", new { SalerId = c.UserId })["Data"]["List"][0]["Content"]);
        Assert.Equal(1, (int)c.Call("IM/GetChatRecord", new { MemberId = m1 })["Data"]["Total"]);
    }

    [Fact]
    public void SalesApp_SearchTokenIdentityOverviewKanban()
    {
        var c = new Company();
        int m = c.Member("李四", "13912345678", 30);
        Site.Sql("INSERT INTO MemberOrder(CompanyCode,MemberId,OrderCode,Amount) VALUES(@p0,@p1,'O1',88.5)", c.Code, m);
        // "2345" sits in the middle of the phone number, so the search must match inside the
        // phone, not only its prefix.
        Assert.Equal(m, (int)c.Call("App/MemberSearch", new { Keyword = "2345" })["Data"]["List"].AsArray().Single()["Id"]);
        Assert.False(string.IsNullOrEmpty((string)c.Call("App/GetIMToken")["Data"]["Token"]));
        Assert.Equal(30, (int)c.Call("App/GetWxUserInfo", new { UserId = "M" + m })["Data"]["Points"]);
        var o = c.Call("App/MemberOverview")["Data"];
        // One member created today, with one order, gives 1 for the total, for today's new members
        // and for this month's buyers.
        Assert.Equal(new[] { 1, 1, 1 }, new[] { (int)o["Total"], (int)o["TodayNew"], (int)o["MonthBuyers"] });
        // The kanban series is expected to end with today, which holds the one new member and the
        // 88.5 order.
        var today = c.Call("App/MemberDataKanban")["Data"].AsArray().Last();
        Assert.Equal(new[] { 1m, 1m, 88.5m }, new[] { (decimal)today["NewMembers"], (decimal)today["Orders"], (decimal)today["Amount"] });
    }

    [Fact]
    public async Task Report_PiesAndXlsx()
    {
        var c = new Company();
        // Sex 2 is expected to come out as the first slice of the sex pie. The single member also
        // makes the first level slice 1.
        Site.Sql("UPDATE Member SET Sex=2 WHERE Id=@p0", c.Member());
        var d = c.Call("Report/ReportForMemberData")["Data"];
        Assert.Equal("女", (string)d["Sex"][0]["Name"]);
        Assert.Equal(1, (int)d["Level"][0]["Value"]);
        var path = (string)c.Call("Report/ReportForMemberExprot")["Data"];
        // The export returns a site-relative path, fetched here with a separate client against the
        // site's own address.
        var bytes = await new HttpClient().GetByteArrayAsync("http://127.0.0.1:8080" + path);
        // An xlsx file is a ZIP archive, and a ZIP archive begins with the bytes "PK".
        Assert.Equal("PK", System.Text.Encoding.ASCII.GetString(bytes, 0, 2));
    }

    [Fact]
    public void GetWxUserInfo_UnknownUser_Fails() =>
        Assert.Equal(0, (int)new Company().Call("App/GetWxUserInfo", new { UserId = "M0" })["ResponseID"]);

    [Fact]
    public void GetBranchs_BranchAccountSeesOwnBranchOnly()
    {
        // With accessControl 1, the test expects the second account to be held to its branch. The
        // company already has one branch, so adding this one makes two.
        var c = new Company(accessControl: 1);
        Site.Sql("INSERT INTO Branch(CompanyCode,BranchName) VALUES(@p0,'分店')", c.Code);
        Assert.Equal(2, c.Call("IM/GetBranchs")["Data"].AsArray().Count);
        Assert.Equal(c.BranchId, (int)c.Call("IM/GetBranchs", new { token = c.Token2 })["Data"].AsArray().Single()["Id"]);
    }
}
