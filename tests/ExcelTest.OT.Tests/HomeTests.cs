/*
 * Checks that the home page links to both upload pages and that the privacy and error pages
 * render.
 */
using Xunit;

namespace ExcelTest.OT.Tests;

[Collection("app")]
public class HomeTests(AppFixture app)
{
    [Fact]
    public async Task ServesHomePrivacyAndErrorPages()
    {
        var home = await app.Client.GetStringAsync("/");
        Assert.Contains("href=\"/Orders\"", home);
        Assert.Contains("href=\"/Postpaieds\"", home);
        Assert.Contains("<h1>Privacy</h1>", await app.Client.GetStringAsync("/Home/Privacy"));
        Assert.Contains("Request ID", await app.Client.GetStringAsync("/Home/Error"));
    }
}
