namespace DcmBurner.Web.Tests;

public class PagesTests
{
    [Fact]
    public async Task Pages_IndexAndItsFilesAreServedFromTheModule()
    {
        await using var h = await TestHost.StartAsync(11310, seed: false, admin: false);

        var index = TestHost.Ok(await h.Http.GetAsync("/"));
        var html = await index.Content.ReadAsStringAsync();
        Assert.Contains("<script src=\"app.js\"", html);
        Assert.Contains("href=\"app.css\"", html);
        Assert.Contains("script-src 'self'", index.Headers.GetValues("Content-Security-Policy").Single());

        var script = TestHost.Ok(await h.Http.GetAsync("/app.js"));
        Assert.Equal("text/javascript", script.Content.Headers.ContentType?.MediaType);
        Assert.Contains("window.dcm", await script.Content.ReadAsStringAsync());
        TestHost.Ok(await h.Http.GetAsync("/app.css"));
    }

    [Fact]
    public async Task Pages_AreShownInTheLanguageChosen()
    {
        await using var h = await TestHost.StartAsync(11315, seed: false, admin: false);

        var german = (await h.GetJsonAsync("/api/lang/de")).GetProperty("table");
        Assert.True(german.EnumerateObject().Count() > 300);
        Assert.Equal("Brennen", german.GetProperty("Burn").GetString());
    }
}
