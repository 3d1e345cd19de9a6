// Stand-in for the family cloud service that the agent's CloudApi (Evralix.CloudClient) calls: pairing codes, install tickets and browser
// sign-in, notices, per-device config with version and ETag, heartbeat commands, alerts, evidence requests, the online PIN
// check, and everything a device uploads; each reply is computed from this state. Admin calls (admin/...) drive it.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace Evralix.StandIn;

public sealed class Cloud
{
    private sealed class Device
    {
        public string Id = "", Token = "";
        public bool Revoked;
        public int Version = 1, Delivered, PinFailures;
        public DateTimeOffset PinLockedUntil;
        public JsonObject Config = new();
        public JsonArray? Profiles;
        public List<JsonNode> Commands = new(), Alerts = new(), Evidence = new();
        public List<string> Retract = new();
        public HashSet<string> Sighted = new();
        public JsonObject Received = new();
    }

    private const string Crockford = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";
    private readonly StandInServer _server;
    private readonly Dictionary<string, Device> _byToken = new(), _byId = new();
    private readonly Dictionary<string, JsonObject> _tickets = new(), _auth = new();
    private readonly JsonObject _public = new();
    private JsonObject _config = Parse("""
        {"consent":{"authority":"active","purposes":{"monitoring-core":true},"noticeVersion":"1"},
         "policy":{"capture":{"ocr":true}},"heartbeat":{"activeSec":60,"idleSec":300}}
        """);
    private JsonObject _selfNotice = Notice("self", 1), _childNotice = Notice("child", 1);
    private string? _apps;
    private Device? _last;

    public Cloud(StandInServer server) => _server = server;

    public bool Handle(Call c)
    {
        lock (this)
        {
            if (c.Path.StartsWith("admin/")) return Admin(c);
            if (c.Path.StartsWith("api/public/")) return Public(c);
            if (!c.Path.StartsWith("api/agent/") || Agent(c.Path.Substring(10)) is not { } route) return false;
            if (c.Bearer is not { } token || !_byToken.TryGetValue(token, out var d)) c.Error(401, "unauthorized");
            else if (d.Revoked) c.Error(401, "device_revoked", "this device was removed");
            else route(c, d);
            return true;
        }
    }

    // ---- public paths -------------------------------------------------------------------------------

    private bool Public(Call c)
    {
        var b = c.Body as JsonObject ?? new JsonObject();
        switch (c.Method + " " + c.Path.Substring(11))
        {
            case "POST pair":
                Redeem(c, Ticket("pair", (string?)b["code"]), b);
                return true;
            case "POST install/peek":
                var t = Ticket(b["code"] is null ? "ticket" : "code", (string?)(b["code"] ?? b["ticket"]));
                if (t is null) { c.Error(404, "invalid_ticket"); return true; }
                c.Reply(200, new JsonObject
                {
                    ["valid"] = true,
                    ["label"] = new JsonObject { ["accountMasked"] = "p***@example.test", ["profile"] = (string?)t["profile"], ["mode"] = (string?)t["mode"], ["noticeSha256"] = IsSelf(t) ? (string?)_selfNotice["sha256"] : null },
                });
                return true;
            case "POST install/redeem":
                Redeem(c, Ticket(b["code"] is null ? "ticket" : "code", (string?)(b["code"] ?? b["ticket"])), b);
                return true;
            case "POST device-auth/start":
                string user = Code(8), dc = Code(24);
                _auth[dc] = new JsonObject { ["userCode"] = user, ["mode"] = "self", ["profile"] = "Me" };
                c.Reply(200, new JsonObject
                {
                    ["deviceCode"] = dc, ["userCode"] = user, ["verificationUrl"] = _server.BaseUrl + "activate",
                    ["verificationUrlComplete"] = _server.BaseUrl + "activate?code=" + user, ["interval"] = 1, ["expiresIn"] = 600,
                });
                return true;
            case "POST device-auth/poll":
                if (!_auth.TryGetValue((string?)b["deviceCode"] ?? "", out var a)) { c.Error(404, "expired_token"); return true; }
                var status = (string?)a["status"] ?? "pending";
                if (status != "approved") { c.Reply(200, new JsonObject { ["status"] = status }); return true; }
                if (IsSelf(a) && (string?)b["noticeSha256"] != (string?)_selfNotice["sha256"])
                { c.Reply(200, new JsonObject { ["status"] = "notice_required", ["noticeSha256"] = (string?)_selfNotice["sha256"] }); return true; }
                _auth.Remove((string)b["deviceCode"]!);
                c.Reply(200, Paired(NewDevice(a), "approved"));
                return true;
            case "GET notice/self":
                c.Reply(200, _selfNotice.DeepClone());
                return true;
            case "POST install-report":
                Keep(_public, "installReports", c.Body);
                c.Reply(200, new JsonObject { ["ok"] = true });
                return true;
        }
        return false;
    }

