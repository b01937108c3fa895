/*
 * Builds the ASP.NET Core web application for the dashboard and its JSON api from a bundle of
 * services the caller supplies. Create configures the listener, JSON, persisted data-protection
 * keys, cookie sign-in and three role policies. It then adds, in order, a middleware for security
 * headers and the anti-forgery check, the embedded static files, authentication and authorization,
 * and finally the routes of MapAccount, MapArchive, MapBurn and MapRemote. Burn-related bodies
 * pass through ToRequest before a coordinator, chosen by the first study's source AE, does the
 * work. Each error answer these handlers build goes through Error as a JSON object with one error
 * field.
 */
using System.Globalization;
using System.Security.Claims;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using DcmBurner.Burning;
using DcmBurner.Core.Config;
using DcmBurner.Core.Localization;
using DcmBurner.Core.Security;
using DcmBurner.Core.Storage;
using DcmBurner.Dicom;
using DcmBurner.Dicom.Imaging;
using DcmBurner.Web.Remote;
using DcmBurner.Web.Security;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.Extensions.FileProviders;

namespace DcmBurner.Web;

/// <summary>
/// The browser interface: a small JSON api plus the embedded dashboard.
/// </summary>
public static class WebModule
{
    /// <summary>
    /// Accepts 1 to 64 characters made only of digits and dots: "1.2.840.10008" passes, while
    /// "1.2a", "1/2" or a 65-character string fail. The routes and bodies that take a study, series
    /// or SOP UID check it before the store is asked, so no path separator or other character
    /// reaches a lookup or a file path through a UID.
    /// </summary>
    private static readonly Regex UidRegex = new(@"^[0-9.]{1,64}$", RegexOptions.Compiled);
    /// <summary>
    /// Checks the shape only, exactly eight digits, not whether the month or day exist; an empty
    /// value is skipped by the callers instead of being matched.
    /// </summary>
    private static readonly Regex DateRegex = new(@"^\d{8}$", RegexOptions.Compiled);

    /// <summary>Header that every api call other than GET and HEAD must carry. A cross-site form
    /// cannot set it.</summary>
    public const string AntiForgeryHeader = "X-DCMburner";

    /// <summary>
    /// Builds the application. Nothing about the data of the archive happens here; the services
    /// are handed in and the burn jobs run elsewhere.
    /// </summary>
    public static WebApplication Create(WebModuleServices s, string url,
        Action<WebApplicationBuilder>? configure = null)
    {
        // The content root is the program folder rather than the working directory, so the host
        // resolves its own files next to the binaries whatever folder the process was started
        // from.
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions
        {
            ApplicationName = typeof(WebModule).Assembly.GetName().Name,
            ContentRootPath = AppContext.BaseDirectory
        });

        // HTTPS is chosen from the scheme prefix alone, case-insensitively; the same flag later
        // decides whether the session cookie is always marked Secure.
        var https = url.StartsWith("https://", StringComparison.OrdinalIgnoreCase);
        if (https)
        {
            // Asking for HTTPS without a certificate service fails here, when the application is
            // built, rather than at the first handshake.
            var tls = s.Tls ?? throw new InvalidOperationException("HTTPS needs the certificate service.");
            var uri = new Uri(url.Replace("//0.0.0.0", "//[::]").Replace("//+", "//[::]").Replace("//*", "//[::]"));
            // A host name is listened on at its address: localhost on the loopback, any other as
            // it resolves.
            var address = uri.Host == "[::]"
                ? System.Net.IPAddress.Any
                : System.Net.IPAddress.TryParse(uri.Host, out var ip) ? ip
                : uri.IsLoopback ? System.Net.IPAddress.Loopback : System.Net.Dns.GetHostAddresses(uri.Host)[0];

            // Only one endpoint is opened, on the resolved address and the URL's port; UseUrls is
            // not used in this branch.
            builder.WebHost.ConfigureKestrel(k => k.Listen(address, uri.Port, listen =>
            {
                // The current certificate is read for every handshake, so after issuing a new one a
                // restart is not needed.
                listen.UseHttps(h =>
                {
                    // The selector ignores the connection and the requested server name and
                    // returns whatever tls.Current holds at that moment. The chain on the next
                    // line, unlike the certificate, is read once, when the listener is configured.
                    h.ServerCertificateSelector = (_, _) => tls.Current;
                    h.ServerCertificateChain = tls.Chain;
                });
            }));
        }
        else
        {
            // Plain HTTP hands the URL to the host unchanged, wildcard forms included.
            builder.WebHost.UseUrls(url);
        }

        // Nothing is logged per request.
        builder.Logging.SetMinimumLevel(LogLevel.Warning);

        // Output uses camelCase names, and input matching ignores case, so a body with "studyUids"
        // or "StudyUids" binds the same way. Enum values in answers are written as their names
        // instead of numbers.
        builder.Services.Configure<Microsoft.AspNetCore.Http.Json.JsonOptions>(o =>
        {
            o.SerializerOptions.PropertyNamingPolicy = JsonNamingPolicy.CamelCase;
            o.SerializerOptions.PropertyNameCaseInsensitive = true;
            o.SerializerOptions.Converters.Add(new JsonStringEnumConverter());
            // Non-ASCII names are written as they are, not as \u00f6 escapes.
            o.SerializerOptions.Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping;
        });

        // The sessions survive a restart only with persisted keys, under settings.
        var dataProtection = builder.Services.AddDataProtection()
            .SetApplicationName("DCMburner")
            .PersistKeysToFileSystem(new DirectoryInfo(Path.Combine(s.Paths.SettingsFolder, "keys")));
        // On Windows the key files are encrypted with machine-scope DPAPI, so any account on the
        // same computer can unprotect them; on other systems they stay in the settings folder
        // without that extra layer.
        if (OperatingSystem.IsWindows())
        {
            dataProtection.ProtectKeysWithDpapi(protectToLocalMachine: true);
        }

        // The scheme name "Cookies" is also the authentication type given to every ClaimsIdentity
        // below, and SignInAsync and SignOutAsync, called without a scheme, fall back to it.
        builder.Services.AddAuthentication("Cookies").AddCookie(o =>
        {
            o.Cookie.Name = "dcmburner.auth";
            // HttpOnly keeps page scripts from reading the session, and SameSite Strict keeps
            // other sites' requests from carrying it. Under HTTPS the cookie is always Secure,
            // while under HTTP it follows the request.
            o.Cookie.HttpOnly = true;
            o.Cookie.SameSite = SameSiteMode.Strict;
            o.Cookie.SecurePolicy = https ? CookieSecurePolicy.Always : CookieSecurePolicy.SameAsRequest;
            // A session lasts eight hours from its last renewal; with sliding expiration, requests
            // made in the second half of that window issue a fresh cookie.
            o.ExpireTimeSpan = TimeSpan.FromHours(8);
            o.SlidingExpiration = true;
            // No login redirect for api calls, only a status.
            o.Events.OnRedirectToLogin = c =>
            {
                // The default would redirect to a login page; api callers and the dashboard's
                // scripts get a bare 401 instead, and 403 for a denied policy.
                c.Response.StatusCode = StatusCodes.Status401Unauthorized;
                return Task.CompletedTask;
            };
            o.Events.OnRedirectToAccessDenied = c =>
            {
                c.Response.StatusCode = StatusCodes.Status403Forbidden;
                return Task.CompletedTask;
            };
        });

