using System.Text.Json;
using Xunit;

namespace ExcelTest.OT.Tests;

[Collection("app")]
public class PostpaiedsTests(AppFixture app)
{
    [Fact]
    public async Task GoodSheetIsShownAndPostedToTheCommissionEngine()
    {
        var page = await app.Upload("/Postpaieds", "postpaieds-good.xlsx");

        Assert.Contains("<td>ORD-1</td><td>0791111111</td>", page);
        Assert.Contains("<td>ORD-2</td><td>0792222222</td>", page);
        Assert.DoesNotContain("should", page);
        var post = await app.NextPost();
        Assert.Equal("/Commmission/ProcessHistoryData?commissionType=PostpaidHistory", post.Url);
        Assert.Equal("test-key", post.ApiKey);
        var rows = JsonSerializer.Deserialize<List<Dictionary<string, string>>>(post.Body)!;
        Assert.Equal(["0791111111", "0792222222"], rows.Select(x => x["Msisdn"]));
        Assert.Equal("10.99", rows[0]["PlanPrice"]);
    }

    [Fact]
    public async Task BadSheetsShowTheirMessagesAndPostNothing()
    {
        var missing = await app.Upload("/Postpaieds", "postpaieds-missing.xlsx");
        Assert.Contains("Msisdn column is not found , PlanPrice column is not found", missing);

        var bad = await app.Upload("/Postpaieds", "postpaieds-bad.xlsx");
        Assert.Contains("<td>ORD-1</td>", bad);
        Assert.Contains("AccountID field should have value , PlanPrice field should have value , DateTime field should be a valid date try dd/MM/YYYY format", bad);
        await app.AssertNothingPosted();
    }

    [Fact]
    public async Task GoodUploadWithNoCommissionServiceLeavesTheProgramAnswering()
    {
        Environment.SetEnvironmentVariable("BackendAPIs_ServiceHost_URL", $"http://127.0.0.1:{AppFixture.FreePort()}/");
        try
        {
            Assert.Contains("<td>ORD-1</td>", await app.Upload("/Postpaieds", "postpaieds-good.xlsx"));
            await Task.Delay(1000);
            Assert.Contains("<h1>Postpaid history</h1>", await app.Client.GetStringAsync("/Postpaieds"));
        }
        finally
        {
            Environment.SetEnvironmentVariable("BackendAPIs_ServiceHost_URL", app.ServiceUrl);
        }
    }
}
