/*
 * Tests the UploadFile endpoints by posting multipart forms through Upload and fetching the
 * returned URLs to compare bytes. Image uploads also check the error log and SysLog rows, and the
 * WeChat uploads are checked by using their results in later calls.
 */
using System.Text.Json.Nodes;
using Xunit;

namespace CydeDex.WebAPI.Tests;

public class UploadTests
{
    /// <summary>
    /// Image bytes decoded from the Base64 constant; downloads are compared against them byte for
    /// byte.
    /// </summary>
    public static readonly byte[] Png = Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNkYPhfDwAChwGA60e6kgAAAABJRU5ErkJggg==");

    /// <summary>Multipart post of the token and the files to api/UploadFile/{action}.</summary>
    public static JsonNode Upload(string action, string token, params (string Name, byte[] Data)[] files)
    {
        // Token first, then every file under the same field name file with its own file name.
        var form = new MultipartFormDataContent { { new StringContent(token), "token" } };
        foreach (var f in files) form.Add(new ByteArrayContent(f.Data), "file", f.Name);
        return Site.Send(new HttpRequestMessage(HttpMethod.Post, "UploadFile/" + action) { Content = form });
    }

    /// <summary>
    /// Relative paths the site returns are resolved against its root, not /api/.
    /// </summary>
    static byte[] Get(string url) => Site.Http.GetByteArrayAsync(new Uri(new Uri("http://127.0.0.1:8080"), url)).Result;

    [Fact]
    public void UploadImage_TwoFilesGiveTwoImageSpaceUrls_AnEmptyOneLogsTheImageSpaceError()
    {
        string log = Path.Combine(AppContext.BaseDirectory, "../../../../../src/logs/error.log");
        // Split gives occurrences plus one, or 0 with no file; one new error moves 0 to 2 or n+1
        // to n+2, which Math.Max(before, 1) + 1 covers.
        int Logged() => File.Exists(log) ? File.ReadAllText(log).Split("上传图片到zol 出现错误:empty file").Length : 0;
        int before = Logged(), lastSysLog = Site.Int("SELECT IFNULL(MAX(Id),0) FROM SysLog");
        Upload("UploadImage", new Company().Token, ("e.png", Array.Empty<byte>()));
        Assert.Equal(Math.Max(before, 1) + 1, Logged());

        // One appended byte makes a second file distinct from the first.
        var second = Png.Append((byte)7).ToArray();
        var urls = Upload("UploadImage", new Company().Token, ("a.png", Png), ("b.png", second))["Data"].AsArray();
        Assert.Equal(2, urls.Count);
        Assert.StartsWith("http://127.0.0.1:8099/zol/file/", (string)urls[0]);
        Assert.Equal(Png, Get((string)urls[0]));
        Assert.Equal(second, Get((string)urls[1]));

        const string uploadLogs = "FROM SysLog WHERE Id>@p0 AND ApiUrl LIKE '%/UploadImage'";
        // Waits up to 50 × 100 ms for at least two new UploadImage rows in SysLog.
        for (int i = 0; i < 50 && Site.Int("SELECT COUNT(*) " + uploadLogs, lastSysLog) < 2; i++) Thread.Sleep(100);
        // Every Para must be empty; with no rows GROUP_CONCAT gives NULL, and the cast to string
        // fails.
        Assert.Equal("", (string)Site.Sql("SELECT GROUP_CONCAT(Para SEPARATOR '') " + uploadLogs, lastSysLog));
    }

    [Fact]
    public void UploadExcel_StoresXlsxAndRefusesTxt()
    {
        var c = new Company();
        var bytes = new byte[] { 0x50, 0x4B, 3, 4, 20, 0, 6, 0 };
        var path = (string)Upload("UploadExcel", c.Token, ("members.xlsx", bytes))["Data"];
        Assert.Matches(@"^/excel/\d+\.xlsx$", path);
        Assert.Equal(bytes, Get(path));
        // Only the extension differs from the stored upload, so the refusal rests on the file
        // name.
        Assert.Equal(104, (int)Upload("UploadExcel", c.Token, ("members.txt", bytes))["ResponseID"]);
    }

    [Fact]
    public void UploadMpImage_GoesToWeChatAndKeepsALocalCopy()
    {
        var data = Upload("UploadMpImage", new Company().Token, ("a.png", Png))["Data"];
        // url is absolute and fetched as given; LocalUrl is a site path resolved by Get.
        Assert.Equal(Png, Site.Http.GetByteArrayAsync((string)data["url"]).Result);
        Assert.Equal(Png, Get((string)data["LocalUrl"]));
    }

    [Fact]
    public void UploadMpMaterial_GivesAMediaIdUsableAsThumb()
    {
        var c = new Company();
        var media = (string)Upload("UploadMpMaterial", c.Token, ("a.png", Png))["Data"]["media_id"];
        var news = c.Call("MsgSend/AddMpNews", new { Articles = new[] { new { title = "t", thumb_media_id = media, content = "c" } } });
        Assert.Equal(1, (int)news["ResponseID"]);
    }

    [Fact]
    public void UploadMpImage4NetFile_LoopbackGivesEmptyList()
    {
        var c = new Company();
        var local = (string)Upload("UploadMpImage", c.Token, ("a.png", Png))["Data"]["LocalUrl"];
        // netImages points back at the site's own local copy over loopback.
        var form = new FormUrlEncodedContent(new Dictionary<string, string> { ["token"] = c.Token, ["netImages"] = "http://127.0.0.1:8080" + local });
        var r = Site.Send(new HttpRequestMessage(HttpMethod.Post, "UploadFile/UploadMpImage4NetFile") { Content = form });
        Assert.Empty(r["Data"].AsArray());
    }

    [Fact]
    public void NonMultipartPost_IsRefused()
    {
        var r = Site.Post("UploadFile/UploadImage", new { token = new Company().Token });
        // A JSON body instead of multipart form data gets code 2.
        Assert.Equal(2, (int)r["ResponseID"]);
        Assert.Equal("格式不正确", (string)r["Message"]);
    }
}
