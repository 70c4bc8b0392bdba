// Stands in for the Fenrefen server's account, sign-in and catalog routes (the vendor's server can't be had
// here). Every answer is computed from the request and the in-memory ServerState.
//
// ---- The sign-in contract (what Core's LicenseService calls; bodies are JSON, camelCase) ----------------------
// Errors are always {"error":{"code":"...","message":"..."}}. A 4xx means the server refused (Rejected), a 5xx or
// no answer means it couldn't be asked (Unavailable); this stand-in never answers 5xx on these routes.
//
// POST /auth/license {licenseKey}            -> always 403 {"error":{"code":"license_invalid",...}}. No key passes.
// POST /auth/device {clientName}             -> 200 {deviceCode, userCode ("ABCD-EFGH"), verificationUri,
//                                               verificationUriComplete (verificationUri + "?code=" + userCode),
//                                               expiresIn (seconds), interval (seconds)}
// POST /auth/device/token {deviceCode}       -> 200 session once approved (the device code is spent then), else 400
//                                               with error.code (RFC 8628 section 3.5):
//                                               authorization_pending  nobody approved yet; poll again after interval
//                                               slow_down              polled sooner than interval; the body's
//                                                                      "interval" is the new one (5 s longer)
//                                               expired_token          the code outlived expiresIn; start again
//                                               access_denied          the person denied it
//                                               invalid_grant          unknown or already used device code
// POST /auth/refresh {refreshToken}          -> 200 session with BOTH tokens rotated (the old pair stops working),
//                                               401 invalid_refresh_token for an unknown/rotated/signed-out one.
// POST /auth/signout [Bearer] {refreshToken?} -> 200 {"signedOut":true}; ends the session of the bearer or of the
//                                               refresh token (either suffices); 401 when neither names a session.
// Session = {accessToken, refreshToken, expiresAt (ISO-8601 UTC), expiresIn, tier ("None"|"Free"|"Standard"|"Pro"), email}.
//   accessToken is JWT-shaped (header.payload.signature, base64url) with claims sub, email, tier, iat, exp;
//   neither token nor email holds '|'. Routes that need sign-in take "Authorization: Bearer <accessToken>" and
//   answer 401 not_signed_in / invalid_token / token_expired otherwise.
//
// The person at the verification URL (a try or a test does this with its own request):
// GET  /device[?code=X]                      -> text page naming the code and how to approve it
// POST /device/approve {userCode, tier?, email?, accessTokenSeconds?}
//                                            -> 200 {approved:true,userCode,email,tier}; tier defaults to "Free";
//                                               email defaults to "<usercode>@standin.test"; accessTokenSeconds
//                                               shortens the access token's life (to try renewal)
// POST /device/deny {userCode}               -> 200 {denied:true,userCode}
//   both: 404 unknown_user_code, 410 expired_token, 409 already_decided.
//
// ---- Catalog and account services ------------------------------------------------------------------------------
// GET  /ping                                 -> {ok:true, time}
// GET  /models [Bearer optional]             -> {data:[{id,name,pricing:{prompt,completion} (USD per token, strings),
//                                               (pricing null when not known),
//                                               context_length,supports_tools,supports_vision,reasoning_levels,
//                                               is_authed,billing?,plan?,plan_name?}]}: anonymous callers get the
//                                               models not is_authed; an account gets its keyed providers' models
//                                               and, on Pro, the plan's ("billing":"plan"). A bad bearer is 401.
// GET  /providers                            -> {providers:[{id,name,setup:"key"|"portal",kind:"byok"|"plan",note?}]}
// POST /auth/key {} [Bearer]                 -> {configuredProviders:[{provider,last4}]}
// PUT  /chat/key {provider,apiKey} [Bearer]  -> 200 {saved:true,provider}; 400 unknown_provider|missing_key;
//                                               403 portal_setup_required (setup "portal"), plan_key_included (a plan
//                                               provider), team_personal_byok_disabled (org config
//                                               "personalKeysDisabled": true)
// POST /chat/key/validate {provider,apiKey}  -> PUT's refusals, then 200 {outcome:"valid"|"rejected",message,modelCount},
//      [Bearer]                                 saving the key as PUT does only when valid (a refused key leaves the saved
//                                               one): valid starts "sk-" and has at least 20 characters. 429 after 5
//                                               checks in a minute.
// DELETE /chat/key?provider=p [Bearer]       -> 204; 404 key_not_found
// GET  /config/agent [Bearer]                -> the org agent config (schemaVersion 1) with a strong ETag; 304 when
//                                               If-None-Match names it. Set by PUT /admin/config/agent {rules,skills,
//                                               personas?,slashCommands?,localModelsAllowed?,personalKeysDisabled?}
//                                               (organization:true then); DELETE /admin/config/agent clears it.
// GET  /config/mcp-servers[?search=t]        -> {schemaVersion:1,definitions:[...]} filtered by t over slug, name,
//                                               description and tags; PUT /admin/config/mcp-servers {definitions}
// POST /embeddings {model,input:[...]} [Bearer] -> {object:"list",model,data:[{object:"embedding",index,embedding}],
//                                               usage}: a 256-dimension hashed bag of words, L2-normalised.
// POST /feature-requests {product,title,description,...} -> 201 {id}; GET /admin/feature-requests lists them.
// GET  /clients/notices.json                 -> the client notices file {schemaVersion,notices,switches} with ETag/304;
//                                               PUT /admin/client-notices sets it. Point the CLI here with
//                                               FENREFEN_CLIENT_NOTICES_URL=<base>/clients/notices.json.
// GET  /updates/{channel}/latest.json        -> {version,channel}; 404 no_release until PUT /admin/latest-version
//                                               {channel?("cli"),version} or the LatestVersion setting names one. The
//                                               runner reads it through FENREFEN_RUNNER_LATEST_URL=<base>/updates/runner/
//                                               latest.json; the CLI through FENREFEN_UPDATE_CHECK_URL=<base>/updates/cli/latest.json.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace FenrefenServer;