    private JsonObject? Ticket(string kind, string? value) =>
        value is not null && _tickets.TryGetValue(value.ToUpperInvariant(), out var t) && (string?)t["kind"] == kind && t["used"] is null ? t : null;

    private static bool IsSelf(JsonObject t) => (string?)t["mode"] == "self";

    /// <summary>Pairing by code or install ticket. A self-mode code needs the self notice's current sha256.</summary>
    private void Redeem(Call c, JsonObject? t, JsonObject b)
    {
        var sha = (string?)b["noticeSha256"];
        if (t is null) c.Error(404, "invalid_code", "unknown or used code");
        else if (IsSelf(t) && sha is null) c.Error(400, "notice_ack_required", "the notice must be accepted first");
        else if (IsSelf(t) && sha != (string?)_selfNotice["sha256"]) c.Error(409, "notice_changed", "the notice changed");
        else { t["used"] = true; c.Reply(200, Paired(NewDevice(t), null)); }
    }

    private Device NewDevice(JsonObject t)
    {
        var d = new Device { Id = "dev-" + Code(10).ToLowerInvariant(), Token = Code(32), Config = (JsonObject)_config.DeepClone() };
        Merge(d.Config, new JsonObject
        {
            ["protection"] = new JsonObject { ["mode"] = (string?)t["mode"] ?? "guardian" },
            ["child"] = new JsonObject { ["name"] = (string?)t["profile"] ?? "Sam" },
        });
        _byToken[d.Token] = _byId[d.Id] = _last = d;
        return d;
    }

    private static JsonObject Paired(Device d, string? status)
    {
        var o = new JsonObject { ["deviceId"] = d.Id, ["deviceToken"] = d.Token, ["config"] = d.Config.DeepClone() };
        if (status is not null) o["status"] = status;
        return o;
    }

    // ---- device paths (Bearer) ----------------------------------------------------------------------

