using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using DcmBurner.Core.Storage;
using DcmBurner.Dicom;
using DcmBurner.Host;
using DcmBurner.Runtime;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;

namespace DcmBurner.Web.Tests;

/// <summary>The runtime as the host builds it, on its own data folder and loopback ports, with a
/// client that carries the header and the cookie.</summary>
public sealed class TestHost : IAsyncDisposable
{
    public const string AdminPassword = "admin-password-1";

    public required DcmBurnerRuntime Runtime { get; init; }
    public required HttpClient Http { get; init; }
    public required string Root { get; init; }
    public required int Port { get; init; }

    /// <summary>Starts a host: web on <paramref name="port"/>, the DICOM receiver on port + 50.</summary>
    public static async Task<TestHost> StartAsync(int port, bool seed = true, bool admin = true)
    {
        var root = Directory.CreateTempSubdirectory("dcmburner-web-").FullName;
        var paths = new AppPaths(root);
        paths.EnsureCreated();
        new ScpSettings { AeTitle = "DCMBURNER", Port = port + 50 }.Save(Path.Combine(paths.SettingsFolder, "scp.json"));
        var runtime = new DcmBurnerRuntime(new RuntimeOptions
        {
            Paths = paths,
            WebUrl = $"https://127.0.0.1:{port}",
            ConfigureWeb = b => b.Services.AddSingleton<IStartupFilter, RemoteCaller>(),
        });
        if (seed) await DemoData.SeedAsync(paths, runtime.Ingest);
        await runtime.StartAsync();
        var host = new TestHost { Runtime = runtime, Http = Client(port), Root = root, Port = port };
        if (admin)
        {
            Ok(await host.Http.PostAsJsonAsync("/api/first-run", new { password = AdminPassword }));
            await host.LoginAsync("admin", AdminPassword);
        }
        return host;
    }

    public static HttpClient Client(int port)
    {
        var handler = new HttpClientHandler
        {
            CookieContainer = new CookieContainer(),
            AllowAutoRedirect = false,
            ServerCertificateCustomValidationCallback = HttpClientHandler.DangerousAcceptAnyServerCertificateValidator,
        };
        var http = new HttpClient(handler) { BaseAddress = new Uri($"https://127.0.0.1:{port}") };
        http.DefaultRequestHeaders.Add("X-DCMburner", "1");
        return http;
    }

    public async Task LoginAsync(string user, string password) =>
        Ok(await Http.PostAsJsonAsync("/api/login", new { user, password }));

    /// <summary>A second client signed in as a new user of the given role.</summary>
    public async Task<HttpClient> UserAsync(string name, string role)
    {
        Ok(await Http.PostAsJsonAsync("/api/users", new { name, password = "user-password-1", role }));
        var http = Client(Port);
        Ok(await http.PostAsJsonAsync("/api/login", new { user = name, password = "user-password-1" }));
        return http;
    }

    public async Task<JsonElement> GetJsonAsync(string url)
    {
        var res = await Http.GetAsync(url);
        Ok(res);
        return await res.Content.ReadFromJsonAsync<JsonElement>();
    }

    public async Task<List<string>> StudyUidsAsync(string query = "")
    {
        var r = await GetJsonAsync("/api/studies?" + query);
        return r.GetProperty("items").EnumerateArray().Select(x => x.GetProperty("studyUid").GetString()!).ToList();
    }

    public static HttpResponseMessage Ok(HttpResponseMessage res)
    {
        if (!res.IsSuccessStatusCode)
            Assert.Fail($"{res.RequestMessage?.RequestUri}: {(int)res.StatusCode} {res.Content.ReadAsStringAsync().Result}");
        return res;
    }

    public const string Study1 = "1.2.826.0.1.3680043.9.7777.1";

    public async ValueTask DisposeAsync()
    {
        Http.Dispose();
        await Runtime.DisposeAsync();
        try { Directory.Delete(Root, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }

    /// <summary>Requests with X-Test-Remote come, for the server, from another computer.</summary>
    private sealed class RemoteCaller : IStartupFilter
    {
        public Action<IApplicationBuilder> Configure(Action<IApplicationBuilder> next) => app =>
        {
            app.Use((ctx, n) =>
            {
                if (ctx.Request.Headers.ContainsKey("X-Test-Remote")) ctx.Connection.RemoteIpAddress = IPAddress.Parse("192.0.2.10");
                return n(ctx);
            });
            next(app);
        };
    }
}
