using System.Text.RegularExpressions;

using Evralix.Core;

namespace Evralix.Capture.Profiles;

/// <summary>
/// 活档位（可热更，带版本号）。
/// 读写不加锁：整个 Profile 列表编进一个不可变快照，换档就是把引用原子地换掉，读者永远看见一份完整档。
/// </summary>
public sealed class ProfileStore : IProfileStore
{
    private sealed record Snapshot(int Version, CompiledProfile[] Profiles);

    private volatile Snapshot _snap;

    public int Version => _snap.Version;
    public string? LastError { get; private set; }
    public event Action? Changed;

    /// <summary>启动即要一份档；自带的 default-profiles.json 解析不过算构建时就坏了，直接抛。</summary>
    public ProfileStore()
    {
        if (!ProfileParser.TryParse(ReadEmbedded(), out var set, out var why))
            throw new InvalidOperationException("embedded default-profiles.json is invalid: " + why);
        _snap = Build(0, set!);
    }

    public IReadOnlyList<CompiledProfile> Profiles => _snap.Profiles;

    internal static string ReadEmbedded()
    {
        using var s = typeof(ProfileStore).Assembly.GetManifestResourceStream("Evralix.Capture.Profiles.default-profiles.json")
                      ?? throw new InvalidOperationException("default-profiles.json resource missing");
        using var r = new StreamReader(s);
        return r.ReadToEnd();
    }

    private static Snapshot Build(int version, ProfileSet set)
        => new(version, set.Profiles.Select(p => new CompiledProfile(p)).ToArray());

    /// <summary>换档；校验不过整包拒收（宁留旧档也不半套新档）。</summary>
    public bool Update(int version, string json)
    {
        if (!ProfileParser.TryParse(json, out var set, out var why)) { LastError = why; return false; }
        try { _snap = Build(version, set!); }
        catch (Exception ex) { LastError = ex.Message; return false; }
        LastError = null;
        try { Changed?.Invoke(); } catch { }
        return true;
    }

    /// <summary>
    /// 按进程名 + 窗口标题找档；没有返回 null（通用流水线上场）。
    /// 多档命中时：特异性更高（带 title/site 过滤的）分数更高，再比 priority。
    /// </summary>
    public CompiledProfile? Match(string processName, string windowTitle) =>
        Match(processName, windowTitle, HostLookup?.Invoke(processName ?? "", windowTitle ?? ""));

    /// <summary>
    /// 按进程名与窗口标题查当前浏览主机，供档的 siteRegex 匹配使用；
    /// Match(process,title) 会在内部经此查询得到主机。
    /// </summary>
    public Func<string, string, string?>? HostLookup { get; set; }

    /// <summary>窗口包含性判定；设了就先于档匹配采用。</summary>
    public IAppInclusion? Inclusion { get; set; }

    /// <summary>同 <see cref="Match(string,string)"/>，但浏览主机判定复用调用方已查到的值。</summary>
    public CompiledProfile? Match(string processName, string windowTitle, string? host)
    {
        var proc = CompiledProfile.Norm(processName ?? "");
        windowTitle ??= "";
        // 包含性判定直接采用：纳入、排除或豁免；判定为 None 或出异常时回退档匹配。
        var inc = Inclusion;
        if (inc != null)
        {
            try
            {
                var d = inc.Decide(processName ?? "", windowTitle);
                switch (d.Mode)
                {
                    case InclusionMode.Exclude: return null;
                    case InclusionMode.Exempt: return null;
                    case InclusionMode.Include:
                        if (d.ProfileId != null && ById(d.ProfileId) is { } ip) return ip;
                        return null;        // 纳入但无对应档：通用流水线
                    // None：落到下方档匹配
                }
            }
            catch { }
        }
        CompiledProfile? best = null;
        int bestScore = -1;
        foreach (var c in _snap.Profiles)
        {
            bool procEmpty = c.Processes.Count == 0;
            if (!procEmpty && !c.Processes.Contains(proc)) continue;
            try
            {
                if (c.Title != null && !c.Title.IsMatch(windowTitle)) continue;
                if (c.Site != null)
                {
                    // 用调用方（或 HostLookup）给的浏览主机；取不到主机时拿窗口标题匹配。
                    if (!c.Site.IsMatch(host ?? windowTitle)) continue;
                }
            }
            catch (RegexMatchTimeoutException) { continue; }   // 病态正则：这条档跳过，流水线照转
            bool titleOnly = c.Site != null || (c.Title != null && !procEmpty);
            int score = (titleOnly ? 3 : procEmpty ? 1 : 2) * 1000 + c.Profile.Priority * 10;
            if (score > bestScore) { best = c; bestScore = score; }
        }
        return best;
    }

    public CompiledProfile? ById(string id) => _snap.Profiles.FirstOrDefault(p => p.Profile.Id == id);
}
