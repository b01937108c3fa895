using System.Net;
using System.Net.Http.Json;

namespace DcmBurner.Web.Tests;

/// <summary>The rules the api rests on: roles, the header, the throttle, loopback-only calls.</summary>
public sealed class RuleTests
{
    [Fact]
    public async Task Roles_AreEnforced()
    {
        await using var h = await TestHost.StartAsync(11311);
        var burn = new { studyUids = new[] { TestHost.Study1 } };
        using var viewer = await h.UserAsync("vera", "viewer");
        Assert.Equal(HttpStatusCode.OK, (await viewer.GetAsync("/api/studies")).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await viewer.PostAsJsonAsync("/api/burn", burn)).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await viewer.DeleteAsync("/api/studies/" + TestHost.Study1)).StatusCode);

        using var op = await h.UserAsync("otto", "operator-noviewer");
        Assert.Equal(HttpStatusCode.Forbidden, (await op.GetAsync("/api/users")).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await op.PostAsJsonAsync("/api/nodes", new { name = "x" })).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await op.PostAsJsonAsync("/api/import", new { path = h.Root })).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await op.GetAsync("/api/images/1.2.3/thumb")).StatusCode);

        using var anonymous = TestHost.Client(h.Port);
        Assert.Equal(HttpStatusCode.Unauthorized, (await anonymous.GetAsync("/api/studies")).StatusCode);
    }

    [Fact]
    public async Task Header_IsRequiredOnApiWrites()
    {
        await using var h = await TestHost.StartAsync(11312, seed: false);
        h.Http.DefaultRequestHeaders.Remove("X-DCMburner");
        Assert.Equal(HttpStatusCode.BadRequest, (await h.Http.PostAsJsonAsync("/api/users", new { name = "x", password = "user-password-1", role = "viewer" })).StatusCode);
        Assert.Single((await h.GetJsonAsync("/api/users")).EnumerateArray());
    }

    [Fact]
    public async Task Throttle_BlocksAfterFiveFailures()
    {
        await using var h = await TestHost.StartAsync(11313, seed: false);
        for (var i = 0; i < 5; i++)
            Assert.Equal(HttpStatusCode.Unauthorized, (await h.Http.PostAsJsonAsync("/api/login", new { user = "admin", password = "wrong-password" })).StatusCode);
        Assert.Equal(HttpStatusCode.TooManyRequests, (await h.Http.PostAsJsonAsync("/api/login", new { user = "admin", password = TestHost.AdminPassword })).StatusCode);
        // Per user and address: another name is not blocked.
        Assert.Equal(HttpStatusCode.Unauthorized, (await h.Http.PostAsJsonAsync("/api/login", new { user = "vera", password = "wrong-password" })).StatusCode);

        // Failures under more than 5000 other names leave the blocked pair blocked.
        var throttle = new DcmBurner.Web.Security.LoginThrottle();
        for (var i = 0; i < 5; i++) throttle.Failed("admin", "192.0.2.10");
        for (var i = 0; i < 5001; i++) throttle.Failed("user" + i, "192.0.2.10");
        Assert.True(throttle.IsBlocked("admin", "192.0.2.10"));
    }

    [Fact]
    public async Task LoopbackOnly_CallsRefuseOtherComputers()
    {
        await using var h = await TestHost.StartAsync(11314, admin: false);
        h.Http.DefaultRequestHeaders.Add("X-Test-Remote", "1");
        Assert.Equal(HttpStatusCode.Forbidden, (await h.Http.PostAsJsonAsync("/api/first-run", new { password = TestHost.AdminPassword })).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await h.Http.GetAsync("/local-login?token=" + h.Runtime.LocalLoginToken)).StatusCode);

        h.Http.DefaultRequestHeaders.Remove("X-Test-Remote");
        TestHost.Ok(await h.Http.PostAsJsonAsync("/api/first-run", new { password = TestHost.AdminPassword }));
        await h.LoginAsync("admin", TestHost.AdminPassword);
        h.Http.DefaultRequestHeaders.Add("X-Test-Remote", "1");
        Assert.Equal(HttpStatusCode.Forbidden, (await h.Http.PostAsJsonAsync("/api/export",
            new { studyUids = new[] { TestHost.Study1 }, folder = Path.Combine(h.Root, "export") })).StatusCode);
        Assert.False(Directory.Exists(Path.Combine(h.Root, "export")));
    }
}
