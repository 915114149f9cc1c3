/*
 * Tests for the member-rights endpoints: rights bags and their items, counter sale, vouchers and
 * redemption, and point adjustments. They also cover branch restrictions and the points-exchange
 * side with its exports and ERP re-push. NewBag creates a bag, Sold adds a member and buys that
 * bag for them, and Code picks an unused voucher. Xlsx opens a downloaded export, and most tests
 * chain these helpers in that order.
 */
using System.IO.Compression;
using Xunit;

namespace CydeDex.WebAPI.Tests;

public class RightsTests
{
    /// <summary>
    /// Route prefix shared by every call in this class.
    /// </summary>
    const string R = "MemberRights/";

    /// <summary>
    /// A bag priced 99 and valid for 30 days, with two items. The first is type 3 with quantity 2,
    /// and the second is type 1 with value 10.
    /// </summary>
    static int NewBag(Company c) => (int)c.Call(R + "RightsBagAdd", new
    {
        BagName = "洗车卡", Price = 99, ValidDays = 30,
        Items = new object[] { new { ItemName = "洗车", ItemType = 3, Quantity = 2 }, new { ItemName = "10元券", ItemType = 1, Value = 10 } }
    })["Data"];

    /// <summary>
    /// Creates the bag and a member, then buys the bag for that member. The tuple returns both ids.
    /// </summary>
    static (int Bag, int Member) Sold(Company c)
    {
        int bag = NewBag(c), m = c.Member();
        c.Call(R + "RightsBagBuy", new { MemberId = m, BagId = bag });
        return (bag, m);
    }

    /// <summary>
    /// State 0 marks an unused voucher, and the first one found is returned.
    /// </summary>
    static string Code(int member) => (string)Site.Sql("SELECT VoucherCode FROM MemberVoucher WHERE MemberId=@p0 AND State=0 LIMIT 1", member);

    /// <summary>
    /// An xlsx is a ZIP archive whose cell text is kept in xl/sharedStrings.xml. Reading that entry
    /// lets a test search the export for a value.
    /// </summary>
    static string Xlsx(string path)
    {
        using var zip = new ZipArchive(new MemoryStream(Site.Http.GetByteArrayAsync(path).Result));
        return new StreamReader(zip.GetEntry("xl/sharedStrings.xml").Open()).ReadToEnd();
    }

    [Fact]
    public void Bags_AddUpdateViewListDelete()
    {
        var c = new Company();
        int bag = NewBag(c);
        // The update replaces the item list, so the bag ends with the single listed item.
        c.Call(R + "RightsBagUpdate", new { Id = bag, BagName = "洗车年卡", Price = 1, ValidDays = 9, Items = new[] { new { ItemName = "打蜡", Quantity = 3 } } });
        var view = c.Call(R + "RightsBagView", new { Id = bag })["Data"];
        Assert.Equal("洗车年卡", (string)view["BagName"]);
        Assert.Equal("打蜡", (string)view["Items"].AsArray().Single()["ItemName"]);
        Assert.Equal(1, (int)c.Call(R + "RightsBagList")["Data"]["List"].AsArray().Single()["ItemCount"]);
        // Only the updated bag exists, and it has its one item.
        Assert.Single(c.Call(R + "GetAllServices")["Data"].AsArray().Single()["Items"].AsArray());
        Assert.Equal(1, (int)c.Call(R + "RightsBagDelete", new { Id = bag })["ResponseID"]);
        Assert.Equal(0, Site.Int("SELECT COUNT(*) FROM RightsBag WHERE Id=@p0", bag));
    }

