using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Xunit;

namespace CydeDex.WebAPI.Tests;

public class H5Tests
{
    readonly Company c = new();
    readonly int m;
    readonly string sid = Guid.NewGuid().ToString("N"), key;

    public H5Tests()
    {
        m = c.Member(points: 100);
        key = "WeChat:Wap:User:Session:" + sid;
        Site.Redis.StringSet(key, $"{{\"Id\":{m},\"CompanyCode\":\"{c.Code}\"}}", TimeSpan.FromHours(1));
    }

    JsonNode H5(string a, object b = null, string s = null, string cc = null)
    {
        var r = new HttpRequestMessage(HttpMethod.Post, "H5Operation/" + a) { Content = JsonContent.Create(b ?? new { }, options: new()) };
        r.Headers.Add("Cookie", "WapUserSession=" + (s ?? sid));
        r.Headers.Add("companyCode", cc ?? c.Code);
        return Site.Send(r);
    }

    JsonNode D(string a, object b = null) => H5(a, b)["Data"];
    int R(string a, object b = null, string s = null) => (int)H5(a, b, s)["ResponseID"];
    static string S(string k) => Site.Redis.StringGet(k);
    static int Id(string sql, params object[] v) => Site.Int(sql + ";SELECT LAST_INSERT_ID()", v);
    static string Outside(string p) => Site.Http.GetStringAsync("http://127.0.0.1:8099" + p).Result;

    [Fact]
    public void MemberInfo_WrittenBack_Points_KF()
    {
        Site.Sql("UPDATE Member SET Points=150, KFId=@p0 WHERE Id=@p1", c.UserId, m);
        Site.Sql("INSERT INTO PointsHistory(CompanyCode,MemberId,Points,Balance) VALUES(@p0,@p1,50,150)", c.Code, m);
        Assert.Equal("150 150 13800000001", $"{D("MemberMainInfo")["Points"]} {D("PointsHistory")["List"][0]["Balance"]} {D("MyPersonalKF")["Phone"]}");
        Assert.Contains((string)Site.Sql("SELECT CardNo FROM Member WHERE Id=@p0", m), S(key));
    }

    [Fact]
    public void Shop_List_Preview_Orders_Proof()
    {
        int cup = Id("INSERT INTO Present(CompanyCode,PresentName,Points,Stock) VALUES(@p0,'杯子',30,5)", c.Code);
        Site.Sql("INSERT INTO Present(CompanyCode,PresentName,Points,Stock) VALUES(@p0,'电视',500,5),(@p0,'缺货',1,0)", c.Code);
        Assert.Equal(new[] { "杯子:1", "电视:0" }, D("ShopList")["List"].AsArray().Select(p => p["PresentName"] + ":" + p["Affordable"]));
        var pre = D("OrderPreview", new { PresentId = cup, Quantity = 3 });
        Assert.Equal("90true", pre["Cost"] + "" + pre["Enough"]);
        pre = H5("OrderPreview", new { PresentId = cup, CompanyCode = c.Code }, "none")["Data"];
        Assert.Equal("0false", pre["MyPoints"] + "" + pre["Enough"]);
        string code = "PO" + m;
        Site.Sql("INSERT INTO PresentOrder(CompanyCode,MemberId,PresentId,Quantity,Points,OrderCode) VALUES(@p0,@p1,@p2,1,30,@p3)", c.Code, m, cup, code);
        Assert.Equal("杯子", D("OrderList")["List"][0]["PresentName"] + "");
        Assert.StartsWith("data:image/png", (string)D("OrderProof", new { OrderCode = code })["QRCode"]);
    }

    [Fact]
    public void Phone_Codes_Bind_Profile()
    {
        string phone = $"137{m:D8}", other = $"136{m:D8}";
        Assert.Equal(1, R("SendVerifyCode", new { Phone = phone }));
        Assert.Equal(0, R("SendVerifyCode", new { Phone = phone }));
        string Code(string ph) { string k = S($"VerifyCode:{c.Code}:{ph}"); Assert.Contains(k, Outside("/sms/sent?phone=" + ph)); return k; }
        string code = Code(phone);
        Assert.Equal(0, R("BindPhone", new { Phone = phone, Code = code == "123456" ? "654321" : "123456" }));
        Assert.Equal(1, R("BindPhone", new { Phone = phone, Code = code }));
        Assert.Contains(phone, S(key));
        H5("ImproveMainInfo", new { Name = "李四" });
        Assert.Contains("李四", (string)Site.Sql("SELECT Content FROM MemberUpdateHistory WHERE MemberId=@p0", m));
        Assert.Contains("李四", S(key));
        H5("SendVerifyCodeOnly", new { CompanyCode = c.Code, Phone = other }, "none");
        Code(other);
    }