public static class AccountRoutes
{
    public static void MapAccountRoutes(this WebApplication app, ServerState state)
    {
        MapSignIn(app, state);
        MapCatalog(app, state);
        MapServices(app, state);
    }

    private static void MapSignIn(WebApplication app, ServerState state)
    {
        app.MapPost("/auth/license", async (HttpRequest request) =>
        {
            var body = await Http.BodyAsync(request);
            if (body is null) return Http.BadJson();
            var key = Http.Str(body, "licenseKey")?.Trim() ?? "";
            return Http.Error(403, "license_invalid", key.Length == 0
                ? "No license key was given."
                : $"The license key ending in \"{key[^Math.Min(4, key.Length)..]}\" isn't valid.");
        });

        app.MapPost("/auth/device", async (HttpRequest request) =>
        {
            var body = await Http.BodyAsync(request);
            if (body is null) return Http.BadJson();
            var grant = new ServerState.DeviceGrant
            {
                DeviceCode = ServerState.NewId("dc_", 20),
                UserCode = NewUserCode(),
                ClientName = Http.Str(body, "clientName") is { Length: > 0 } name ? name : "unknown client",
                ExpiresAt = DateTime.UtcNow + state.DeviceCodeLifetime,
                Interval = state.DevicePollInterval,
            };
            lock (state.Gate) state.DeviceGrants[grant.DeviceCode] = grant;
            var uri = Http.BaseUrl(request) + "/device";
            return Results.Json(new JsonObject
            {
                ["deviceCode"] = grant.DeviceCode,
                ["userCode"] = grant.UserCode,
                ["verificationUri"] = uri,
                ["verificationUriComplete"] = uri + "?code=" + grant.UserCode,
                ["expiresIn"] = (int)state.DeviceCodeLifetime.TotalSeconds,
                ["interval"] = (int)grant.Interval.TotalSeconds,
            });
        });

        app.MapPost("/auth/device/token", async (HttpRequest request) =>
        {
            var body = await Http.BodyAsync(request);
            if (body is null) return Http.BadJson();
            var code = Http.Str(body, "deviceCode") ?? "";
            lock (state.Gate)
            {
                if (!state.DeviceGrants.TryGetValue(code, out var grant) || grant.Status == "used")
                    return Http.Error(400, "invalid_grant", "This device code isn't known or was already used.");
                var now = DateTime.UtcNow;
                if (now >= grant.ExpiresAt)
                    return Http.Error(400, "expired_token", "The code expired before it was approved. Start sign-in again.");
                if (grant.Status == "denied")
                    return Http.Error(400, "access_denied", "The sign-in was denied at the verification page.");
                if (grant.Status == "approved")
                {
                    grant.Status = "used";
                    var session = state.OpenSession(grant.Account!, grant.AccessTokenLifetime ?? state.AccessTokenLifetime);
                    return Results.Json(ServerState.SessionJson(session));
                }
                // RFC 8628 3.5: polling faster than the interval is answered slow_down, and the interval grows by 5 s.
                var tooSoon = grant.LastPoll is { } last && now - last < grant.Interval;
                grant.LastPoll = now;
                if (tooSoon)
                {
                    grant.Interval += TimeSpan.FromSeconds(5);
                    var slow = new JsonObject
                    {
                        ["error"] = new JsonObject { ["code"] = "slow_down", ["message"] = $"Polling too fast; wait {grant.Interval.TotalSeconds:0} seconds between polls." },
                        ["interval"] = (int)grant.Interval.TotalSeconds,
                    };
                    return Results.Json(slow, statusCode: 400);
                }
                return Http.Error(400, "authorization_pending", $"Waiting for code {grant.UserCode} to be approved.");
            }
        });

        app.MapGet("/device", (HttpRequest request) =>
        {
            var code = request.Query["code"].ToString();
            lock (state.Gate)
            {
                var grant = code.Length > 0 ? FindByUserCode(state, code) : null;
                var text = grant is null
                    ? "Enter the code your device shows. To approve it, POST /device/approve {\"userCode\":\"...\"}.\n"
                    : $"Sign in {grant.ClientName} with code {grant.UserCode} ({grant.Status}, expires {grant.ExpiresAt:O}).\n" +
                      $"Approve: POST {Http.BaseUrl(request)}/device/approve {{\"userCode\":\"{grant.UserCode}\"}}\n" +
                      $"Deny:    POST {Http.BaseUrl(request)}/device/deny {{\"userCode\":\"{grant.UserCode}\"}}\n";
                return Results.Text(text, "text/plain");
            }
        });

        app.MapPost("/device/approve", async (HttpRequest request) =>
        {
            var body = await Http.BodyAsync(request);
            if (body is null) return Http.BadJson();
            var tierText = Http.Str(body, "tier") ?? "Free";
            var tier = new[] { "None", "Free", "Standard", "Pro" }.FirstOrDefault(t => string.Equals(t, tierText, StringComparison.OrdinalIgnoreCase));
            if (tier is null) return Http.Error(400, "invalid_tier", $"Unknown tier \"{tierText}\"; use None, Free, Standard or Pro.");
            var seconds = Http.Num(body, "accessTokenSeconds");
            if (seconds is <= 0) return Http.Error(400, "invalid_lifetime", "accessTokenSeconds must be positive.");
            lock (state.Gate)
            {
                if (Decidable(state, Http.Str(body, "userCode"), out var grant) is { } refusal) return refusal;
                var email = Http.Str(body, "email") is { Length: > 0 } e ? e : grant!.UserCode.Replace("-", "").ToLowerInvariant() + "@standin.test";
                if (email.Contains('|') || !email.Contains('@')) return Http.Error(400, "invalid_email", "The email must hold an '@' and no '|'.");
                var account = state.AccountFor(email);
                account.Tier = tier;
                grant!.Account = account;
                grant.AccessTokenLifetime = seconds is { } s ? TimeSpan.FromSeconds(s) : null;
                grant.Status = "approved";
                return Results.Json(new JsonObject { ["approved"] = true, ["userCode"] = grant.UserCode, ["email"] = email, ["tier"] = tier });
            }
        });

        app.MapPost("/device/deny", async (HttpRequest request) =>
        {
            var body = await Http.BodyAsync(request);
            if (body is null) return Http.BadJson();
            lock (state.Gate)
            {
                if (Decidable(state, Http.Str(body, "userCode"), out var grant) is { } refusal) return refusal;
                grant!.Status = "denied";
                return Results.Json(new JsonObject { ["denied"] = true, ["userCode"] = grant.UserCode });
            }
        });

        app.MapPost("/auth/refresh", async (HttpRequest request) =>
        {
            var body = await Http.BodyAsync(request);
            if (body is null) return Http.BadJson();
            lock (state.Gate)
            {
                if (!state.ByRefreshToken.TryGetValue(Http.Str(body, "refreshToken") ?? "", out var session))
                    return Http.Error(401, "invalid_refresh_token", "This refresh token isn't valid (unknown, already used, or signed out).");
                state.Rotate(session);
                return Results.Json(ServerState.SessionJson(session));
            }
        });

        app.MapPost("/auth/signout", async (HttpContext context) =>
        {
            var body = await Http.BodyAsync(context.Request) ?? [];
            var session = state.SessionOf(context);
            lock (state.Gate)
            {
                session ??= state.ByRefreshToken.GetValueOrDefault(Http.Str(body, "refreshToken") ?? "");
                if (session is null) return Http.Error(401, "invalid_token", "Neither the bearer nor the refresh token names a session.");
                state.Close(session);
                return Results.Json(new JsonObject { ["signedOut"] = true, ["email"] = session.Account.Email });
            }
        });
    }

