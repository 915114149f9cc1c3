/*
 * Gives the integration tests their handles on the running site: an HTTP client rooted at /api/, a
 * lazily opened Redis database, and direct SQL against its database. Company uses Sql in its
 * constructor to seed its own company, branch and two staff, then posts as that company through
 * Site.Post. Each SQL call opens and closes its own connection, so the database is the only state
 * calls share.
 */
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using MySqlConnector;
using StackExchange.Redis;

namespace CydeDex.WebAPI.Tests;

/// <summary>The started site on :8080, its MariaDB and Redis.</summary>
public static class Site
{
    /// <summary>
    /// The trailing slash matters: relative paths such as "Sync/..." then resolve under /api/
    /// instead of replacing the api segment.
    /// </summary>
    public static readonly HttpClient Http = new() { BaseAddress = new Uri("http://127.0.0.1:8080/api/") };
    static readonly Lazy<ConnectionMultiplexer> redis = new(() => ConnectionMultiplexer.Connect("127.0.0.1:6379"));
    public static IDatabase Redis => redis.Value.GetDatabase();

    /// <summary>
    /// Fresh options replace JsonContent's web defaults, so property names go out as written
    /// (CompanyCode, not companyCode).
    /// </summary>
    public static JsonNode Post(string action, object body) => Send(new HttpRequestMessage(HttpMethod.Post, action) { Content = JsonContent.Create(body, options: new()) });

    public static JsonNode Send(HttpRequestMessage request)
    {
        // The status code is not checked; the body is parsed whatever it holds, so refusals are
        // read from its JSON fields.
        var text = Http.Send(request).Content.ReadAsStringAsync().Result;
        return JsonNode.Parse(text);
    }

    /// <summary>Runs SQL against the site's database; @p0, @p1 ... are the values; returns the first column of the first row.</summary>
    public static object Sql(string sql, params object[] values)
    {
        using var conn = new MySqlConnection("Server=127.0.0.1;Port=3306;Database=cydedex;User ID=cydedex;Password=cydedex;CharSet=utf8mb4;");
        conn.Open();
        using var cmd = new MySqlCommand(sql, conn);
        for (int i = 0; i < values.Length; i++) cmd.Parameters.AddWithValue("@p" + i, values[i]);
        // The batch runs on one connection, so an INSERT followed by SELECT LAST_INSERT_ID()
        // returns that insert's new id.
        return cmd.ExecuteScalar();
    }

    public static int Int(string sql, params object[] values) => Convert.ToInt32(Sql(sql, values));
}

/// <summary>A fresh company with one branch and two staff with tokens, one per test.</summary>
public class Company
{
    public const string AppId = "wxcydedex", AppSecret = "cydedexsecret", MchId = "1900000001", PayKey = "cydedexpaykey0123456789abcdefghij";
    /// <summary>
    /// T plus 12 GUID hex digits, 13 characters, so each instance gets its own company and tests
    /// see only their own rows.
    /// </summary>
    public readonly string Code = "T" + Guid.NewGuid().ToString("N")[..12];
    public readonly string Token = Guid.NewGuid().ToString("N"), Token2 = Guid.NewGuid().ToString("N");
    public readonly int BranchId, UserId, User2Id;

    public Company(int accessControl = 0)
    {
        Site.Sql("INSERT INTO Company(CompanyCode,CompanyName,AppId,AppSecret,MchId,PayKey,AccessControl) VALUES(@p0,'测试公司',@p1,@p2,@p3,@p4,@p5)",
            Code, AppId, AppSecret, MchId, PayKey, accessControl);
        BranchId = Site.Int("INSERT INTO Branch(CompanyCode,BranchName) VALUES(@p0,'总店');SELECT LAST_INSERT_ID()", Code);
        UserId = Site.Int("INSERT INTO SysUser(CompanyCode,UserName,NickName,Phone,Token,BranchId) VALUES(@p0,'admin','管理员','13800000001',@p1,@p2);SELECT LAST_INSERT_ID()", Code, Token, BranchId);
        User2Id = Site.Int("INSERT INTO SysUser(CompanyCode,UserName,NickName,Phone,Token,IsBranch,BranchId,DataRight) VALUES(@p0,'saler','销售','13800000002',@p1,1,@p2,2);SELECT LAST_INSERT_ID()", Code, Token2, BranchId);
    }

    /// <summary>Posts the body with this company's first token to api/{action}.</summary>
    public JsonNode Call(string action, object body = null)
    {
        var node = JsonNode.Parse(System.Text.Json.JsonSerializer.Serialize(body ?? new { })).AsObject();
        // ??= fills in this company's first token only when the body has none, so a caller can
        // post with another token.
        node["token"] ??= Token;
        return Site.Post(action, node);
    }

    public int Member(string name = "张三", string phone = null, int points = 0) =>
        Site.Int("INSERT INTO Member(CompanyCode,CardNo,Name,Phone,Points,BranchId) VALUES(@p0,@p1,@p2,@p3,@p4,@p5);SELECT LAST_INSERT_ID()",
            Code, "C" + Guid.NewGuid().ToString("N")[..10], name, phone ?? "139" + Random.Shared.Next(10000000, 99999999), points, BranchId);
}