    [Fact]
    public void WeChat_Sign_AppId()
    {
        var s = D("GetWechatSign", new { Url = "http://h5/p?a=1" });
        var token = JsonNode.Parse(Outside($"/cgi-bin/token?grant_type=client_credential&appid={Company.AppId}&secret={Company.AppSecret}"))["access_token"];
        var ticket = JsonNode.Parse(Outside("/cgi-bin/ticket/getticket?type=jsapi&access_token=" + token))["ticket"];
        var sha = SHA1.HashData(Encoding.UTF8.GetBytes($"jsapi_ticket={ticket}&noncestr={s["nonceStr"]}&timestamp={s["timestamp"]}&url=http://h5/p?a=1"));
        Assert.Equal(Convert.ToHexStringLower(sha), s["signature"] + "");
        Assert.Equal(Company.AppId, D("GetAppId") + "");
        Assert.Equal(0, R("GetAppId", null, "gone"));
    }

    [Fact]
    public void IM_Tokens()
    {
        Site.Sql("UPDATE Member SET SalerId=@p0 WHERE Id=@p1", c.User2Id, m);
        JsonNode t = D("GetIMToken"), t1 = D("GetIMToken1");
        Assert.StartsWith("im", (string)t["Token"]);
        Assert.Equal($"M{m} {t["Token"]} U{c.User2Id}", $"{t["ImUserId"]} {t1["Token"]} {t1["KFImUserId"]}");
        Site.Sql("INSERT INTO ImMsgRecord(CompanyCode,MemberId,SalerId,FromUserId,ToUserId,Content,MsgTime) VALUES(@p0,@p1,@p2,'U1','M1','您好',NOW())", c.Code, m, c.User2Id);
        Assert.Equal("您好", (string)D("ImMsgRecord4H5")[0]["Content"]);
    }

    [Fact]
    public void Rights_Bags_Vouchers_Pay()
    {
        int bag = Id("INSERT INTO RightsBag(CompanyCode,BagName,Price,ValidDays) VALUES(@p0,'洗车包',9.9,30)", c.Code);
        int item = Id("INSERT INTO RightsBagItem(BagId,ItemName,ItemType) VALUES(@p0,'洗车',3)", bag);
        int Voucher(int mem, string vcode) => Id("INSERT INTO MemberVoucher(CompanyCode,MemberId,MemberRightsBagId,ItemId,VoucherCode) VALUES(@p0,@p1,@p2,@p3,@p4)", c.Code, mem,
            Id("INSERT INTO MemberRightsBag(CompanyCode,MemberId,BagId,Amount,State) VALUES(@p0,@p1,@p2,9.9,1)", c.Code, mem, bag), item, vcode);
        string vc = "V" + m;
        int mine = Voucher(m, vc), others = Voucher(c.Member(), "W" + m);
        Assert.Equal("洗车", D("RightsBagList")[0]["Items"][0]["ItemName"] + "");
        Assert.Equal($"{vc} 1 {vc}", $"{D("MyRightsBag1")[0]["Vouchers"][0]["VoucherCode"]} {D("MyVouchers", new { State = 0 })["Total"]} {D("RightsBagQRCode", new { VoucherId = mine })["VoucherCode"]}");
        Assert.Equal(0, R("RightsBagQRCode", new { VoucherId = others }));
        Assert.StartsWith("weixin://", (string)D("MemberRightsBagPay", new { BagId = bag })["code_url"]);
        Assert.Equal(1, Site.Int("SELECT COUNT(*) FROM MemberRightsBag WHERE MemberId=@p0 AND State=0 AND Amount=9.9", m));
    }

    [Fact]
    public void ReceiveService_Stored()
    {
        var r = H5("ReceiveService", new { CompanyCode = c.Code, Name = "王五", Phone = "13900000000", Content = "上门" }, "none");
        Assert.Equal("上门", (string)Site.Sql("SELECT Content FROM ServiceApply WHERE Id=@p0 AND CompanyCode=@p1", (int)r["Data"], c.Code));
    }

    [Fact]
    public void NoSessionOrForeignCompany_EmptyAnswer()
    {
        foreach (var r in new[] { H5("MemberMainInfo", null, "none"), H5("MemberMainInfo", null, null, "other") })
            Assert.Equal("{}", r["Data"].ToJsonString());
    }
}