    /// Eight letters from an alphabet without look-alikes, as "ABCD-EFGH" (RFC 8628 6.1).
    private static string NewUserCode()
    {
        const string alphabet = "BCDFGHJKLMNPQRSTVWXZ";
        var chars = RandomNumberGenerator.GetItems<char>(alphabet, 8);
        return new string(chars, 0, 4) + "-" + new string(chars, 4, 4);
    }

    private static ServerState.DeviceGrant? FindByUserCode(ServerState state, string userCode)
    {
        var wanted = userCode.Replace("-", "").Trim().ToUpperInvariant();
        return state.DeviceGrants.Values.FirstOrDefault(g => g.UserCode.Replace("-", "") == wanted);
    }

    /// The grant a person may still approve or deny, or the refusal. Call under Gate.
    private static IResult? Decidable(ServerState state, string? userCode, out ServerState.DeviceGrant? grant)
    {
        grant = string.IsNullOrWhiteSpace(userCode) ? null : FindByUserCode(state, userCode);
        if (grant is null) return Http.Error(404, "unknown_user_code", "No sign-in is waiting for this code.");
        if (DateTime.UtcNow >= grant.ExpiresAt) return Http.Error(410, "expired_token", "This code has expired.");
        if (grant.Status != "pending") return Http.Error(409, "already_decided", $"This code was already {grant.Status}.");
        return null;
    }