    [Fact]
    public void CounterSale_IssuesPaidBagAndVouchers()
    {
        var (_, m) = Sold(new Company());
        // Paid state 1 and amount 99. The end date is 30 days after the start, taken from
        // ValidDays.
        Assert.Equal(30, Site.Int("SELECT DATEDIFF(EndDate, BeginDate) FROM MemberRightsBag WHERE MemberId=@p0 AND State=1 AND Amount=99", m));
        // Quantity 2 plus one value item gives 3 distinct voucher codes. Each is unused and ends
        // on the bag's end date.
        Assert.Equal(3, Site.Int(@"SELECT COUNT(DISTINCT VoucherCode) FROM MemberVoucher v JOIN MemberRightsBag mb ON mb.Id=v.MemberRightsBagId
            WHERE v.MemberId=@p0 AND v.EndDate=mb.EndDate AND v.State=0", m));
    }

    [Fact]
    public void MemberRights_ListsExcelUseRecord()
    {
        var c = new Company();
        var (bag, m) = Sold(c);
        var mine = c.Call(R + "MyRightsBag", new { MemberId = m })["Data"].AsArray();
        Assert.Equal(3, mine.Single()["Vouchers"].AsArray().Count);
        // The keyword is the name the test expects a member to get when c.Member is called without
        // one.
        Assert.Equal(1, (int)c.Call(R + "UserRightsBagList", new { Keyword = "张三", BagId = bag })["Data"]["Total"]);
        // The exported sheet must contain the bag's name.
        Assert.Contains("洗车卡", Xlsx((string)c.Call(R + "UserRightsBagListExcel", new { BagId = bag })["Data"]));
        var voucher = mine[0]["Vouchers"][0];
        c.Call(R + "RightExchange", new { VoucherCode = (string)voucher["VoucherCode"] });
        // The redeeming staff member is the token's user.
        Assert.Equal("管理员", (string)c.Call(R + "VoucherUseRecord", new { VoucherId = (int)voucher["Id"] })["Data"].AsArray().Single()["StaffName"]);
    }

    [Fact]
    public void Redeem_RecordAndTicket()
    {
        var c = new Company();
        var (_, m) = Sold(c);
        // The reply is the id of the new redemption record.
        int id = (int)c.Call(R + "RightExchange", new { VoucherCode = Code(m) })["Data"];
        Assert.Equal(1, Site.Int("SELECT COUNT(*) FROM MemberVoucher WHERE MemberId=@p0 AND UsedTime IS NOT NULL", m));
        string today = DateTime.Today.ToString("yyyy-MM-dd");
        // Using today's date as both bounds finds the single record.
        Assert.Equal(id, (int)c.Call(R + "RightExchangeRecord", new { BeginDate = today, EndDate = today })["Data"]["List"].AsArray().Single()["Id"]);
        var lines = c.Call(R + "PrintRightExchangeRecord", new { Id = id })["Data"].AsArray().Select(l => (string)l).ToList();
        // The printed ticket starts with the company name and also includes the member's name.
        Assert.Equal("测试公司", lines[0]);
        Assert.Contains(lines, l => l.Contains("张三"));
    }

    [Fact]
    public void Redeem_UsedVoucher_IsRefused()
    {
        var c = new Company();
        string code = Code(Sold(c).Member);
        c.Call(R + "RightExchange", new { VoucherCode = code });
        // A used voucher cannot be redeemed again, and no second record is written.
        Assert.Equal(0, (int)c.Call(R + "RightExchange", new { VoucherCode = code })["ResponseID"]);
        Assert.Equal(1, Site.Int("SELECT COUNT(*) FROM RightExchange WHERE CompanyCode=@p0", c.Code));
    }

    [Fact]
    public void Points_Adjust()
    {
        var c = new Company();
        int m = c.Member(points: 10);
        // 10 held plus 50 gives 60, returned as the new balance.
        Assert.Equal(60, (int)c.Call(R + "PointsAdjust", new { MemberId = m, Points = 50, Remark = "活动赠送" })["Data"]);
        Assert.Equal(60, Site.Int("SELECT Points FROM Member WHERE Id=@p0", m));
        // The history row stores the change and the balance after it.
        Assert.Equal(60, Site.Int("SELECT Balance FROM PointsHistory WHERE MemberId=@p0 AND Points=50", m));
    }

    [Fact]
    public void BranchUser_OtherBranchMember_IsRefused()
    {
        // With accessControl 1, the second token's account is expected to be held to its own
        // branch. The member is moved to a new branch below.
        var c = new Company(accessControl: 1);
        int bag = NewBag(c), m = c.Member();
        Site.Sql("UPDATE Member SET BranchId=(SELECT LAST_INSERT_ID()) WHERE Id=@p1", Site.Int("INSERT INTO Branch(CompanyCode,BranchName) VALUES(@p0,'分店');SELECT LAST_INSERT_ID()", c.Code), m);
        // Buying, listing and adjusting are all refused for that account, with the same message as
        // for an absent member.
        foreach (var (action, body) in new (string, object)[] { ("RightsBagBuy", new { token = c.Token2, MemberId = m, BagId = bag }),
            ("MyRightsBag", new { token = c.Token2, MemberId = m }), ("PointsAdjust", new { token = c.Token2, MemberId = m, Points = 5 }) })
            Assert.Equal("会员不存在", (string)c.Call(R + action, body)["Message"]);
        // Neither a bag nor points were written, so the sum stays 0.
        Assert.Equal(0, Site.Int("SELECT COUNT(*) FROM MemberRightsBag WHERE MemberId=@p0", m) + Site.Int("SELECT Points FROM Member WHERE Id=@p0", m));
        // The first token is not held to a branch, so it can adjust the same member.
        Assert.Equal(5, (int)c.Call(R + "PointsAdjust", new { MemberId = m, Points = 5 })["Data"]);
    }

    [Fact]
    public void Points_BelowZero_IsRefused()
    {
        var c = new Company();
        int m = c.Member(points: 10);
        // 10 − 11 would go below zero, so the change is refused and nothing is written.
        Assert.Equal(0, (int)c.Call(R + "PointsAdjust", new { MemberId = m, Points = -11 })["ResponseID"]);
        Assert.Equal(10, Site.Int("SELECT Points FROM Member WHERE Id=@p0", m));
        Assert.Equal(0, Site.Int("SELECT COUNT(*) FROM PointsHistory WHERE MemberId=@p0", m));
    }

    [Fact]
    public void PointsExchangeSide()
    {
        var c = new Company();
        var qr = c.Call(R + "CreateQRCode")["Data"];
        // The QR URL carries the company code, and the image comes back as a PNG data URL.
        Assert.Contains(c.Code, (string)qr["Url"]);
        Assert.StartsWith("data:image/png;base64,", (string)qr["QRCode"]);
        Assert.Contains("StockId=S9", (string)c.Call(R + "CreateWechatPayCouponQRCode", new { StockId = "S9" })["Data"]["Url"]);
        int present = Site.Int("INSERT INTO Present(CompanyCode,PresentName,Points,Stock) VALUES(@p0,'保温杯',100,5);SELECT LAST_INSERT_ID()", c.Code);
        // The order is seeded with ErpState 0, meaning it has not yet been pushed.
        int order = Site.Int(@"INSERT INTO PresentOrder(CompanyCode,MemberId,PresentId,Quantity,Points,OrderCode,ErpState)
            VALUES(@p0,@p1,@p2,1,100,@p3,0);SELECT LAST_INSERT_ID()", c.Code, c.Member(), present, "PO" + c.Code);
        Assert.Equal(1, (int)c.Call(R + "ExchangeDetailList")["Data"]["Total"]);
        Assert.Contains("保温杯", Xlsx((string)c.Call(R + "ExchangeDetailListExport")["Data"]));
        Assert.Equal("保温杯", (string)c.Call(R + "GetRetailOrderDetail", new { Id = order })["Data"]["PresentName"]);
        // Re-pushing returns the ERP order code and sets ErpState to 1.
        string erp = (string)c.Call(R + "RightExchangePushAgainErpOrder", new { Id = order })["Data"];
        Assert.Equal(erp, (string)Site.Sql("SELECT ErpOrderCode FROM PresentOrder WHERE Id=@p0 AND ErpState=1", order));
        // Once the order is pushed, a second re-push is refused.
        Assert.Equal(0, (int)c.Call(R + "RightExchangePushAgainErpOrder", new { Id = order })["ResponseID"]);
    }

    [Fact]
    public void DeleteSoldBag_IsRefused()
    {
        var c = new Company();
        var (bag, _) = Sold(c);
        // A bag that has been sold cannot be deleted, and its two items stay.
        Assert.Equal(0, (int)c.Call(R + "RightsBagDelete", new { Id = bag })["ResponseID"]);
        Assert.Equal(2, Site.Int("SELECT COUNT(*) FROM RightsBagItem WHERE BagId=@p0", bag));
    }
}