    private Action<Call, Device>? Agent(string path) => path switch
    {
        "config" => (c, d) =>
        {
            var tag = "\"" + Sha(d.Config.ToJsonString()).Substring(0, 16) + "\"";
            if (c.Header("If-None-Match") == tag) c.Reply(304, null, tag); else c.Reply(200, d.Config.DeepClone(), tag);
        },
        "notice" => (c, d) => c.Reply(200, ((string?)d.Config["protection"]?["mode"] == "self" ? _selfNotice : _childNotice).DeepClone()),
        "event-results" => Store("events"),
        "telemetry" => Store("telemetry"),
        "analyze" => Store("analyze"),
        "profiles" => (c, d) =>
        {
            var tag = "\"p" + d.Version + "\"";
            if (d.Profiles is null) c.Error(404, "no_profiles");     // none set: the agent keeps its built-in ones
            else if (c.Header("If-None-Match") == tag) c.Reply(304, null, tag);
            else c.Reply(200, new JsonObject { ["version"] = d.Version, ["profiles"] = d.Profiles.DeepClone() }, tag);
        },
        "apps" => (c, d) => { if (_apps is null) c.Error(404, "no_snapshot"); else c.Send(200, Encoding.UTF8.GetBytes(_apps), "application/json", "\"" + Sha(_apps).Substring(0, 16) + "\""); },
        "graduation/claim-code" => (c, d) => c.Reply(200, new JsonObject { ["code"] = Code(8), ["expiresAt"] = DateTimeOffset.UtcNow.AddMinutes(10).ToUnixTimeMilliseconds() }),
        "heartbeat" => (c, d) =>
        {
            Keep(d.Received, "heartbeat", c.Body);
            c.Reply(200, new JsonObject
            {
                ["configVersion"] = d.Version, ["evidenceRequests"] = new JsonArray(d.Evidence.Select(e => e.DeepClone()).ToArray()),
                ["commands"] = new JsonArray(d.Commands.Select(e => e.DeepClone()).ToArray()),
                ["pendingEvidence"] = d.Evidence.Count, ["pendingAlerts"] = d.Alerts.Count - d.Delivered + d.Retract.Count,
            });
            d.Commands.Clear();
        },
        "alerts" => (c, d) =>
        {
            c.Reply(200, new JsonObject
            {
                ["alerts"] = new JsonArray(d.Alerts.Select(a => a.DeepClone()).ToArray()), ["pending"] = 0,
                ["retract"] = new JsonArray(d.Retract.Select(r => (JsonNode)r).ToArray()),
            });
            d.Delivered = d.Alerts.Count;
            d.Retract.Clear();
        },
        "alerts/log" => (c, d) => c.Reply(200, new JsonObject
        {
            ["items"] = new JsonArray(d.Alerts.Select(a => (JsonNode)new JsonObject
            {
                ["id"] = a["id"]?.DeepClone(), ["createdAt"] = a["createdAt"]?.DeepClone(), ["severity"] = a["severity"]?.DeepClone() ?? 2,
                ["categories"] = a["categories"]?.DeepClone() ?? new JsonArray(), ["app"] = a["app"]?.DeepClone() ?? "",
            }).ToArray()),
        }),
        "evidence-requests" => (c, d) => c.Reply(200, new JsonObject { ["requests"] = new JsonArray(d.Evidence.Select(e => e.DeepClone()).ToArray()), ["pending"] = d.Evidence.Count }),
        _ when path.StartsWith("evidence/") => (c, d) =>
        {
            var id = Uri.UnescapeDataString(path.Substring(9));
            if (d.Evidence.RemoveAll(e => (string?)e["id"] == id) == 0) { c.Error(404, "unknown_request"); return; }
            Keep(d.Received, "evidence", new JsonObject { ["id"] = id, ["answer"] = c.Body?.DeepClone() });
            c.Reply(200, new JsonObject { ["ok"] = true });
        },
        "sightings" => (c, d) =>
        {
            if ((bool?)d.Config["consent"]?["purposes"]?["app-discovery"] != true) { c.Error(403, "purpose_not_granted"); return; }
            Keep(d.Received, "sightings", c.Body);
            var rejected = new JsonArray();
            var list = c.Body?["sightings"] as JsonArray ?? new JsonArray();
            for (int i = 0; i < list.Count; i++)
                if ((string?)list[i]?["process"] is not { Length: > 0 } p || !d.Sighted.Add(p))
                    rejected.Add(new JsonObject { ["index"] = i, ["reason"] = "already_received" });
            c.Reply(200, new JsonObject { ["accepted"] = list.Count - rejected.Count, ["rejected"] = rejected });
        },
        "pin/verify" => (c, d) =>
        {
            var cfg = d.Config;
            if ((string?)cfg["parentPinHash"] is not { Length: > 0 } hash || (string?)cfg["parentPinSalt"] is not { } salt) { c.Error(404, "no_pin"); return; }
            var now = DateTimeOffset.UtcNow;
            if (d.PinLockedUntil > now) { c.Error(429, "pin_locked", retryAfter: (int)Math.Ceiling((d.PinLockedUntil - now).TotalSeconds)); return; }
            var parts = hash.Split('$');
            int iterations = parts.Length == 3 ? int.Parse(parts[1]) : (int?)cfg["parentPinIterations"] ?? 210000;
            var saltBytes = salt.Length % 2 == 0 && salt.All(Uri.IsHexDigit) ? Enumerable.Range(0, salt.Length / 2).Select(i => Convert.ToByte(salt.Substring(i * 2, 2), 16)).ToArray() : Encoding.UTF8.GetBytes(salt);
            using var kdf = new Rfc2898DeriveBytes(Encoding.UTF8.GetBytes((string?)c.Body?["pin"] ?? ""), saltBytes, iterations, HashAlgorithmName.SHA256);
            if (string.Concat(kdf.GetBytes(32).Select(x => x.ToString("x2"))) == parts[parts.Length - 1].ToLowerInvariant())
            { d.PinFailures = 0; c.Reply(200, new JsonObject { ["ok"] = true }); }
            else
            {
                // The fifth wrong PIN in a row locks the check for 300 s; then it counts again.
                if (++d.PinFailures >= 5) { d.PinFailures = 0; d.PinLockedUntil = now.AddSeconds(300); }
                c.Error(403, "pin_wrong");
            }
        },
        _ => null,
    };