    private static void MapCatalog(WebApplication app, ServerState state)
    {
        app.MapGet("/ping", () => Results.Json(new JsonObject { ["ok"] = true, ["time"] = DateTime.UtcNow.ToString("O") }));

        app.MapGet("/models", (HttpContext context) =>
        {
            ServerState.Account? account = null;
            if (context.Request.Headers.Authorization.Count > 0)
            {
                account = state.Authenticate(context, out var refusal);
                if (account is null) return refusal!;
            }
            var data = new JsonArray();
            foreach (var m in VisibleModels(state, account)) data.Add(ModelJson(m));
            return Results.Json(new JsonObject { ["data"] = data });
        });

        app.MapGet("/providers", () =>
        {
            var list = new JsonArray();
            foreach (var p in Catalog.Providers)
            {
                var item = new JsonObject { ["id"] = p.Id, ["name"] = p.Name, ["setup"] = p.Setup, ["kind"] = p.Kind };
                if (p.Note is not null) item["note"] = p.Note;
                list.Add(item);
            }
            return Results.Json(new JsonObject { ["providers"] = list });
        });

        app.MapPost("/auth/key", (HttpContext context) =>
        {
            if (state.Authenticate(context, out var refusal) is not { } account) return refusal!;
            var list = new JsonArray();
            lock (state.Gate)
                foreach (var (provider, key) in account.ProviderKeys.OrderBy(k => k.Key, StringComparer.Ordinal))
                    list.Add(new JsonObject { ["provider"] = provider, ["last4"] = key[^Math.Min(4, key.Length)..] });
            return Results.Json(new JsonObject { ["configuredProviders"] = list });
        });

        app.MapPut("/chat/key", async (HttpContext context) =>
        {
            if (state.Authenticate(context, out var refusal) is not { } account) return refusal!;
            var body = await Http.BodyAsync(context.Request);
            if (body is null) return Http.BadJson();
            if (SaveKey(state, account, body, out var provider) is { } refused) return refused;
            return Results.Json(new JsonObject { ["saved"] = true, ["provider"] = provider!.Id });
        });

        app.MapPost("/chat/key/validate", async (HttpContext context) =>
        {
            if (state.Authenticate(context, out var refusal) is not { } account) return refusal!;
            var body = await Http.BodyAsync(context.Request);
            if (body is null) return Http.BadJson();
            lock (state.Gate)
            {
                var now = DateTime.UtcNow;
                account.Validations.RemoveAll(t => now - t > TimeSpan.FromMinutes(1));
                if (account.Validations.Count >= 5) return Http.Error(429, "rate_limited", "Too many keys checked in the last minute.");
                account.Validations.Add(now);
            }
            var key = Http.Str(body, "apiKey")?.Trim() ?? "";
            var valid = key.StartsWith("sk-", StringComparison.Ordinal) && key.Length >= 20;
            if (SaveKey(state, account, body, out var provider, keep: valid) is { } refused) return refused;
            var count = Catalog.Models.Count(m => string.Equals(m.Provider, provider!.Id, StringComparison.OrdinalIgnoreCase));
            return Results.Json(new JsonObject
            {
                ["outcome"] = valid ? "valid" : "rejected",
                ["message"] = valid
                    ? $"{provider!.Name} accepted the key; {count} model(s) can use it."
                    : $"{provider!.Name} refused the key: it should start with \"sk-\" and be at least 20 characters long (it has {key.Length}).",
                ["modelCount"] = valid ? count : 0,
            });
        });

        app.MapDelete("/chat/key", (HttpContext context) =>
        {
            if (state.Authenticate(context, out var refusal) is not { } account) return refusal!;
            var provider = context.Request.Query["provider"].ToString();
            lock (state.Gate)
                return account.ProviderKeys.Remove(provider)
                    ? Results.NoContent()
                    : Http.Error(404, "key_not_found", $"There's no key saved for \"{provider}\".");
        });
    }

