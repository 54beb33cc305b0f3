/*
 * Uploads good, bad and sample sheets as multipart forms through the shared fixture. Each test
 * searches the returned HTML and checks what reached the loopback listener. Every test that makes
 * the app post reads that post with NextPost.
 */
using System.Net;
using System.Text.Json;
using Xunit;

namespace ExcelTest.OT.Tests;

// The two upload pages, HBB order history (/Orders) and postpaid history (/Postpaieds), case by case.
[Collection("app")]
public class UploadTests(AppFixture app)
{
    [Theory]
    [InlineData("/Orders", "orders-good.xlsx", "<td>ORD-2</td><td>0622222222</td>", "29.99", "HbbOrderHistory", "BillAccountNo", "BAN-2")]
    [InlineData("/Postpaieds", "postpaieds-good.xlsx", "<td>ORD-2</td><td>0792222222</td>", "10.99", "PostpaidHistory", "Msisdn", "0792222222")]
    public async Task GoodSheetIsShownAndPostedToTheCommissionEngine(string page, string sheet, string secondRow, string firstPrice, string commissionType, string secondRowField, string secondRowValue)
    {
        var shown = await app.Upload(page, sheet);

        Assert.Contains("<td>ORD-1</td>", shown);
        Assert.Contains(secondRow, shown);
        Assert.Contains($"<td>{firstPrice}</td>", shown);
        // All row messages in the bad-sheet cases contain "should", so its absence means none was
        // shown.
        Assert.DoesNotContain("should", shown);
        // The uploaded file must not be reachable as a static file under /files/.
        Assert.Equal(HttpStatusCode.NotFound, (await app.Client.GetAsync("/files/upload.xlsx")).StatusCode);
        var post = await app.NextPost();
        // The path matches the stub engine's route, spelled with three m's, and the commission
        // type travels as a query value.
        Assert.Equal("/Commmission/ProcessHistoryData?commissionType=" + commissionType, post.Url);
        Assert.Equal("test-key", post.ApiKey);
        var rows = JsonSerializer.Deserialize<List<Dictionary<string, string>>>(post.Body)!;
        // Expects each posted row's first field to be its order id, ORD-1 then ORD-2, and the
        // first row's PlanPrice to equal the shown price, such as 29.99 for orders.
        Assert.Equal(["ORD-1", "ORD-2"], rows.Select(x => x.Values.First()));
        Assert.Equal(secondRowValue, rows[1][secondRowField]);
        Assert.Equal(firstPrice, rows[0]["PlanPrice"]);
    }

    [Theory]
    [InlineData("/Orders", "orders", "FDN column is not found , BillAccountNo column is not found",
        "PlanName field should have value , PlanPrice field should be number , DateTime field should be a valid date try dd/MM/YYYY format")]
    [InlineData("/Postpaieds", "postpaieds", "Msisdn column is not found , PlanPrice column is not found",
        "AccountID field should have value , PlanPrice field should have value , DateTime field should be a valid date try dd/MM/YYYY format")]
    public async Task BadSheetsShowTheirMessagesAndPostNothing(string page, string sheets, string missingColumns, string badRow)
    {
        // For orders this uploads orders-missing.xlsx, whose missing FDN and BillAccountNo columns
        // appear in one message joined by " , ".
        Assert.Contains(missingColumns, await app.Upload(page, sheets + "-missing.xlsx"));

        var bad = await app.Upload(page, sheets + "-bad.xlsx");
        Assert.Contains("<td>ORD-1</td>", bad);
        Assert.Contains(badRow, bad);

        // A form with no file field gets the upload form back instead of a post.
        using var noFile = new MultipartFormDataContent { { new StringContent(""), "other" } };
        var response = await app.Client.PostAsync(page, noFile);
        Assert.Contains("name=\"file\"", await response.Content.ReadAsStringAsync());
        // Covers all three uploads above: none of them may reach the listener.
        await app.AssertNothingPosted();
    }

    [Theory]
    [InlineData("/Orders", "hbbOrderHistory.xlsx", "HbbOrderHistory")]
    [InlineData("/Postpaieds", "postpaiedHistory.xlsx", "PostpaidHistory")]
    public async Task SampleSheetDownloadsAndUploadsClean(string page, string sampleName, string commissionType)
    {
        var sample = await app.Client.GetByteArrayAsync(page + "/GetFileById");
        Assert.Equal(File.ReadAllBytes(Path.Combine(app.Root, "src", "wwwroot", "samples", sampleName)), sample);

        Assert.DoesNotContain("should", await app.Upload(page, sample));
        Assert.EndsWith("commissionType=" + commissionType, (await app.NextPost()).Url);
    }

    [Theory]
    [InlineData("/Orders", "orders-good.xlsx", "HBB order history")]
    [InlineData("/Postpaieds", "postpaieds-good.xlsx", "Postpaid history")]
    public async Task GoodUploadWithNoCommissionServiceShowsTheFailureAndTheProgramAnswers(string page, string sheet, string heading)
    {
        // FreePort gives a port nothing listens on, so the app's post to it fails.
        var unreached = $"127.0.0.1:{AppFixture.FreePort()}";
        Environment.SetEnvironmentVariable("BackendAPIs_ServiceHost_URL", $"http://{unreached}/");
        try
        {
            var shown = await app.Upload(page, sheet);
            Assert.Contains("<td>ORD-1</td>", shown);
            // Upload requires a success status, so the page still answers and names the
            // unreachable host and port next to the rows.
            Assert.Contains(unreached, shown);
            // A later plain GET shows that the program keeps answering after the failed post.
            Assert.Contains($"<h1>{heading}</h1>", await app.Client.GetStringAsync(page));
        }
        finally
        {
            // Restores the listener address so later tests in the collection post to it again.
            Environment.SetEnvironmentVariable("BackendAPIs_ServiceHost_URL", app.ServiceUrl);
        }
    }
}
