/*
 * Drives the Sync endpoints end to end: each test seeds a fresh Company and its rows with SQL,
 * posts to the site, then checks both the JSON reply and the rows left behind. Point, level,
 * voucher, fan-binding and payment results are all read back through Site.Sql, so each assertion
 * checks stored state as well as the response.
 */
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Xml.Linq;
using Xunit;

namespace CydeDex.WebAPI.Tests;

public class SyncTests
{
    /// <summary>
    /// Reads back the random card number Company.Member gave the member.
    /// </summary>
    static string Card(int memberId) => (string)Site.Sql("SELECT CardNo FROM Member WHERE Id=@p0", memberId);

    [Fact]
    public void MemberInfoFromPSI_AddsThenUpdatesByCardNo()
    {
        var c = new Company();
        // Both entries share CardNo P001, so the first is added and the second, in the same batch,
        // updates that row.
        var r = Site.Post("Sync/MemberInfoFromPSI", new { CompanyCode = c.Code, Members = new object[] {
            new { CardNo = "P001", Name = "李四", Phone = "13900000001", Sex = 1, Birthday = "1990-01-02" },
            new { CardNo = "P001", Name = "李小四", Phone = "13900000002" } } })["Data"];
        Assert.Equal((1, 1), ((int)r["Added"], (int)r["Updated"]));
        Assert.Equal("李小四13900000002", (string)Site.Sql("SELECT CONCAT(Name,Phone) FROM Member WHERE CompanyCode=@p0 AND CardNo='P001'", c.Code));
    }

    [Fact]
    public void Orders_PointsAndLevel_Returns_RepeatedAndOversizedRefused()
    {
        var c = new Company();
        int m = c.Member();
        // Rules give 1 point per 10 and 15 per 100; the expected 30 for 250 is two whole 100-steps
        // at 15 each, and the 125 return takes back one step, -15.
        Site.Sql("INSERT INTO PointRule(CompanyCode,RuleName,Amount,Points) VALUES(@p0,'a',10,1),(@p0,'b',100,15)", c.Code);
        Site.Sql("INSERT INTO MemberLevel(CompanyCode,LevelName,MinAmount) VALUES(@p0,'银卡',100)", c.Code);
        int gold = Site.Int("INSERT INTO MemberLevel(CompanyCode,LevelName,MinAmount) VALUES(@p0,'金卡',200);SELECT LAST_INSERT_ID()", c.Code);
        object Order(decimal amount) => new { CompanyCode = c.Code, CardNo = Card(m), OrderCode = "SO1", Amount = amount, BranchId = c.BranchId };

        Assert.Equal(30, (int)Site.Post("Sync/MemberOrderFromPSI", Order(250))["Data"]["Points"]);
        // Every order reuses OrderCode SO1, so this second one is a repeat and is refused.
        Assert.Equal(0, (int)Site.Post("Sync/MemberOrderFromPSI", Order(10))["ResponseID"]);
        // 250 reaches the 200 threshold, so the member lands on the gold level rather than the 100
        // one.
        Assert.Equal($"30 250.00 {gold}", (string)Site.Sql("SELECT CONCAT_WS(' ',Points,TotalAmount,LevelId) FROM Member WHERE Id=@p0", m));

        var back = new { CompanyCode = c.Code, OrderCode = "SO1", ReturnCode = "RO1", Amount = 125 };
        Assert.Equal(-15, (int)Site.Post("Sync/MemberOrderReturnFromPSI", back)["Data"]["Points"]);
        Assert.Equal("退单已存在", (string)Site.Post("Sync/MemberOrderReturnFromPSI", back)["Message"]);
        // 125 already returned plus 126 would be 251, more than the 250 order, so this return is
        // refused and the totals stay 15 and 125.00.
        Assert.Equal(0, (int)Site.Post("Sync/MemberOrderReturnFromPSI", back with { ReturnCode = "RO2", Amount = 126 })["ResponseID"]);
        Assert.Equal("15 125.00", (string)Site.Sql("SELECT CONCAT_WS(' ',Points,TotalAmount) FROM Member WHERE Id=@p0", m));
        // Only the accepted order and return leave history rows.
        Assert.Equal("30,-15", (string)Site.Sql("SELECT GROUP_CONCAT(Points ORDER BY Id) FROM PointsHistory WHERE MemberId=@p0", m));
    }