    /// What /models shows this caller (see the contract above).
    internal static IEnumerable<CatalogModel> VisibleModels(ServerState state, ServerState.Account? account)
    {
        if (account is null) return Catalog.Models.Where(m => !m.Authed);
        lock (state.Gate)
            return Catalog.Models.Where(m => m.Plan is not null
                ? account.Tier == "Pro"
                : m.Authed && account.ProviderKeys.ContainsKey(m.Provider)).ToList();
    }

    private static JsonObject ModelJson(CatalogModel m)
    {
        static string PerToken(double perMillion) => (perMillion / 1_000_000).ToString("0.##########", System.Globalization.CultureInfo.InvariantCulture);
        var levels = new JsonArray();
        foreach (var level in m.ReasoningLevels ?? []) levels.Add(level);
        var item = new JsonObject
        {
            ["id"] = m.Id,
            ["name"] = m.Name,
            ["pricing"] = m.PromptPricePerMillion is { } prompt ? new JsonObject { ["prompt"] = PerToken(prompt), ["completion"] = PerToken(m.CompletionPricePerMillion ?? 0) } : null,
            ["context_length"] = m.ContextLength,
            ["supports_tools"] = m.SupportsTools,
            ["supports_vision"] = m.SupportsVision,
            ["reasoning_levels"] = levels,
            ["is_authed"] = m.Authed,
        };
        if (m.Plan is not null)
        {
            item["billing"] = "plan";
            item["plan"] = m.Plan;
            item["plan_name"] = m.PlanName;
        }
        return item;
    }

    /// Saves a provider key for the account, or the refusal (see the contract above).
    private static IResult? SaveKey(ServerState state, ServerState.Account account, JsonObject body, out CatalogProvider? provider, bool keep = true)
    {
        provider = Catalog.FindProvider(Http.Str(body, "provider"));
        var key = Http.Str(body, "apiKey")?.Trim() ?? "";
        if (provider is null) return Http.Error(400, "unknown_provider", $"\"{Http.Str(body, "provider")}\" isn't a provider this server knows.");
        if (key.Length == 0) return Http.Error(400, "missing_key", "No API key was given.");
        if (provider.Setup == "portal")
            return Http.Error(403, "portal_setup_required", $"{provider.Name} has to be set up on the portal first.");
        if (provider.Kind == "plan")
            return Http.Error(403, "plan_key_included", $"{provider.Name} comes with the plan; a personal key can't be kept for it.");
        lock (state.Gate)
        {
            if (Http.Bool(state.OrgConfig, "personalKeysDisabled") == true)
                return Http.Error(403, "team_personal_byok_disabled", "Your organization manages provider keys; personal keys are turned off.");
            if (keep) account.ProviderKeys[provider.Id] = key;
        }
        return null;
    }

