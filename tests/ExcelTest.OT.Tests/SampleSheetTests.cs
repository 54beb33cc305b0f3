using Xunit;

namespace ExcelTest.OT.Tests;

[Collection("app")]
public class SampleSheetTests(AppFixture app)
{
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
}
