namespace RalvoLin.Engine;

/// <summary>What kind of file a path holds, judged by its extension, and the kind's name.</summary>
public static class LargeFileCatalog
{
    private static readonly Dictionary<string, LargeFileKind> Kinds = Build(
        (LargeFileKind.Archive, [".zip", ".rar", ".7z", ".tar", ".gz", ".bz2", ".xz", ".iso", ".img", ".cab", ".vhd", ".vhdx", ".dmg"]),
        (LargeFileKind.Image, [".jpg", ".jpeg", ".png", ".gif", ".bmp", ".tif", ".tiff", ".heic", ".webp", ".raw", ".cr2", ".nef", ".psd"]),
        (LargeFileKind.Movie, [".mp4", ".mkv", ".avi", ".mov", ".wmv", ".flv", ".webm", ".m4v", ".mpg", ".mpeg", ".ts"]),
        (LargeFileKind.Music, [".mp3", ".flac", ".wav", ".m4a", ".aac", ".ogg", ".wma", ".ape"]),
        (LargeFileKind.Document, [".pdf", ".doc", ".docx", ".xls", ".xlsx", ".ppt", ".pptx", ".txt", ".epub", ".csv"]));

    /// <summary>The row for one file: when it was last used, read from disk, and its kind.</summary>
    public static LargeFileItem Describe(string path, long bytes)
    {
        var info = new FileInfo(path);
        var used = info.LastAccessTime > info.LastWriteTime ? info.LastAccessTime : info.LastWriteTime;
        return new LargeFileItem(path, bytes, used, KindOf(path));
    }

    public static LargeFileKind KindOf(string path) =>
        Kinds.GetValueOrDefault(Path.GetExtension(path), LargeFileKind.Other);

    public static string Title(LargeFileKind kind) => kind switch
    {
        LargeFileKind.Archive => Loc.L("压缩包与镜像"),
        LargeFileKind.Image => Loc.L("图片"),
        LargeFileKind.Movie => Loc.L("影片"),
        LargeFileKind.Music => Loc.L("音乐"),
        LargeFileKind.Document => Loc.L("文档"),
        _ => Loc.L("其他"),
    };

    private static Dictionary<string, LargeFileKind> Build(params (LargeFileKind Kind, string[] Extensions)[] kinds) =>
        kinds.SelectMany(pair => pair.Extensions.Select(extension => (extension, pair.Kind)))
            .ToDictionary(pair => pair.extension, pair => pair.Kind, StringComparer.OrdinalIgnoreCase);
}