    private static void MapServices(WebApplication app, ServerState state)
    {
        app.MapGet("/config/agent", (HttpContext context) =>
        {
            if (state.Authenticate(context, out var refusal) is null) return refusal!;
            return Http.WithETag(context, OrgConfigBody(state));
        });

        app.MapPut("/admin/config/agent", async (HttpRequest request) =>
        {
            var body = await Http.BodyAsync(request);
            if (body is null) return Http.BadJson();
            body["organization"] ??= true;
            lock (state.Gate) state.OrgConfig = body;
            return Results.Json(new JsonObject { ["etag"] = Http.ETagOf(OrgConfigBody(state)) });
        });
        app.MapDelete("/admin/config/agent", () =>
        {
            lock (state.Gate) state.OrgConfig = null;
            return Results.NoContent();
        });

        app.MapGet("/config/mcp-servers", (HttpRequest request) =>
        {
            var search = request.Query["search"].ToString();
            var definitions = new JsonArray();
            lock (state.Gate)
                foreach (var d in state.McpDefinitions ?? DefaultMcpDefinitions())
                    if (search.Length == 0 || Matches(d, search)) definitions.Add(d!.DeepClone());
            return Results.Json(new JsonObject { ["schemaVersion"] = 1, ["definitions"] = definitions });
        });
        app.MapPut("/admin/config/mcp-servers", async (HttpRequest request) =>
        {
            var body = await Http.BodyAsync(request);
            if (body?["definitions"] is not JsonArray definitions) return Http.Error(400, "invalid_definitions", "Send {\"definitions\":[...]}.");
            lock (state.Gate) state.McpDefinitions = (JsonArray)definitions.DeepClone();
            return Results.Json(new JsonObject { ["count"] = definitions.Count });
        });

        app.MapPost("/embeddings", async (HttpContext context) =>
        {
            if (state.Authenticate(context, out var refusal) is null) return refusal!;
            var body = await Http.BodyAsync(context.Request);
            if (body?["input"] is not JsonArray inputs) return Http.Error(400, "invalid_input", "Send {\"model\":...,\"input\":[\"text\",...]}.");
            var data = new JsonArray();
            var chars = 0;
            for (var i = 0; i < inputs.Count; i++)
            {
                var text = inputs[i] is JsonValue v && v.TryGetValue<string>(out var s) ? s : inputs[i]?.ToJsonString() ?? "";
                chars += text.Length;
                var vector = new JsonArray();
                foreach (var x in Embed(text)) vector.Add(x);
                data.Add(new JsonObject { ["object"] = "embedding", ["index"] = i, ["embedding"] = vector });
            }
            var tokens = Math.Max(1, chars / 4);
            return Results.Json(new JsonObject
            {
                ["object"] = "list",
                ["model"] = Http.Str(body, "model") ?? "",
                ["data"] = data,
                ["usage"] = new JsonObject { ["prompt_tokens"] = tokens, ["total_tokens"] = tokens },
            });
        });

        app.MapPost("/feature-requests", async (HttpRequest request) =>
        {
            var body = await Http.BodyAsync(request);
            if (body is null) return Http.BadJson();
            if (string.IsNullOrWhiteSpace(Http.Str(body, "title")) || string.IsNullOrWhiteSpace(Http.Str(body, "description")))
                return Http.Error(400, "missing_fields", "A report needs a title and a description.");
            var id = ServerState.NewId("fr_", 8);
            body["id"] = id;
            body["receivedAt"] = DateTime.UtcNow.ToString("O");
            body["userAgent"] = request.Headers.UserAgent.ToString();
            lock (state.Gate) state.FeatureRequests.Add(body);
            return Results.Json(new JsonObject { ["id"] = id }, statusCode: 201);
        });
        app.MapGet("/admin/feature-requests", () =>
        {
            lock (state.Gate)
                return Results.Json(new JsonObject { ["featureRequests"] = new JsonArray(state.FeatureRequests.Select(f => (JsonNode)f.DeepClone()).ToArray()) });
        });

        app.MapGet("/clients/notices.json", (HttpContext context) =>
        {
            string body;
            lock (state.Gate)
            {
                var file = (JsonObject?)state.ClientNotices?.DeepClone() ?? [];
                file["schemaVersion"] ??= 1;
                file["notices"] ??= new JsonArray();
                file["switches"] ??= new JsonArray();
                body = file.ToJsonString();
            }
            return Http.WithETag(context, body);
        });
        app.MapPut("/admin/client-notices", async (HttpRequest request) =>
        {
            var body = await Http.BodyAsync(request);
            if (body is null) return Http.BadJson();
            lock (state.Gate) state.ClientNotices = body;
            return Results.Json(new JsonObject { ["etag"] = Http.ETagOf(body.ToJsonString()) });
        });

        app.MapGet("/updates/{channel}/latest.json", (string channel) =>
        {
            lock (state.Gate)
                return state.LatestVersions.TryGetValue(channel, out var version)
                    ? Results.Json(new JsonObject { ["version"] = version, ["channel"] = channel })
                    : Http.Error(404, "no_release", $"No release is published on the \"{channel}\" channel.");
        });
        app.MapPut("/admin/latest-version", async (HttpRequest request) =>
        {
            var body = await Http.BodyAsync(request);
            if (Http.Str(body, "version") is not { Length: > 0 } version) return Http.Error(400, "missing_version", "Send {\"channel\":\"cli\",\"version\":\"1.2.3\"}.");
            var channel = Http.Str(body, "channel") ?? "cli";
            lock (state.Gate) state.LatestVersions[channel] = version;
            return Results.Json(new JsonObject { ["version"] = version, ["channel"] = channel });
        });
    }