        builder.Services.AddAuthorization(o =>
        {
            // The policies nest: viewer accepts all four roles, operator three and admin one. A
            // role outside these four is signed in but passes none of them. Because
            // "operator-noviewer" passes viewer, the image block for that role is enforced
            // separately in MapArchive and reported by /api/me.
            o.AddPolicy("viewer", p => p.RequireRole("viewer", "operator",
                "operator-noviewer", "admin"));
            o.AddPolicy("operator", p => p.RequireRole("operator", "operator-noviewer", "admin"));
            o.AddPolicy("admin", p => p.RequireRole("admin"));
        });

        // The caller's hook runs after the module's own registrations and before Build, so it can
        // add services or replace the ones set above.
        configure?.Invoke(builder);

        var app = builder.Build();

        // Security headers on every answer; api calls other than GET and HEAD have to carry the
        // anti-forgery header.
        app.Use(async (ctx, next) =>
        {
            // The headers are set before next() so they land on static files, api answers and this
            // middleware's own 400 alike. The policy lists no 'unsafe-inline', so the dashboard's
            // scripts and styles must come from files it serves; images may also be data: URLs.
            var h = ctx.Response.Headers;
            h["X-Content-Type-Options"] = "nosniff";
            h["X-Frame-Options"] = "SAMEORIGIN";
            h["Referrer-Policy"] = "no-referrer";
            h["Content-Security-Policy"] =
                "default-src 'self'; img-src 'self' data:; style-src 'self'; script-src 'self'; frame-ancestors 'self'";

            // StartsWithSegments matches "/api" and "/api/..." but not "/apix". Only the header's
            // presence is checked, never its value. This runs before authentication, so even POST
            // /api/login needs the header, while GET routes and /local-login do not.
            if (ctx.Request.Path.StartsWithSegments("/api")
                && !HttpMethods.IsGet(ctx.Request.Method)
                && !HttpMethods.IsHead(ctx.Request.Method)
                && !ctx.Request.Headers.ContainsKey(AntiForgeryHeader))
            {
                // The request ends here with a JSON error; next() is never called, so no endpoint
                // or later middleware runs.
                ctx.Response.StatusCode = StatusCodes.Status400BadRequest;
                await ctx.Response.WriteAsJsonAsync(new { error = "Missing X-DCMburner header." });
                return;
            }
            await next();
        });

        // The dashboard files are embedded resources under wwwroot. UseDefaultFiles must come
        // before UseStaticFiles because it only rewrites "/" to the index file, which
        // UseStaticFiles then serves. no-cache makes browsers revalidate each file, so an updated
        // dashboard is picked up without a forced reload. Static files are served before
        // authentication, so they need no session.
        var provider = new ManifestEmbeddedFileProvider(typeof(WebModule).Assembly, "wwwroot");
        app.UseDefaultFiles(new DefaultFilesOptions { FileProvider = provider });
        app.UseStaticFiles(new StaticFileOptions
        {
            FileProvider = provider,
            OnPrepareResponse = c => c.Context.Response.Headers.CacheControl = "no-cache"
        });

        // Authentication must fill HttpContext.User before authorization checks the policies the
        // routes below require; the routes are mapped after both.
        app.UseAuthentication();
        app.UseAuthorization();

        MapAccount(app, s);
        MapArchive(app, s);
        MapBurn(app, s);
        MapRemote(app, s);

