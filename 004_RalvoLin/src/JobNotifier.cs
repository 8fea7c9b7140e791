using System;
using System.Collections.Generic;

namespace RalvoLin;

/// <summary>各个功能页把「已经做完的事」发布出来。</summary>
static class JobNotifier
{
    /// <summary>功能的键对应的名称。</summary>
    static readonly Dictionary<string, string> Titles = new(StringComparer.Ordinal)
    {
        ["clean"] = "智能清理",
        ["work"] = "工作清理",
        ["game"] = "游戏清理",
        ["uninstall"] = "卸载应用",
        ["optimize"] = "系统优化",
        ["analyze"] = "磁盘分析",
        ["large"] = "大型和旧文件",
        ["duplicates"] = "重复文件",
        ["shredder"] = "碎纸机"
    };

    /// <summary>发布完成状态时触发，参数依次为功能的键、标题和内容。</summary>
    public static event Action<string, string, string>? Posted;

    /// <summary>给定功能的名称。</summary>
    public static string FeatureTitle(string feature) =>
        Loc.L(Titles.TryGetValue(feature, out string? named) ? named : feature);

    /// <summary>扫描已经完成时调用。</summary>
    public static void ScanReady(string feature, string body, string? title = null) =>
        Posted?.Invoke(feature, title ?? Loc.L("{0} · 扫描完成", FeatureTitle(feature)), body);

    /// <summary>删除、卸载、整理等真正完成之后调用，title 为 null 时沿用「功能 · 完成」的标题。</summary>
    public static void JobDone(string feature, string body, string? title = null) =>
        Posted?.Invoke(feature, title ?? Loc.L("{0} · 完成", FeatureTitle(feature)), body);
}