    /// The org agent config as GET /config/agent serves it: schema version 1, rules and skills never missing.
    private static string OrgConfigBody(ServerState state)
    {
        lock (state.Gate)
        {
            var config = (JsonObject?)state.OrgConfig?.DeepClone() ?? new JsonObject { ["organization"] = false };
            config["schemaVersion"] = 1;
            config["rules"] ??= new JsonArray();
            config["skills"] ??= new JsonArray();
            return config.ToJsonString();
        }
    }

    private static bool Matches(JsonNode? definition, string search)
    {
        var o = definition as JsonObject;
        var haystack = string.Join(" ", new[] { "slug", "name", "description" }.Select(k => Http.Str(o, k) ?? ""))
                       + " " + string.Join(" ", (o?["tags"] as JsonArray)?.Select(t => t?.ToString()) ?? []);
        return haystack.Contains(search, StringComparison.OrdinalIgnoreCase);
    }

    /// The catalog before an admin sets one: the reference MCP servers published on npm.
    private static JsonArray DefaultMcpDefinitions()
    {
        JsonObject Entry(string slug, string name, string description, string package, params string[] tags) => new()
        {
            ["slug"] = slug, ["name"] = name, ["description"] = description, ["publisher"] = "Model Context Protocol",
            ["command"] = "npx", ["args"] = new JsonArray("-y", package), ["tags"] = new JsonArray(tags.Select(t => (JsonNode)t).ToArray()),
            ["verified"] = true,
        };
        return
        [
            Entry("everything", "Everything", "A test server that exercises every MCP feature: tools, prompts and resources.", "@modelcontextprotocol/server-everything", "test"),
            Entry("memory", "Memory", "A knowledge-graph memory the model can read and write.", "@modelcontextprotocol/server-memory", "memory"),
            Entry("sequential-thinking", "Sequential Thinking", "Step-by-step problem solving through a thought sequence.", "@modelcontextprotocol/server-sequential-thinking", "reasoning"),
        ];
    }

    /// A hashed bag of words: each lower-cased word adds ±1 at its hash's slot, then the vector is
    /// L2-normalised, so texts sharing words score close under cosine similarity.
    internal static float[] Embed(string text)
    {
        const int dims = 256;
        var vector = new float[dims];
        var words = System.Text.RegularExpressions.Regex.Matches(text.ToLowerInvariant(), @"[\p{L}\p{N}_]+");
        foreach (System.Text.RegularExpressions.Match w in words)
        {
            var hash = SHA256.HashData(Encoding.UTF8.GetBytes(w.Value));
            vector[BitConverter.ToUInt32(hash, 0) % dims] += (hash[4] & 1) == 0 ? 1f : -1f;
        }
        var norm = MathF.Sqrt(vector.Sum(x => x * x));
        if (norm > 0) for (var i = 0; i < dims; i++) vector[i] /= norm;
        return vector;
    }
}
