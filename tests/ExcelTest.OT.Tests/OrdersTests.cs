using System.Text.Json;
using Xunit;

namespace ExcelTest.OT.Tests;

[Collection("app")]
public class OrdersTests(AppFixture app)
{
    [Fact]
    public async Task GoodSheetIsShownAndPostedToTheCommissionEngine()
    {
        var page = await app.Upload("/Orders", "orders-good.xlsx");

        Assert.Contains("<td>ORD-1</td><td>0611111111</td>", page);
        Assert.Contains("<td>ORD-2</td><td>0622222222</td>", page);
        Assert.Contains("<td>29.99</td>", page);
        Assert.DoesNotContain("should", page);
        var post = await app.NextPost();
        Assert.Equal("/Commmission/ProcessHistoryData?commissionType=HbbOrderHistory", post.Url);
        Assert.Equal("test-key", post.ApiKey);
        var rows = JsonSerializer.Deserialize<List<Dictionary<string, string>>>(post.Body)!;
        Assert.Equal(["ORD-1", "ORD-2"], rows.Select(x => x["OrderId"]));
        Assert.Equal("29.99", rows[0]["PlanPrice"]);
        Assert.Equal("BAN-2", rows[1]["BillAccountNo"]);
    }

    [Fact]
    public async Task BadSheetsShowTheirMessagesAndPostNothing()
    {
        var missing = await app.Upload("/Orders", "orders-missing.xlsx");
        Assert.Contains("FDN column is not found , BillAccountNo column is not found", missing);

        var bad = await app.Upload("/Orders", "orders-bad.xlsx");
        Assert.Contains("<td>ORD-1</td>", bad);
        Assert.Contains("PlanName field should have value , PlanPrice field should be number , DateTime field should be a valid date try dd/MM/YYYY format", bad);

        using var noFile = new MultipartFormDataContent { { new StringContent(""), "other" } };
        var response = await app.Client.PostAsync("/Orders", noFile);
        Assert.Contains("name=\"file\"", await response.Content.ReadAsStringAsync());
        await app.AssertNothingPosted();
    }
}