    [Fact]
    public void PsiQueries_BindFans_AppId()
    {
        var c = new Company();
        int m = c.Member(points: 7), other = c.Member();
        int level = Site.Int("INSERT INTO MemberLevel(CompanyCode,LevelName,Discount) VALUES(@p0,'金卡',9);SELECT LAST_INSERT_ID()", c.Code);
        Site.Sql("UPDATE Member SET LevelId=@p0 WHERE Id=@p1", level, m);
        int bag = Site.Int("INSERT INTO RightsBag(CompanyCode,BagName,Price,ValidDays) VALUES(@p0,'年卡',99,30);SELECT LAST_INSERT_ID()", c.Code);
        int item = Site.Int("INSERT INTO RightsBagItem(BagId,ItemName,ItemType,Value) VALUES(@p0,'八五折',2,8.5);SELECT LAST_INSERT_ID()", bag);
        int mb = Site.Int("INSERT INTO MemberRightsBag(CompanyCode,MemberId,BagId,Amount,State,EndDate) VALUES(@p0,@p1,@p2,99,1,NOW()+INTERVAL 1 DAY);SELECT LAST_INSERT_ID()", c.Code, m, bag);
        // Two vouchers on one bag, V with State 0 and U with State 1; only the V one is expected
        // back.
        Site.Sql("INSERT INTO MemberVoucher(CompanyCode,MemberId,MemberRightsBagId,ItemId,VoucherCode,State,EndDate) VALUES(@p0,@p1,@p2,@p3,@p4,0,NOW()+INTERVAL 1 DAY),(@p0,@p1,@p2,@p3,@p5,1,NOW()+INTERVAL 1 DAY)",
            c.Code, m, mb, item, "V" + m, "U" + m);
        var ask = new { CompanyCode = c.Code, CardNo = Card(m), OpenId = "oFans" + m };

        var info = Site.Post("Sync/PSIGetMemberInfo", ask)["Data"];
        Assert.Equal("金卡 7", $"{info["LevelName"]} {info["Points"]}");
        Assert.Equal("V" + m, (string)Site.Post("Sync/PSIGetVouchersByCardNo", ask)["Data"].AsArray().Single()["VoucherCode"]);
        // 8.5 is the bag item's value, not the level's discount of 9.
        Assert.Equal(8.5m, (decimal)Site.Post("Sync/PSIGetDiscountByCardNo", ask)["Data"]["Discount"]);
        var index = c.Call("Sync/PSIGetAppIndexData")["Data"];
        // Both members were just added to a fresh company, so new and total counts are each 2.
        Assert.Equal("2 2", $"{index["NewMembers"]} {index["TotalMembers"]}");

        Assert.Equal(1, (int)Site.Post("Sync/BindMemberFans", ask)["ResponseID"]);
        Assert.Equal(0, (int)Site.Post("Sync/BindMemberFans", ask with { CardNo = Card(other) })["ResponseID"]);
        // A single value proves the refused rebinding left the second member without the OpenId.
        Assert.Equal(ask.OpenId, (string)Site.Sql("SELECT GROUP_CONCAT(OpenId) FROM Member WHERE CompanyCode=@p0", c.Code));
        Assert.Equal(Company.AppId, (string)Site.Post("Sync/GetAppId", ask)["Data"]);
    }

    [Fact]
    public void WechatPay_NotifyIssuesBag_UnpaidPublishAndBadSignDoNot()
    {
        var c = new Company();
        int bag = Site.Int("INSERT INTO RightsBag(CompanyCode,BagName,Price,ValidDays) VALUES(@p0,'年卡',99,30);SELECT LAST_INSERT_ID()", c.Code);
        Site.Sql("INSERT INTO RightsBagItem(BagId,ItemName,ItemType,Quantity) VALUES(@p0,'洗车',1,2)", bag);
        string code = "PAY" + Guid.NewGuid().ToString("N")[..12];
        int mb = Site.Int("INSERT INTO MemberRightsBag(CompanyCode,MemberId,BagId,OrderCode,Amount) VALUES(@p0,@p1,@p2,@p3,99);SELECT LAST_INSERT_ID()", c.Code, c.Member(), bag, code);
        // Adds the bag's State to the number of vouchers made for it; 0 means nothing issued, and
        // 3 fits State 1 plus two vouchers from the Quantity-2 item.
        int Issued() => Site.Int("SELECT State+(SELECT COUNT(*) FROM MemberVoucher WHERE MemberRightsBagId=@p0) FROM MemberRightsBag WHERE Id=@p0", mb);

        var pay = Site.Post("Sync/WechatPay", new { CompanyCode = c.Code, OrderCode = code, Money = 9900, GoodsName = "年卡", ClientIp = "127.0.0.1", OpenId = "oPay" })["Data"];
        // With an OpenId the reply is a JSAPI package naming the prepay id stored on the PayOrder
        // row.
        Assert.Equal("prepay_id=" + Site.Sql("SELECT PrepayId FROM PayOrder WHERE OrderCode=@p0 AND TradeType='JSAPI'", code), (string)pay["package"]);
        var native = Site.Post("Sync/WechatPay", new { CompanyCode = c.Code, OrderCode = code + "N", Money = 1 });
        Assert.StartsWith("weixin://", (string)native["Data"]["code_url"]);

        // Publishing an unpaid bag must issue nothing.
        Site.Http.PostAsJsonAsync("Sync/PublishMemberBags", new { OrderCode = code }, JsonSerializerOptions.Default).Result.EnsureSuccessStatusCode();
        Assert.Equal(0, Issued());

        var note = new Dictionary<string, object> { ["out_trade_no"] = code, ["result_code"] = "SUCCESS", ["total_fee"] = 9900, ["transaction_id"] = "4200" };
        // Fields sorted by ordinal key, joined as key=value with &, then &key= and the pay key,
        // MD5-hashed, as upper-case hex.
        string sign = Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(string.Join("&", note.OrderBy(f => f.Key, StringComparer.Ordinal).Select(f => $"{f.Key}={f.Value}")) + "&key=" + Company.PayKey)));
        // Replacing the first character keeps the length but breaks the signature.
        note["sign"] = "X" + sign[1..];
        JsonNode Notify() => Site.Send(new HttpRequestMessage(HttpMethod.Post, "Sync/WechatPayNotify")
        { Content = new StringContent(new XElement("xml", note.Select(f => new XElement(f.Key, new XCData(f.Value.ToString())))).ToString(), Encoding.UTF8, "text/xml") });
        Assert.Equal("签名错误", (string)Notify()["Message"]);
        Assert.Equal(0, Issued());

        note["sign"] = sign;
        Assert.Equal(1, (int)Notify()["ResponseID"]);
        // A repeated notify is answered with success again, yet Issued still being 3 shows nothing
        // was issued twice.
        Assert.Equal(1, (int)Notify()["ResponseID"]);
        Assert.Equal("1 4200", (string)Site.Sql("SELECT CONCAT_WS(' ',State,TransactionId) FROM PayOrder WHERE OrderCode=@p0", code));
        Assert.Equal(3, Issued());
    }
}