    private static Action<Call, Device> Store(string kind) => (c, d) =>
    {
        Keep(d.Received, kind, c.Body);
        // A self-check's event raises the test alert that names it (Ref = the test id).
        if (kind == "events" && (string?)c.Body?["type"] == "self_test")
            d.Alerts.Add(new JsonObject
            {
                ["id"] = "al-" + Code(8).ToLowerInvariant(), ["ref"] = (string?)c.Body?["detail"], ["severity"] = 1, ["title"] = "Test alert",
                ["summary"] = "Run a test sent this alert: alerts reach this PC.", ["createdAt"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            });
        c.Reply(200, new JsonObject { ["ok"] = true });
    };

    private static void Keep(JsonObject into, string kind, JsonNode? item)
    {
        if (into[kind] is not JsonArray list) into[kind] = list = new JsonArray();
        list.Add(item?.DeepClone());
    }

    // ---- admin --------------------------------------------------------------------------------------

    private bool Admin(Call c)
    {
        var b = c.Body as JsonObject ?? new JsonObject();
        var d = (string?)(b["deviceId"] ?? c.Query("deviceId")) is { } id ? _byId.GetValueOrDefault(id) : _last;
        JsonNode? reply = new JsonObject { ["ok"] = true };
        switch (c.Method + " " + c.Path.Substring(6))
        {
            case "POST code":      // a pairing code; mode "self" needs the self notice accepted
            case "POST ticket":    // an install ticket: kind "code" (10 chars) or "ticket" (a token)
                var kind = c.Path == "admin/code" ? "pair" : (string?)b["kind"] ?? "code";
                var value = Code(kind == "pair" ? 8 : kind == "code" ? 10 : 20);
                _tickets[value] = new JsonObject { ["kind"] = kind, ["mode"] = (string?)b["mode"] ?? "guardian", ["profile"] = (string?)b["profile"] ?? "Sam" };
                reply = new JsonObject { ["code"] = value };
                break;
            case "POST device-auth":   // approve (or deny) a browser sign-in by its user code
                var a = _auth.Values.FirstOrDefault(x => (string?)x["userCode"] == (string?)b["userCode"]);
                if (a is null) { c.Error(404, "unknown_user_code"); return true; }
                a["status"] = (bool?)b["deny"] == true ? "denied" : "approved";
                if (b["mode"] is { } m) a["mode"] = m.DeepClone();
                break;
            case "POST notice":        // a new version of the self or child notice
                var n = (string?)b["kind"] == "self" ? _selfNotice : _childNotice;
                var next = Notice(n == _selfNotice ? "self" : "child", int.Parse((string)n["version"]!) + 1, (string?)b["title"]);
                if (n == _selfNotice) _selfNotice = next; else _childNotice = next;
                reply = next.DeepClone();
                break;
            case "POST config":        // merge into a device's config, or with "default": true into the one new devices get
                if ((bool?)b["default"] == true || d is null) { Merge(_config, (JsonObject)b["config"]!); break; }
                Merge(d!.Config, (JsonObject)b["config"]!);
                reply = new JsonObject { ["version"] = ++d.Version };
                break;
            case "POST profiles":      // a device's capture profiles (served by api/agent/profiles; the heartbeat's version moves)
                d!.Profiles = (JsonArray)b["profiles"]!.DeepClone();
                reply = new JsonObject { ["version"] = ++d.Version };
                break;
            case "POST command": d!.Commands.Add(b["command"]!.DeepClone()); break;
            case "POST alert":
                var alert = (JsonObject)b["alert"]!.DeepClone();
                alert["id"] ??= "al-" + Code(8).ToLowerInvariant();
                alert["createdAt"] ??= DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                d!.Alerts.Add(alert);
                reply = new JsonObject { ["id"] = alert["id"]!.DeepClone() };
                break;
            case "POST retract":
                d!.Alerts.RemoveAll(x => (string?)x["id"] == (string?)b["id"]);
                d.Delivered = Math.Min(d.Delivered, d.Alerts.Count);
                d.Retract.Add((string)b["id"]!);
                break;
            case "POST evidence":
                var ev = new JsonObject { ["id"] = "ev-" + Code(8).ToLowerInvariant(), ["from"] = b["from"]?.DeepClone() ?? 0, ["to"] = b["to"]?.DeepClone() ?? 0 };
                d!.Evidence.Add(ev);
                reply = ev.DeepClone();
                break;
            case "POST revoke": d!.Revoked = true; break;
            case "POST apps": _apps = (string?)b["envelope"]; break;
            case "GET received":       // what a device sent, with its config, and the install reports
                reply = new JsonObject
                {
                    ["deviceId"] = d?.Id, ["version"] = d?.Version, ["config"] = d?.Config.DeepClone(), ["received"] = d?.Received.DeepClone(),
                    ["installReports"] = _public["installReports"]?.DeepClone(),
                };
                break;
            default: return false;
        }
        c.Reply(200, reply);
        return true;
    }

    // ---- helpers ------------------------------------------------------------------------------------

    private static JsonObject Notice(string kind, int version, string? title = null)
    {
        var text = new JsonObject
        {
            ["title"] = title ?? (kind == "self" ? "Before you set up Evralix for yourself" : "Evralix is on this computer"),
            ["body"] = new JsonArray("Evralix reads the chats on this PC to spot risks.", "Version " + version + "."),
            ["whoSeesWhat"] = kind == "self" ? "Only you." : "Your parent sees alerts, not whole chats.",
        };
        var n = new JsonObject { ["version"] = version.ToString(), ["ageBand"] = kind == "self" ? "adult" : "13-15", ["text"] = text };
        if (kind == "child")
        {
            n["purposes"] = new JsonArray(new JsonObject { ["id"] = "monitoring-core", ["title"] = "Reading chats for risks", ["live"] = true });
            n["teenAckRequired"] = false;
        }
        n["sha256"] = Sha(n.ToJsonString());
        return n;
    }

    private static void Merge(JsonObject into, JsonObject patch)
    {
        foreach (var kv in patch.ToList())
            if (kv.Value is JsonObject p && into[kv.Key] is JsonObject o) Merge(o, p);
            else into[kv.Key] = kv.Value?.DeepClone();
    }

    private static JsonObject Parse(string json) => (JsonObject)JsonNode.Parse(json)!;

    private static string Sha(string s)
    {
        using var sha = SHA256.Create();
        return string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(s)).Select(x => x.ToString("x2")));
    }

    private static string Code(int length)
    {
        var bytes = new byte[length];
        using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(bytes);
        return new string(bytes.Select(x => Crockford[x % 32]).ToArray());
    }
}
