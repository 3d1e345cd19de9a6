using Evralix.Core;

namespace Evralix.Capture.Profiles;

/// <summary>
/// 进程名 + 窗口标题 → 应用名/类型/默认音色；档表里没有的进程返回 Unknown。
/// </summary>
public sealed class AppClassifier : IAppClassifier
{
    private readonly ProfileStore _store;

    public AppClassifier(ProfileStore store) => _store = store;

    public AppInfo Classify(string processName, string windowTitle)
        => _store.Match(processName, windowTitle)?.Info ?? AppInfo.Unknown;
}