        return app;
    }

    private static void MapAccount(WebApplication app, WebModuleServices s)
    {
        // Login order: throttle check first, so a blocked name and address pair is refused before
        // any password is tested, then the service account, then the user store. A missing address
        // becomes "", and a missing user name becomes "" so the throttle and the name test always
        // get a string.
        app.MapPost("/api/login", async (HttpContext ctx, LoginRequest r) =>
        {
            var ip = ctx.Connection.RemoteIpAddress?.ToString() ?? "";
            var userName = r.User ?? "";
            if (s.Throttle.IsBlocked(userName, ip))
            {
                return Error("Too many failed attempts. Try again in a few minutes.", 429);
            }

            // The service account signs in from this computer only.
            if (ServiceAccount.IsServiceName(userName))
            {
                // Loopback means 127.x or ::1; a connection without a known address counts as
                // remote. The wrong address and the wrong password give the same 401 text and both
                // count as a failed attempt, so the answer does not tell which test failed.
                var loopback = ctx.Connection.RemoteIpAddress is { } lp && System.Net.IPAddress.IsLoopback(lp);
                if (!loopback || !ServiceAccount.Validate(r.Password))
                {
                    s.Throttle.Failed(userName, ip);
                    return Error("Wrong user name or password.", 401);
                }
                s.Throttle.Succeeded(userName, ip);
                s.Log?.Invoke("The service user signed in.");
                // The service session gets the fixed name "service" and the admin role; no record
                // in the user store is needed or touched.
                var serviceIdentity = new ClaimsIdentity(new[]
                {
                    new Claim(ClaimTypes.Name, "service"),
                    new Claim(ClaimTypes.Role, "admin")
                }, "Cookies");
                await ctx.SignInAsync(new ClaimsPrincipal(serviceIdentity));
                return Results.Ok(new { user = "service", role = "admin" });
            }

            // Validate returns null for an unknown name or a wrong password; on success its Role
            // is copied into the role claim the policies check.
            var user = s.Users.Validate(userName, r.Password);
            if (user is null)
            {
                s.Throttle.Failed(userName, ip);
                return Error("Wrong user name or password.", 401);
            }

            s.Throttle.Succeeded(userName, ip);
            var identity = new ClaimsIdentity(new[]
            {
                new Claim(ClaimTypes.Name, user.Name),
                new Claim(ClaimTypes.Role, user.Role)
            }, "Cookies");
            await ctx.SignInAsync(new ClaimsPrincipal(identity));
            return Results.Ok(new { user = user.Name, role = user.Role });
        });

        // The CA certificate of this archive, for installing on client devices. Anonymous.
        app.MapGet("/ca.cer", () =>
        {
            // Without a certificate service (plain HTTP), or when it has no CA bytes, the answer
            // is 404. The route sits outside /api and has no policy, so devices can fetch it
            // before anyone signs in.
            var bytes = s.Tls?.CaCertificateBytes();
            return bytes is null
                ? Results.NotFound()
                : Results.File(bytes, "application/x-x509-ca-cert", "DCMburner-certificate.cer");
        });

        // This route is not in the viewer group and has no policy, so it answers without a
        // session; being a GET, it also needs no anti-forgery header.
        app.MapGet("/api/health", () => Results.Ok(new { app = "DCMburner", version = s.Version }));

        // Opens a session from a program on this computer, without the login page. Only from
        // loopback and with the local token.
        app.MapGet("/local-login", async (HttpContext ctx, string token, string? view) =>
        {
            // Both tokens must be non-empty, so an unset token can never be matched.
            // FixedTimeEquals compares the UTF-8 bytes without stopping at the first difference. A
            // request without a token query value is refused by parameter binding before this code
            // runs, because token is not nullable.
            var expected = s.LocalLoginToken;
            var loopback = ctx.Connection.RemoteIpAddress is { } lp && System.Net.IPAddress.IsLoopback(lp);
            var ok = loopback
                && expected is { Length: > 0 } && token is { Length: > 0 }
                && System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(
                    System.Text.Encoding.UTF8.GetBytes(token), System.Text.Encoding.UTF8.GetBytes(expected));
            if (!ok)
            {
                return Results.StatusCode(403);
            }

            var identity = new ClaimsIdentity(new[]
            {
                new Claim(ClaimTypes.Name, "DCMburner"),
                new Claim(ClaimTypes.Role, "admin")
            }, "Cookies");
            await ctx.SignInAsync(new ClaimsPrincipal(identity));
            // Only "admin" and "users" are carried into the redirect, e.g. view=users goes to
            // "/?view=users"; any other value goes to "/", so the target is always a path on this
            // site.
            return Results.Redirect(view is "admin" or "users" ? "/?view=" + view : "/");
        });

        // Can this screen create the first administrator?
        app.MapGet("/api/first-run", () => Results.Ok(new { firstRun = s.Users.List().Count == 0 }));

        // The first administrator can be created only from this computer and only while the user
        // list is empty; the name is always "admin". Save returns null on success or a message,
        // which becomes a 400.
        app.MapPost("/api/first-run", (HttpContext ctx, FirstRunRequest r) =>
        {
            var loopback = ctx.Connection.RemoteIpAddress is { } lp && System.Net.IPAddress.IsLoopback(lp);
            if (!loopback)
            {
                return Error("The first administrator can only be created on the computer that runs DCMburner.", 403);
            }
            if (s.Users.List().Count > 0)
            {
                return Error("An administrator exists already.", 409);
            }
            var error = s.Users.Save("admin", r.Password ?? "", "admin");
            return error is null ? Results.Ok() : Error(error, 400);
        });

        app.MapPost("/api/logout", async (HttpContext ctx) =>
        {
            // Signing out through the default cookie scheme clears the session cookie; the route
            // has no policy, so it succeeds even without a session.
            await ctx.SignOutAsync();
            return Results.Ok();
        });

        app.MapGet("/api/me", (ClaimsPrincipal u) =>
        {
            // The route has no policy and checks authentication itself, so the dashboard can ask
            // whether a session exists and gets a plain 401 when none does.
            if (u.Identity?.IsAuthenticated != true)
            {
                return Results.StatusCode(StatusCodes.Status401Unauthorized);
            }

            // hideImages is true when the computer setting says so or the user has the
            // operator-noviewer role. Missing delegates fall back to "dark", false and
            // PanelColors.Defaults.
            return Results.Ok(new
            {
                user = u.Identity.Name,
                role = u.FindFirstValue(ClaimTypes.Role),
                version = s.Version,
                language = s.Users.LanguageOf(u.Identity.Name),
                style = s.Style?.Invoke() ?? "dark",
                hideImages = (s.HideImages?.Invoke() ?? false) || u.IsInRole("operator-noviewer"),
                panelColors = s.PanelColors?.Invoke() ?? PanelColors.Defaults
            });
        });

        // Translation table of one language, for the interface.
        app.MapGet("/api/lang/{code}", (string code) =>
        {
            // Unknown codes get 404. The table is then looked up by the code Info returns, and the
            // answer carries that same code. AllowAnonymous lets the login screen load a language
            // before anyone signs in.
            if (!Translator.IsKnown(code))
            {
                return Results.NotFound();
            }
            var info = Translator.Info(code);
            return Results.Ok(new { code = info.Code, rtl = info.RightToLeft, table = Translator.Table(info.Code) });
        }).AllowAnonymous();

        // The names of the languages the login and the profile screen can offer.
        app.MapGet("/api/languages", () =>
            Results.Ok(Translator.Languages.Select(l => new { l.Code, l.Name }))).AllowAnonymous();

        app.MapPost("/api/account/language", (ClaimsPrincipal u, LanguageRequest r) =>
        {
            // The viewer policy guarantees a signed-in identity, and every sign-in above sets a
            // name claim, which is what the ! operators rely on.
            var error = s.Users.SetLanguage(u.Identity!.Name!, r.Language);
            return error is null ? Results.Ok() : Error(error, 400);
        }).RequireAuthorization("viewer");

        app.MapPost("/api/account/password", (ClaimsPrincipal u, PasswordRequest r) =>
        {
            var name = u.Identity!.Name!;
            // The current password is checked again even though a session exists; a wrong one
            // gives 403 before ChangePassword is called, and a missing new password becomes "",
            // for the store to validate.
            if (s.Users.Validate(name, r.Current) is null)
            {
                return Error("The current password is wrong.", 403);
            }
            var error = s.Users.ChangePassword(name, r.New ?? "");
            return error is null ? Results.Ok() : Error(error, 400);
        }).RequireAuthorization("viewer");

        // Each user is projected to name and role only before it is sent.
        app.MapGet("/api/users", () =>
            Results.Ok(s.Users.List().Select(x => new { name = x.Name, role = x.Role }))).RequireAuthorization("admin");

        app.MapPost("/api/users", (UserRequest r) =>
        {
            // Missing fields become empty strings, so Users.Save does all the validation and its
            // message comes back as a 400.
            var error = s.Users.Save(r.Name ?? "", r.Password ?? "", r.Role ?? "");
            return error is null ? Results.Ok() : Error(error, 400);
        }).RequireAuthorization("admin");

        app.MapDelete("/api/users/{name}", (string name) =>
        {
            // Delete returns null on success or a message, which becomes a 400.
            var error = s.Users.Delete(name);
            return error is null ? Results.Ok() : Error(error, 400);
        }).RequireAuthorization("admin");
    }

    private static void MapArchive(WebApplication app, WebModuleServices s)
    {
        // Every archive route needs at least a viewer; users without images get no image route.
        var api = app.MapGroup("/api").RequireAuthorization("viewer");
        // This filter runs for each endpoint of the group after authorization. It refuses every
        // /api/images/... route for the operator-noviewer role with 403 before the handler runs;
        // the computer-wide hide setting is checked later, in ImageResponse.
        api.AddEndpointFilter(async (ctx, next) =>
        {
            if (ctx.HttpContext.Request.Path.StartsWithSegments("/api/images")
                && ctx.HttpContext.User.IsInRole("operator-noviewer"))
            {
                return Error("Images are not shown for this user.", StatusCodes.Status403Forbidden);
            }
            return await next(ctx);
        });

        api.MapGet("/stamp", () => Results.Ok(new { stamp = s.Store.BrowseStamp() }));

        api.MapGet("/activity", () =>
            Results.Ok(new { receiving = s.Ingest.IsReceiving(), received = s.Ingest.Received }));

        api.MapGet("/status", () =>
        {
            // Take = 1 gets the total study count from the store while loading at most one row.
            // Unlike /api/me, hideImages here reflects only the computer setting, not the caller's
            // role. A missing demo delegate gives demoMinutes null.
            var count = s.Store.SearchStudies(new StudyCriteria { Take = 1 }).Total;
            return Results.Ok(new
            {
                studies = count,
                sessions = s.Store.GetSessions(true).Count,
                localAe = s.LocalAe(),
                demoMinutes = s.DemoMinutesLeft?.Invoke(),
                style = s.Style?.Invoke() ?? "dark",
                hideImages = s.HideImages?.Invoke() ?? false,
                panelColors = s.PanelColors?.Invoke() ?? PanelColors.Defaults
            });
        });

        api.MapGet("/studies", (HttpRequest q) =>
        {
            // Query values map straight onto the criteria. burned is true only for "yes" and false
            // only for "no"; anything else means no filter. The sort defaults to "studyDate", and
            // the order is descending unless dir is exactly "asc". skip and take default to 0 and
            // 100 when absent or not numbers. studyUids is split on commas with empty parts
            // dropped, so "1.2,,1.3" gives {"1.2", "1.3"}. queries=pending adds one pending query.
            var c = new StudyCriteria
            {
                PatientName = q.Query["patientName"],
                PatientId = q.Query["patientId"],
                AccessionNumber = q.Query["accession"],
                StudyId = q.Query["studyId"],
                Description = q.Query["description"],
                ReferringPhysician = q.Query["referringPhysician"],
                SourceAe = q.Query["sourceAe"],
                Modality = q.Query["modality"],
                DateFrom = q.Query["dateFrom"],
                DateTo = q.Query["dateTo"],
                ReceivedFrom = q.Query["receivedFrom"],
                ReceivedTo = q.Query["receivedTo"],
                Burned = q.Query["burned"] == "yes" ? true
                    : q.Query["burned"] == "no" ? false
                    : null,
                Sort = q.Query["sort"].ToString() is { Length: > 0 } sort ? sort : "studyDate",
                Descending = q.Query["dir"] != "asc",
                Skip = int.TryParse(q.Query["skip"], out var skip) ? skip : 0,
                Take = int.TryParse(q.Query["take"], out var take) ? take : 100,
                IncludeUids = new HashSet<string>(q.Query["studyUids"].ToString()
                    .Split(',', StringSplitOptions.RemoveEmptyEntries), StringComparer.Ordinal),
                Queries = q.Query["queries"].ToString() == "pending"
                    ? [new Query(QueryMode.Pending)]
                    : []
            };
            // Only the study date bounds are shape-checked here; the received bounds and every
            // other text field go to the store as given.
            foreach (var date in new[] { c.DateFrom, c.DateTo })
            {
                if (!string.IsNullOrEmpty(date) && !DateRegex.IsMatch(date))
                {
                    return Error("Dates must be yyyymmdd.", 400);
                }
            }
            var r = s.Store.SearchStudies(c);
            // Each hit keeps its stored patient name and also gets patientNameAll from
            // FormatPersonNameAllGroups; total is the store's count across all matches.
            return Results.Ok(new
            {
                total = r.Total,
                items = r.Items.Select(h => new
                {
                    studyUid = h.StudyUid,
                    patientId = h.PatientId,
                    patientName = h.PatientName,
                    // Kept next to the stored text for the hint on the name.
                    patientNameAll = InstanceReader.FormatPersonNameAllGroups(h.PatientName),
                    birthDate = h.PatientBirthDate,
                    sex = h.PatientSex,
                    studyId = h.StudyId,
                    studyDate = h.StudyDate,
                    studyTime = h.StudyTime,
                    description = h.Description,
                    accession = h.AccessionNumber,
                    referring = h.ReferringPhysician,
                    modalities = h.Modalities,
                    sourceAe = h.SourceAe,
                    seriesCount = h.SeriesCount,
                    imageCount = h.ImageCount,
                    bytes = h.TotalBytes,
                    burned = h.Burned,
                    receivedAt = h.ReceivedAt
                })
            });
        });

        // A malformed UID gives 400 before the store is asked; otherwise the store's series list
        // is returned as it is.
        api.MapGet("/studies/{uid}/series", (string uid) =>
            UidRegex.IsMatch(uid) ? Results.Ok(s.Store.GetSeries(uid)) : Error("Invalid UID.", 400));

        api.MapGet("/series/{uid}/images", (string uid) =>
        {
            if (!UidRegex.IsMatch(uid))
            {
                return Error("Invalid UID.", 400);
            }
            // classify is the lowercase name of the enum member DocumentReader.Classify returns
            // for the image's SOP class and transfer syntax.
            return Results.Ok(s.Store.GetImages(uid).Select(i => new
            {
                sopUid = i.SopUid,
                instanceNumber = i.InstanceNumber,
                rows = i.Rows,
                columns = i.Columns,
                frames = i.Frames,
                bytes = i.FileSize,
                transferSyntaxUid = i.TransferSyntaxUid,
                classify = DocumentReader.Classify(i.SopClassUid, i.TransferSyntaxUid).ToString().ToLowerInvariant()
            }));
        });

        api.MapGet("/jobs", () =>
        {
            // Session contents are grouped by session once and looked up per session. A session
            // with no rows gets an empty list, because a lookup returns an empty sequence for a
            // missing key. Only the first 300 sessions, in the store's order, are sent.
            var contents = s.Store.GetSessionStudies().ToLookup(x => x.SessionId);
            return Results.Ok(s.Store.GetSessions(false).Take(300).Select(j => new
            {
                sessionId = j.SessionId,
                createdAt = j.CreatedAt,
                copies = j.Copies,
                media = j.Media,
                status = j.Status,
                message = j.Message,
                images = j.ImageCount,
                bytes = j.ByteSize,
                singlePatient = j.SinglePatient,
                finished = j.Finished,
                studies = contents[j.SessionId].Select(x => new
                {
                    patientName = InstanceReader.FormatPersonNameAllGroups(x.PatientName),
                    patientId = x.PatientId,
                    studyDescription = x.Description,
                    studyDate = x.StudyDate
                })
            }));
        });

        api.MapGet("/patients", (string? q) =>
        {
            // Open study states are grouped by patient, and colorOf falls back to "" when no
            // profile colors are supplied. At most 2000 patients are sent. Each distinct open
            // study UID counts in exactly one of the two counters below: error if any of its rows
            // has status "Error", pendingStudies otherwise. For example, the rows (A, Busy), (A,
            // Error), (B, Busy) give error 1 and pendingStudies 1. critical is the message of the
            // first error row, or null.
            var open = s.Store.GetOpenStudyStates().ToLookup(o => o.PatientId);
            var colorOf = s.ProfileColors?.Invoke() ?? (_ => "");
            return Results.Ok(s.Store.GetPatients(q).Take(2000).Select(p => new
            {
                patientId = p.PatientId,
                name = p.Name,
                // The comparisons on the tables and in the tooltips work on the stored text.
                nameDisplay = InstanceReader.FormatPersonNameAllGroups(p.Name),
                birthDate = p.BirthDate,
                sex = p.Sex,
                studies = p.StudyCount,
                burned = p.BurnedCount,
                color = colorOf(p.SourceAe),
                // Open studies count separately, those with an error apart from the rest.
                error = open[p.PatientId].Select(o => o.StudyUid).Distinct()
                    .Count(u => open[p.PatientId].Any(o => o.StudyUid == u && o.Status == "Error")),
                pendingStudies = open[p.PatientId].Select(o => o.StudyUid).Distinct()
                    .Count(u => open[p.PatientId].All(o => o.StudyUid != u || o.Status != "Error")),
                critical = open[p.PatientId].FirstOrDefault(o => o.Status == "Error")?.Message
            }));
        });

        api.MapDelete("/studies/{uid}", (HttpContext ctx, string uid) =>
        {
            // Checks run in order: UID shape (400), delete function present (409), study known
            // (404), study not in an open session (409). Only then are files removed and the
            // user's name logged.
            if (!UidRegex.IsMatch(uid))
            {
                return Error("Invalid UID.", 400);
            }
            if (s.RemoveStudies is null)
            {
                return Error("Deleting is not available.", 409);
            }
            if (!s.Store.GetStudyInventory().Any(x => x.StudyUid == uid))
            {
                return Error("Unknown study.", 404);
            }

            // Studies of an open session are offered for burning already; deleting one of them would
            // leave the coordinator referring to files that no longer exist.
            if (s.Store.GetStudiesInOpenSessions().Contains(uid))
            {
                return Error("This study is on a disc that is waiting or being made. "
                    + "Delete that job first or wait until it is finished.", 409);
            }

            s.RemoveStudies([uid]);
            s.Log?.Invoke("[archive] study " + uid + " deleted by " + ctx.User.Identity?.Name);
            return Results.Ok();
        }).RequireAuthorization("operator");

        // The patient ID comes from the required "id" query value. All of the patient's studies
        // are collected first, and if any of them is in an open session the whole request is
        // refused and nothing is deleted. The log line says "study" for one and "studies"
        // otherwise.
        api.MapDelete("/patients", (HttpContext ctx, string id) =>
        {
            if (s.RemoveStudies is null)
            {
                return Error("Deleting is not available.", 409);
            }
            var uids = s.Store.GetStudies(id).Select(x => x.StudyUid).ToList();
            if (uids.Count == 0)
            {
                return Error("Unknown patient.", 404);
            }

            var open = s.Store.GetStudiesInOpenSessions();
            if (uids.Any(open.Contains))
            {
                return Error("A study of this patient is on a disc that is waiting or being made. "
                    + "Delete that job first or wait until it is finished.", 409);
            }

            s.RemoveStudies(uids);
            s.Log?.Invoke($"[archive] patient with {uids.Count} stud{(uids.Count == 1 ? "y" : "ies")} deleted by {ctx.User.Identity?.Name}");
            return Results.Ok(new { studies = uids.Count });
        }).RequireAuthorization("operator");

        // The studies of one patient, with the state of the open jobs that hold them.
        api.MapGet("/patients/studies", (string id) =>
        {
            // Open states are narrowed to this patient, then grouped by study. state is "error" if
            // any row has an error, "busy" if there is any row, and null otherwise. message
            // prefers the error row's message, then the first row's, and is null when the study is
            // in no open job.
            var open = s.Store.GetOpenStudyStates().Where(o => o.PatientId == id).ToLookup(o => o.StudyUid);
            var colorOf = s.ProfileColors?.Invoke() ?? (_ => "");
            return Results.Ok(s.Store.GetStudies(id).Select(st => new
            {
                studyUid = st.StudyUid,
                studyId = st.StudyId,
                studyDate = st.StudyDate,
                studyTime = st.StudyTime,
                description = st.Description,
                accession = st.AccessionNumber,
                modalities = st.Modalities,
                images = st.ImageCount,
                bytes = st.TotalBytes,
                burned = st.Burned,
                color = colorOf(st.SourceAe),
                state = open[st.StudyUid].Any(o => o.Status == "Error") ? "error"
                    : open[st.StudyUid].Any() ? "busy"
                    : null,
                message = (open[st.StudyUid].FirstOrDefault(o => o.Status == "Error")
                    ?? open[st.StudyUid].FirstOrDefault())?.Message
            }));
        });

        // A missing frame means 0, and negative values are clamped to 0. The raw pixel bytes
        // travel as the body and their description as X- headers, formatted with the invariant
        // culture so decimals use a dot whatever the server locale. Windows become "center:width"
        // pairs joined by ";", e.g. 40/400 and 300/1500 give "40:400;300:1500". Spacing is
        // "row:column", or empty when unknown.
        api.MapGet("/images/{sop}/pixels", (string sop, int? frame) =>
            ImageResponse(s, sop, f =>
            {
                var pixels = FrameReader.Read(f, Math.Max(0, frame ?? 0));
                var result = Results.Bytes(pixels.Data, "application/octet-stream");
                return result.WithHeaders(new Dictionary<string, string>
                {
                    ["X-Rows"] = pixels.Rows.ToString(CultureInfo.InvariantCulture),
                    ["X-Columns"] = pixels.Columns.ToString(CultureInfo.InvariantCulture),
                    ["X-Samples"] = pixels.Samples.ToString(CultureInfo.InvariantCulture),
                    ["X-Bits"] = pixels.BitsPerSample.ToString(CultureInfo.InvariantCulture),
                    ["X-Signed"] = pixels.Signed ? "1" : "0",
                    ["X-Photometric"] = pixels.Photometric,
                    ["X-Slope"] = pixels.RescaleSlope.ToString(CultureInfo.InvariantCulture),
                    ["X-Intercept"] = pixels.RescaleIntercept.ToString(CultureInfo.InvariantCulture),
                    ["X-Windows"] = string.Join(";", pixels.Windows.Select(w =>
                        FormattableString.Invariant($"{w.Center}:{w.Width}"))),
                    ["X-Frames"] = pixels.FrameCount.ToString(CultureInfo.InvariantCulture),
                    ["X-Frame"] = pixels.FrameIndex.ToString(CultureInfo.InvariantCulture),
                    ["X-Modality"] = pixels.Modality,
                    ["X-Spacing"] = pixels.PixelSpacing is { } sp
                        ? FormattableString.Invariant($"{sp.RowSpacing}:{sp.ColumnSpacing}")
                        : ""
                });
            }));

        // Each route only chooses the reader and the content type; the checks and error mapping
        // come from ImageResponse. The PDF is sent as bytes and the report as JSON.
        api.MapGet("/images/{sop}/document", (string sop) =>
            ImageResponse(s, sop, f => Results.Bytes(DocumentReader.ReadPdf(f), "application/pdf")));
        api.MapGet("/images/{sop}/video", (string sop) =>
            ImageResponse(s, sop, f =>
            {
                var video = DocumentReader.ReadVideo(f);
                // Range processing lets a player request parts of the video, for example to seek,
                // instead of loading all of it first.
                return Results.File(video.Data, video.ContentType, enableRangeProcessing: true);
            }));
        api.MapGet("/images/{sop}/report", (string sop) =>
            ImageResponse(s, sop, f => Results.Ok(DocumentReader.ReadReport(f))));

        api.MapGet("/images/{sop}/thumb", (string sop) =>
            ImageResponse(s, sop, f =>
            {
                // The inner catch covers a missing pixel payload thrown by FrameReader.Read;
                // onNoPixels gives the same 96 by 72 placeholder for such an exception if one
                // reaches ImageResponse instead.
                try
                {
                    return Results.Bytes(Thumbnail.Png(FrameReader.Read(f, 0), 96), "image/png");
                }
                catch (NoPixelDataException)
                {
                    // A stored presentation state or report: something to look at instead of a hole.
                    return Results.Bytes(Thumbnail.Placeholder(96, 72), "image/png");
                }
            },
            onNoPixels: () => Results.Bytes(Thumbnail.Placeholder(96, 72), "image/png")));
    }

    /// <summary>
    /// Sets a private one-hour cache lifetime before the inner result writes anything, so the
    /// header is in place while headers can still change. For pixels it wraps the HeaderResult, and
    /// both sets of headers end up on the answer.
    /// </summary>
    private sealed class CachedResult(IResult inner) : IResult
    {
        public Task ExecuteAsync(HttpContext ctx)
        {
            ctx.Response.Headers.CacheControl = "private, max-age=3600";
            return inner.ExecuteAsync(ctx);
        }
    }

    /// <summary>
    /// The order of checks is the computer-wide hide setting (403), UID shape (400), store lookup
    /// (404), path containment (400), file on disk (404), and only then make. The role-based block
    /// is not repeated here; it lives in the group filter.
    /// </summary>
    private static IResult ImageResponse(WebModuleServices s, string sop, Func<string, IResult> make,
        Func<IResult>? onNoPixels = null)
    {
        if (s.HideImages?.Invoke() ?? false)
        {
            return Error("Images are not shown on this computer.", 403);
        }
        if (!UidRegex.IsMatch(sop))
        {
            return Error("Invalid UID.", 400);
        }

        var file = s.Store.FindImageFile(sop);
        if (file is null)
        {
            return Error("Unknown image.", 404);
        }

        // The stored path must stay inside the image folder.
        var full = Path.GetFullPath(Path.Combine(s.Paths.ImagesFolder, file));
        // GetFullPath resolves ".." segments, and Path.Combine returns a rooted stored path
        // unchanged, so this prefix test catches both. With images in C:\data\images, "..\keys\x"
        // resolves to C:\data\keys\x and is refused. The appended separator keeps a sibling such
        // as C:\data\images2 from matching.
        if (!full.StartsWith(Path.GetFullPath(s.Paths.ImagesFolder) + Path.DirectorySeparatorChar,
                StringComparison.OrdinalIgnoreCase))
        {
            return Error("Invalid path.", 400);
        }
        if (!File.Exists(full))
        {
            return Error("The file is no longer on disk.", 404);
        }

        // Private: shared caches must not keep patient images.
        try
        {
            // make runs here, synchronously, so these catches see only exceptions thrown while
            // building the result, not while it is written out. NoPixelData gives the fallback or
            // 415, NotSupported 415, ArgumentOutOfRange 404, and any other exception 422 with its
            // message. Cancellation is not caught.
            return new CachedResult(make(full));
        }
        catch (NoPixelDataException ex)
        {
            var fallback = onNoPixels?.Invoke();
            return fallback is null ? Error(ex.Message, StatusCodes.Status415UnsupportedMediaType)
                : new CachedResult(fallback);
        }
        catch (NotSupportedException ex)
        {
            return Error(ex.Message, StatusCodes.Status415UnsupportedMediaType);
        }
        catch (ArgumentOutOfRangeException ex)
        {
            return Error(ex.Message, StatusCodes.Status404NotFound);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return Error("The image could not be decoded: " + ex.Message, 422);
        }
    }

    /// <summary>
    /// Copies each header onto the response, then lists the same names in
    /// Access-Control-Expose-Headers, replacing any value already there; browsers consult that list
    /// before letting scripts read custom headers of a cross-origin answer.
    /// </summary>
    private sealed class HeaderResult(IResult inner, IDictionary<string, string> headers) : IResult
    {
        public Task ExecuteAsync(HttpContext ctx)
        {
            foreach (var (k, v) in headers)
            {
                ctx.Response.Headers[k] = v;
            }
            ctx.Response.Headers.AccessControlExposeHeaders = string.Join(",", headers.Keys);
            return inner.ExecuteAsync(ctx);
        }
    }

    /// <summary>
    /// A private extension, so the fluent WithHeaders call is available only inside this class.
    /// </summary>
    private static IResult WithHeaders(this IResult result, IDictionary<string, string> headers) =>
        new HeaderResult(result, headers);

    private static void MapBurn(WebApplication app, WebModuleServices s)
    {
        // One PreparationTasks instance is created per application and shared by the start,
        // progress, running and cancel routes; ids from one of them are only found by the others
        // through it.
        var preparations = new PreparationTasks();
        app.MapPost("/api/burn/estimate", async (BurnBody b) =>
        {
            // ToRequest returns either a request or an error text, never both, which is why error!
            // is safe once request is null.
            var (request, error) = ToRequest(b);
            if (request is null)
            {
                return Error(error!, 400);
            }

            // The coordinator is chosen by the source AE of the first selected study; null means
            // none is configured for it and gives 409.
            var coordinator = s.Coordinator(FirstAe(s, request));
            if (coordinator is null)
            {
                return Error("No publisher is configured.", 409);
            }

            try
            {
                // The estimate runs on a thread-pool thread so the synchronous work does not hold
                // the request thread. Plan and argument errors become 422, and other exceptions
                // are not caught here.
                var size = await Task.Run(() => coordinator.Estimate(request));
                return Results.Ok(size);
            }
            catch (BurnPlanException ex)
            {
                return Error(ex.Message, 422);
            }
            catch (ArgumentException ex)
            {
                return Error(ex.Message, 422);
            }
        }).RequireAuthorization("viewer");

        // The ordering screen goes on at once and reads how the copy is doing. A double click must
        // not copy the selection twice: while one copy of the studies is on its way, further
        // prepare calls are refused.
        app.MapPost("/api/burn/start", (BurnBody b) =>
        {
            var (request, error) = ToRequest(b);
            if (request is null)
            {
                return Error(error!, 400);
            }
            var coordinator = s.Coordinator(FirstAe(s, request));
            if (coordinator is null)
            {
                return Error("No publisher is configured.", 409);
            }
            // TryStart returns null while another preparation is running, which gives the 409.
            // Otherwise the caller receives an id to poll through /api/burn/progress.
            var job = preparations.TryStart(coordinator, request);
            return job is null
                ? Error("A selection is being prepared already. Wait until it is ready or cancel it.", 409)
                : Results.Ok(new { id = job.Id });
        }).RequireAuthorization("operator");

        app.MapGet("/api/burn/progress/{id}", (string id) =>
        {
            var p = preparations.Find(id);
            // Snapshot's result is what the polling screen receives; an unknown id gives 404.
            return p is null ? Error("Unknown preparation.", 404) : Results.Ok(p.Snapshot());
        }).RequireAuthorization("operator");

        // id is null when nothing is being prepared.
        app.MapGet("/api/burn/running", () => Results.Ok(new { id = preparations.Running()?.Id }))
            .RequireAuthorization("operator");

        app.MapPost("/api/burn/cancel/{id}", (string id) =>
        {
            var p = preparations.Find(id);
            if (p is null)
            {
                return Error("Unknown preparation.", 404);
            }
            // The answer is 200 once the id is known, whatever state the preparation is in.
            p.Cancel();
            return Results.Ok();
        }).RequireAuthorization("operator");

        app.MapPost("/api/burn", async (BurnBody b) =>
        {
            var (request, error) = ToRequest(b);
            if (request is null)
            {
                return Error(error!, 400);
            }

            var coordinator = s.Coordinator(FirstAe(s, request));
            if (coordinator is null)
            {
                return Error("No publisher is configured.", 409);
            }

            try
            {
                // Unlike /api/burn/start, this prepares within the request and may return several
                // discs; each is reduced to its session, plan label, media name, item count, used
                // bytes and single-patient flag.
                var prepared = await Task.Run(() => coordinator.Prepare(request));
                return Results.Ok(prepared.Select(d => new
                {
                    sessionId = d.SessionId,
                    plan = d.Plan.Label,
                    media = d.Plan.Media.ToString(),
                    items = d.Plan.Items.Count,
                    usedBytes = d.Plan.UsedBytes,
                    singlePatient = d.SinglePatient
                }));
            }
            catch (BurnPlanException ex)
            {
                return Error(ex.Message, 422);
            }
            catch (ArgumentException ex)
            {
                return Error(ex.Message, 422);
            }
        }).RequireAuthorization("operator");

        // Copies the selection to a folder on this computer.
        app.MapPost("/api/export", async (HttpContext ctx, ExportBody b) =>
        {
            // Export is allowed only from this computer. The body is turned into a BurnBody with
            // one copy so the same UID rules apply, and the folder reaches Export as given, or ""
            // when missing.
            var loopback = ctx.Connection.RemoteIpAddress is { } lp && System.Net.IPAddress.IsLoopback(lp);
            if (!loopback)
            {
                return Error("Export is only possible in the DCMburner application on the computer itself.", 403);
            }
            var (request, error) =
                ToRequest(new BurnBody(b.StudyUids, 1, b.Mode));
            if (request is null)
            {
                return Error(error!, 400);
            }
            if (b.Anonymize == true)
            {
                // ToRequest never sets Anonymize, so the request is rebuilt with it; only the
                // fields ToRequest sets are copied across.
                request = new BurnRequest { StudyUids = request.StudyUids, Copies = request.Copies,
                    Mode = request.Mode, Anonymize = true };
            }
            var coordinator = s.Coordinator(FirstAe(s, request));
            if (coordinator is null)
            {
                return Error("No publisher is configured.", 409);
            }
            try
            {
                // Plan, encryption, argument and I/O errors, such as an unwritable folder, all
                // become 422.
                var results = await Task.Run(() => coordinator.Export(request, b.Folder ?? ""));
                return Results.Ok(results.Select(r => new
                {
                    folder = r.Folder, imageCount = r.ImageCount, bytes = r.Bytes, patient = r.Patient
                }));
            }
            catch (BurnPlanException ex) { return Error(ex.Message, 422); }
            catch (EncryptionException ex) { return Error(ex.Message, 422); }
            catch (ArgumentException ex) { return Error(ex.Message, 422); }
            catch (IOException ex) { return Error(ex.Message, 422); }
        }).RequireAuthorization("operator");

        app.MapDelete("/api/jobs/{id}", (HttpContext ctx, string id, bool? force) =>
        {
            // Job operations ask for the coordinator without an AE. The status is read before
            // removal because RemoveJob may take the session out of the store, and the log line
            // needs it.
            var coordinator = s.Coordinator(null);
            if (coordinator is null)
            {
                return Error("No publisher is configured.", 409);
            }
            // Remembered before removal, for the log line.
            var status = s.Store.GetSessions(false).FirstOrDefault(x => x.SessionId == id)?.Status;
            // force defaults to false. Every outcome other than Unknown is logged and returned by
            // name with status 200.
            var result = coordinator.RemoveJob(id, force ?? false);
            if (result.Outcome == RemoveJobOutcome.Unknown)
            {
                return Error("Unknown job.", 404);
            }
            s.Log?.Invoke($"[jobs] {id}: delete asked by {ctx.User.Identity?.Name} while {status}"
                + (force == true ? " (remove anyway)" : "") + $": {result.Outcome}");
            return Results.Ok(new { outcome = result.Outcome.ToString() });
        }).RequireAuthorization("operator");

        // Tries a job with an error state once more.
        app.MapPost("/api/jobs/{id}/retry", (string id) =>
        {
            // The job must exist in the store (404) before a coordinator is looked up; Retry
            // returning false, meaning no error state, gives 409.
            var session = s.Store.GetSessions(false).FirstOrDefault(x => x.SessionId == id);
            if (session is null)
            {
                return Error("Unknown job.", 404);
            }
            var coordinator = s.Coordinator(null);
            if (coordinator is null)
            {
                return Error("No publisher is configured.", 409);
            }
            return coordinator.Retry(id)
                ? Results.Ok()
                : Error("This job has no error state to retry.", 409);
        }).RequireAuthorization("operator");
    }

    /// <summary>
    /// The application of the first selected study, for the routing of a job.
    /// </summary>
    private static string? FirstAe(WebModuleServices s, BurnRequest r) =>
        s.Store.GetSourceAes(r.StudyUids).FirstOrDefault();

    /// <summary>
    /// Duplicates are removed before the limits, so ["1.2", "1.2", "1.3"] counts as two studies,
    /// and 600 copies of one UID pass as one. Then come at most 500 studies, each UID
    /// shape-checked, and copies defaulting to 1 within 1 to 99. Only "separate", in any case,
    /// selects one disc set per patient; null or any other mode combines.
    /// </summary>
    public static (BurnRequest? Request, string? Error) ToRequest(BurnBody b)
    {
        var uids = (b.StudyUids ?? new List<string>()).Distinct().ToList();
        if (uids.Count == 0)
        {
            return (null, "Select at least one study.");
        }
        if (uids.Count > 500)
        {
            return (null, "Too many studies in one job (maximum 500).");
        }
        if (uids.Any(u => !UidRegex.IsMatch(u)))
        {
            return (null, "Invalid study UID.");
        }

        var copies = b.Copies ?? 1;
        if (copies is < 1 or > 99)
        {
            return (null, "Copies must be between 1 and 99.");
        }

        var mode = string.Equals(b.Mode, "separate", StringComparison.OrdinalIgnoreCase)
            ? PatientMode.SeparatePerPatient
            : PatientMode.Combine;

        return (new BurnRequest { StudyUids = uids, Copies = copies, Mode = mode }, null);
    }

    private static void MapRemote(WebApplication app, WebModuleServices s)
    {
        // Listing nodes needs a viewer, while saving and deleting need admin; Save returns an
        // error text or null, and Delete returns false for an unknown name.
        app.MapGet("/api/nodes", () => Results.Ok(s.Nodes.All()))
            .RequireAuthorization("viewer");

        app.MapPost("/api/nodes", (RemoteNode n) =>
        {
            var error = s.Nodes.Save(n);
            return error is null ? Results.Ok() : Error(error, 400);
        }).RequireAuthorization("admin");

        app.MapDelete("/api/nodes/{name}", (string name) =>
            s.Nodes.Delete(name) ? Results.Ok() : Error("Unknown node.", 404))
            .RequireAuthorization("admin");

        app.MapPost("/api/nodes/{name}/echo", async (string name) =>
        {
            var node = s.Nodes.Get(name);
            if (node is null)
            {
                return Error("Unknown node.", 404);
            }
            try
            {
                // A false echo still answers 200 with ok false; only a RemoteException becomes
                // 502.
                var ok = await s.Query.EchoAsync(node);
                return Results.Ok(new { ok });
            }
            catch (RemoteException ex)
            {
                return Error(ex.Message, 502);
            }
        }).RequireAuthorization("operator");

        app.MapPost("/api/remote/find", async (FindBody b) =>
        {
            // A missing node name becomes "", which no node is expected to match, giving 404; a
            // disabled node gives 409. Missing criteria become an empty RemoteCriteria, and only
            // its two dates are shape-checked.
            var node = s.Nodes.Get(b.Node ?? "");
            if (node is null)
            {
                return Error("Unknown node.", 404);
            }
            if (!node.Enabled)
            {
                return Error("This node is disabled.", 409);
            }
            var criteria = b.Criteria ?? new RemoteCriteria();
            foreach (var d in new[] { criteria.DateFrom, criteria.DateTo })
            {
                if (!string.IsNullOrEmpty(d) && !DateRegex.IsMatch(d))
                {
                    return Error("Dates must be yyyymmdd.", 400);
                }
            }
            try
            {
                // Only remote UIDs that pass UidRegex are used to ask the store for local image
                // counts; a study missing from the result gets the default value of its count.
                var result = await s.Query.FindStudiesAsync(node, criteria);
                // The archive may hold studies that were pulled earlier; the list shows that.
                var local = s.Store.GetStudyImageCounts(
                    result.Studies.Select(x => x.StudyUid).Where(u => UidRegex.IsMatch(u)).ToList());
                return Results.Ok(new
                {
                    truncated = result.Truncated,
                    studies = result.Studies.Select(x =>
                    {
                        // queued is true only when the remote count is known and positive and the
                        // archive already holds at least that many images: remote 120 and local
                        // 120 give true, local 119 gives false, and a remote count of null or 0
                        // gives false.
                        return new
                        {
                            studyUid = x.StudyUid,
                            patientId = x.PatientId,
                            patientName = x.PatientName,
                            patientNameAll = InstanceReader.FormatPersonNameAllGroups(x.PatientName),
                            birthDate = x.PatientBirthDate,
                            sex = x.PatientSex,
                            studyId = x.StudyId,
                            studyDate = x.StudyDate,
                            studyTime = x.StudyTime,
                            description = x.Description,
                            accession = x.AccessionNumber,
                            referring = x.ReferringPhysician,
                            modalities = x.Modalities,
                            seriesCount = x.SeriesCount,
                            imageCount = x.InstanceCount,
                            localImages = local.GetValueOrDefault(x.StudyUid),
                            queued = x.InstanceCount is { } n && local.GetValueOrDefault(x.StudyUid) >= n
                                && n > 0
                        };
                    })
                });
            }
            catch (RemoteException ex)
            {
                return Error(ex.Message, 502);
            }
        }).RequireAuthorization("operator");

        app.MapPost("/api/remote/retrieve", (RetrieveBody b) =>
        {
            // One to 200 studies are accepted, each with a well-formed UID; the node name and the
            // method are passed on for Enqueue to check.
            if (b.Studies is null || b.Studies.Count == 0)
            {
                return Error("Select at least one study.", 400);
            }
            if (b.Studies.Count > 200)
            {
                return Error("Too many studies at once (maximum 200).", 400);
            }
            if (b.Studies.Any(st => !UidRegex.IsMatch(st.StudyUid ?? "")))
            {
                return Error("Invalid study UID.", 400);
            }
            var created = new List<object>();
            try
            {
                // One retrieval job is queued per study. A RemoteException on a later study ends
                // the loop with 400, and studies queued before it stay queued, though their ids
                // are not returned.
                foreach (var st in b.Studies)
                {
                    var job = s.Retrievals.Enqueue(new RetrievalRequest(b.Node ?? "", st.StudyUid!,
                        b.Method, st.Title, st.Expected));
                    created.Add(new { id = job.Id, studyUid = job.StudyUid });
                }
                return Results.Ok(created);
            }
            catch (RemoteException ex)
            {
                return Error(ex.Message, 400);
            }
        }).RequireAuthorization("operator");

        // Reads the studies of a folder into the archive.
        app.MapPost("/api/import", (ImportBody b) =>
        {
            // The path must be non-blank, at most 1000 characters and free of control characters
            // such as newlines. It is trimmed before use; recursive defaults to true and
            // deleteImported to false.
            if (string.IsNullOrWhiteSpace(b.Path) || b.Path.Length > 1000
                || b.Path.Any(char.IsControl))
            {
                return Error("Enter a folder path.", 400);
            }
            try
            {
                // A missing folder gives 404; argument, format, I/O and permission errors give
                // 400; any other exception is not caught here.
                var job = s.Imports.Start(b.Path.Trim(), b.Recursive ?? true, b.DeleteImported ?? false);
                return Results.Ok(new { id = job.Id });
            }
            catch (DirectoryNotFoundException ex)
            {
                return Error(ex.Message, 404);
            }
            catch (Exception ex) when (ex is ArgumentException or NotSupportedException or IOException
                or UnauthorizedAccessException)
            {
                return Error(ex.Message, 400);
            }
        }).RequireAuthorization("admin");

        // The import jobs and their counters go out as stored, with the state as its enum name.
        app.MapGet("/api/imports", () => Results.Ok(s.Imports.Jobs.Select(j => new
        {
            id = j.Id,
            path = j.Path,
            recursive = j.Recursive,
            deleteImported = j.DeleteImported,
            state = j.State.ToString(),
            message = j.Message,
            done = j.Done,
            total = j.Total,
            imported = j.Imported,
            duplicates = j.Duplicates,
            rejected = j.Rejected,
            failed = j.Failed,
            started = j.Started,
            finished = j.Finished
        }))).RequireAuthorization("viewer");

        // The retrieval jobs are sent the same way, with the state as its name.
        app.MapGet("/api/retrievals", () => Results.Ok(s.Retrievals.Jobs.Select(j => new
        {
            id = j.Id,
            node = j.Node,
            studyUid = j.StudyUid,
            method = j.Method,
            title = j.Title,
            expected = j.Expected,
            state = j.State.ToString(),
            message = j.Message,
            received = j.Received,
            failed = j.Failed,
            created = j.Created,
            finished = j.Finished
        }))).RequireAuthorization("viewer");
    }

    /// <summary>
    /// Every error answer has this one shape: a JSON object with an error text, sent with the given
    /// status code.
    /// </summary>
    private static IResult Error(string message, int status) =>
        Results.Json(new { error = message }, statusCode: status);

    /// <summary>
    /// Binding can leave the non-nullable string members null when a JSON field is missing, which
    /// is why the handlers add ?? "" where they need a value.
    /// </summary>
    public sealed record LoginRequest(string User, string Password);
    public sealed record PasswordRequest(string Current, string New);
    public sealed record LanguageRequest(string Language);
    public sealed record UserRequest(string Name, string Password, string Role);
    public sealed record FirstRunRequest(string Password);
    /// <summary>
    /// Every member is optional; ToRequest supplies the defaults and refuses an empty study list.
    /// </summary>
    public sealed record BurnBody(List<string>? StudyUids, int? Copies, string? Mode);
    /// <summary>
    /// Anonymize counts only when exactly true; null and false export the data as stored.
    /// </summary>
    public sealed record ExportBody(List<string>? StudyUids, string? Mode, string? Folder,
        bool? Anonymize = null);
    /// <summary>
    /// Recursive and DeleteImported default in the import handler to true and false.
    /// </summary>
    public sealed record ImportBody(string? Path, bool? Recursive, bool? DeleteImported);
    public sealed record FindBody(string? Node, RemoteCriteria? Criteria);
    /// <summary>Title and count the dialog has for one study of the query it shows.</summary>
    public sealed record RetrieveStudy(string? StudyUid, string? Title, int? Expected);
    /// <summary>
    /// Node and Method are passed to each queued retrieval as sent, with a missing node becoming
    /// "".
    /// </summary>
    public sealed record RetrieveBody(string? Node, string? Method, List<RetrieveStudy>? Studies);
}
