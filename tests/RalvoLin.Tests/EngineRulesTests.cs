/*
 * Checks the engine's rule pieces one by one: loading the shipped clean catalog with an injected
 * environment, process gates, file-name globs, report de-duplication and selected totals, and
 * merging an elevated scan into placeholder entries. It also covers gated deletion, protected-path
 * checks, uninstall command splitting, duplicate-keeper ordering, large-file size and age bands,
 * raw NTFS record and run-list parsing, and localisation key and format handling. The deletion
 * test switches the static ExecutionGate and closes it again in finally. Collect gathers progress
 * reports under a lock for later checks.
 */
using RalvoLin.Engine;
using Xunit;

namespace RalvoLin.Tests;

public sealed class EngineRulesTests
{
    private static readonly string Temp = Path.GetTempPath();

    [Fact]
    public void ShippedCatalogLoadsWithTheGivenEnvironment()
    {
        // Only the supplied dictionary feeds variable expansion, so %TEMP% becomes T:\tmp whatever
        // the machine's own environment holds.
        var catalog = CleanCatalog.Load(environment: new Dictionary<string, string?> { ["TEMP"] = @"T:\tmp", ["SystemRoot"] = "" });
        var userTemp = catalog.SmartClean.Single(target => target.Id == "userTemp");
        Assert.Equal([@"T:\tmp"], userTemp.Paths);
        Assert.True(userTemp.RecursiveContents);
        Assert.Equal(24, userTemp.MinAgeHours);
        // An empty variable stays a placeholder, as does an unknown one.
        Assert.Equal(@"%SystemRoot%\Temp", catalog.SmartClean.Single(target => target.Id == "systemTemp").Paths[0]);
        // LocalAppData is not in the dictionary, so browser profile roots keep the placeholder
        // text.
        Assert.StartsWith("%LocalAppData%", catalog.BrowserProfileRoots[0].Path);
        Assert.True(catalog.SmartClean.Single(target => target.Id == "werSystem").RequiresAdmin);
        Assert.Equal(["steam", "epic", "minecraft", "nvidia", "amd", "intel"], catalog.GamePlatforms.Select(platform => platform.Id));
        // These are 8 × 1,048,576 = 8,388,608 bytes for music and 50 × 1,048,576 = 52,428,800 for
        // video.
        Assert.Equal((8388608L, 52428800L), (catalog.MusicMinBytes, catalog.VideoMinBytes));
        // A rotated and compressed log name with extra suffixes must still match the catalog's log
        // pattern.
        Assert.Matches(catalog.LogNamePattern, "app.log.2024-01.gz");
    }

    [Fact]
    public void ProcessGateBlocksOnlyMatchingPathsOfARunningProcess()
    {
        // The test process's own name is used because that process is certainly running while the
        // test runs.
        var running = System.Diagnostics.Process.GetCurrentProcess().ProcessName;
        var catalog = new CleanCatalog
        {
            ProcessGates =
            [
                new ProcessGateRule { Process = running, PathContains = ["Busy"] },
                new ProcessGateRule { Process = "no-such-process-ralvolin", PathContains = ["Idle"] },
            ]
        };
        var context = new ScanContext();
        // "Busy" matches "busy" ignoring case, and its process is running, so this path is
        // blocked.
        Assert.True(catalog.IsBlocked(@"C:\busy\cache", context));
        // The text matches, but no process by that name runs, so the gate does not block.
        Assert.False(catalog.IsBlocked(@"C:\idle\cache", context));
        Assert.False(catalog.IsBlocked(@"C:\other", context));
    }

    /// <summary>
    /// '*' spans any run of characters and '?' exactly one. The whole name must match, so "10"
    /// fails a single '?'. Other characters such as '+' match literally.
    /// </summary>
    [Theory]
    [InlineData("thumbcache_256.db", "thumbcache_*.db", true)]
    [InlineData("THUMBCACHE_1.DB", "thumbcache_?.db", true)]
    [InlineData("thumbcache_10.db", "thumbcache_?.db", false)]
    [InlineData("a+b.log", "a+b.*", true)]
    public void GlobsMatchWholeNamesIgnoringCase(string name, string pattern, bool matches) =>
        Assert.Equal(matches, PathGlobs.IsMatch(name, pattern));

    [Fact]
    public void ReportDropsRepeatedPathsAndCountsOnlySelectedEntries()
    {
        var report = new ScanReport();
        var temp = report.AddGroup("temp", "临时文件");
        temp.Entries.Add(new ScanEntry { Path = @"C:\A", Bytes = 10 });
        temp.Entries.Add(new ScanEntry { Path = @"C:\B", Bytes = 20, Selected = false });
        temp.Entries.Add(ScanEntry.Skip(@"C:\C", "系统", AdminClean.Badge, 40));
        var apps = report.AddGroup("apps", "应用缓存");
        // This lower-case path repeats C:\A from the earlier group, so de-duplication drops it
        // here and keeps the first occurrence.
        apps.Entries.Add(new ScanEntry { Path = @"c:\a", Bytes = 100 });
        apps.Entries.Add(new ScanEntry { Path = @"C:\D", Bytes = 1000 });

        report.DropDuplicatePaths();

        Assert.Equal([@"C:\D"], apps.Entries.Select(entry => entry.Path));
        // Only selected entries count: 10 from C:\A plus 1000 from C:\D gives 1010. The unselected
        // 20 and the skipped 40 are left out.
        Assert.Equal(1010, report.SelectedBytes);
    }

    [Fact]
    public void MergeReplacesPendingPlaceholdersWithTheElevatedScan()
    {
        var report = new ScanReport();
        // Two placeholders carry AdminClean.Badge and the recycle group is empty, so CountPending
        // sees two.
        report.AddGroup("temp", "临时文件").Entries.Add(ScanEntry.Skip(@"C:\Windows\Temp", "系统临时文件", AdminClean.Badge));
        report.AddGroup("system", "系统缓存").Entries.Add(ScanEntry.Skip(@"C:\X", "x", AdminClean.Badge));
        report.AddGroup("recycle", "回收站");
        Assert.Equal(2, AdminClean.CountPending(report));

        AdminClean.Merge(report, [
            new AdminItem { Path = @"C:\Windows\Temp\a", Bytes = 5, GroupId = "temp", GroupTitle = "临时文件", OlderThanHours = 24 },
            new AdminItem { Path = @"C:\ProgramData\WER\b", Bytes = 7, GroupId = "wer", GroupTitle = "错误报告" },
        ]);

        Assert.Equal(0, AdminClean.CountPending(report));
        // The system group held only a placeholder and disappears. The empty recycle group stays,
        // and the unknown "wer" group is appended at the end.
        Assert.Equal(["temp", "recycle", "wer"], report.Groups.Select(group => group.Id));
        var merged = report.Groups[0].Entries.Single();
        // A merged entry is elevated, selected and marked with the granted badge. OlderThanHours
        // 24 becomes a 24-hour OlderThan.
        Assert.True(merged is { Elevated: true, Selected: true, Badge: AdminClean.GrantedBadge });
        Assert.Equal(TimeSpan.FromHours(24), merged.OlderThan);
    }

    [Fact]
    public void RemoverIsGatedAndRemovesOnlySelectedUnprotectedEntries()
    {
        string folder = Directory.CreateTempSubdirectory("ralvolin-remover-").FullName;
        // Each made file holds 100 zero bytes, which gives the freed-bytes total below.
        string Make(string name) { var path = Path.Combine(folder, name); File.WriteAllBytes(path, new byte[100]); return path; }
        var (removed, unselected, skipped) = (Make("a.tmp"), Make("b.tmp"), Make("c.tmp"));
        string profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // The four cases are a selected file, an unselected file, a skipped entry with a reason,
        // and the user profile directory, which is protected.
        ScanEntry[] entries =
        [
            new() { Path = removed, Bytes = 100 },
            new() { Path = unselected, Selected = false },
            ScanEntry.Skip(skipped, "", "正在运行"),
            new() { Path = profile, IsDirectory = true },
        ];
        var finished = new List<ScanProgress>();
        try
        {
            ExecutionGate.IsAllowed = () => false;
            Assert.Throws<LicenseRequiredException>(() => Remover.Delete(entries, new ScanContext(), null, default));
            Assert.True(File.Exists(removed));

            ExecutionGate.IsAllowed = () => true;
            var result = Remover.Delete(entries, new ScanContext(), new Collect(finished), default);

            // Only a.tmp is deleted, freeing 100 bytes. The profile is refused and counted as a
            // failure. Unselected and skipped entries are neither deleted nor counted.
            Assert.Equal((1, 1, 100L), (result.Deleted, result.Failed, result.FreedBytes));
            Assert.Equal([profile], result.Failures);
            Assert.False(File.Exists(removed));
            Assert.True(File.Exists(unselected) && File.Exists(skipped) && Directory.Exists(profile));
            // Progress arrives only for entries actually attempted, in input order, and failed is
            // true only for the protected profile.
            Assert.Equal([(removed, false), (profile, true)], finished.Select(step => (step.Path, step.Failed!.Value)));
        }
        finally
        {
            ExecutionGate.IsAllowed = () => false;
            Directory.Delete(folder, true);
        }
    }

    [Fact]
    public void ProtectionKnowsDriveRootsKeyFoldersAndWhatLiesUnder()
    {
        Assert.True(Protection.IsDriveRoot(@"C:\"));
        // A drive letter with a colon counts as a root with or without the trailing backslash, in
        // either case.
        Assert.True(Protection.IsDriveRoot("d:"));
        Assert.False(Protection.IsDriveRoot(@"C:\Temp"));
        // Containment ignores case and a trailing separator, and a path counts as under itself.
        Assert.True(Protection.IsUnder(@"C:\Temp\a", @"C:\temp\"));
        Assert.True(Protection.IsUnder(@"C:\Temp", @"C:\Temp"));
        // The match must end at a separator, so "Temp2" is not under "Temp" though it shares the
        // prefix.
        Assert.False(Protection.IsUnder(@"C:\Temp2", @"C:\Temp"));
        // A drive root counts as protected from its shape alone, whether or not that drive exists.
        Assert.True(Protection.IsProtected(@"E:\"));
        Assert.True(Protection.IsProtected(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)));
        Assert.True(Protection.IsProtected(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData)));
        Assert.False(Protection.IsProtected(Path.Combine(Temp, "ralvolin-leftover")));
    }

    [Fact]
    public void UninstallCommandsSplitAndChatAppsKeepTheirData()
    {
        // The surrounding spaces are trimmed, and a quoted executable keeps its inner spaces while
        // the rest becomes the arguments.
        Assert.Equal((@"C:\Program Files\A\unins000.exe", "/SILENT"), UninstallEngine.Split(@" ""C:\Program Files\A\unins000.exe"" /SILENT "));
        Assert.Equal(("MsiExec.exe", "/X{1234}"), UninstallEngine.Split("MsiExec.exe /X{1234}"));
        Assert.Equal(("u.exe", ""), UninstallEngine.Split("u.exe"));
        // An unquoted path with spaces still yields the whole .exe path, so splitting does not
        // simply cut at the first space.
        Assert.Equal((@"C:\Program Files\A\uninst.exe", "/S"), UninstallEngine.Split(@"C:\Program Files\A\uninst.exe /S"));
        // Chat app names are trimmed and still match when extra words or a version follow.
        Assert.True(UninstallEngine.KeepsDataByDefault(new InstalledApp { Name = " 微信 " }));
        Assert.True(UninstallEngine.KeepsDataByDefault(new InstalledApp { Name = "Telegram Desktop 5.2" }));
        Assert.False(UninstallEngine.KeepsDataByDefault(new InstalledApp { Name = "Notepad++" }));
    }

    [Fact]
    public void DuplicateGroupKeepsTheNewestShallowestCopy()
    {
        var old = new DateTime(2020, 1, 1);
        var group = new DuplicateGroup("g1", 100, [
            new LargeFileItem(@"C:\a\b\movie.mp4", 100, old, LargeFileKind.Movie),
            new LargeFileItem(@"C:\a\Movie.MP4", 100, old, LargeFileKind.Movie),
            new LargeFileItem(@"C:\x\copy.mp4", 100, old.AddDays(1), LargeFileKind.Movie),
        ]);
        // Order is newest first, so copy.mp4, one day newer, leads. Ties on time put the shallower
        // path first. Path case does not affect order.
        Assert.Equal([@"C:\x\copy.mp4", @"C:\a\Movie.MP4", @"C:\a\b\movie.mp4"], group.Files.Select(file => file.Path));
        // Wasted bytes are size × (count − 1) = 100 × 2 = 200.
        Assert.Equal(200, group.WastedBytes);

        // Removing returns a group with the same id and the next file as keeper, wasting 100 × 1 =
        // 100. When only one file would remain, it returns null.
        var left = group.Removing(new HashSet<string> { @"C:\x\copy.mp4" });
        Assert.Equal(("g1", @"C:\a\Movie.MP4", 100L), (left!.Id, left.Keeper.Path, left.WastedBytes));
        Assert.Null(left.Removing(new HashSet<string> { @"C:\a\Movie.MP4" }));
    }

    [Fact]
    public void LargeFilesFallInSizeAndAgeBands()
    {
        var now = new DateTime(2026, 6, 1);
        LargeFileItem At(long bytes, double daysAgo) => new("f", bytes, now.AddDays(-daysAgo), LargeFileKind.Other);
        // 1L << 30 = 1,073,741,824 bytes is the smallest Huge size, and one byte less is Large.
        Assert.Equal(LargeFileSizeBand.Huge, At(1L << 30, 0).SizeBand);
        Assert.Equal(LargeFileSizeBand.Large, At((1L << 30) - 1, 0).SizeBand);
        // The band edges are inclusive: 365 days gives OverYear and 30 gives OverMonth. 29.9 days
        // falls to OverWeek, and both 6.9 days and a future time (−2) are Recent.
        Assert.Equal(
            [LargeFileAgeBand.OverYear, LargeFileAgeBand.OverMonth, LargeFileAgeBand.OverWeek, LargeFileAgeBand.Recent, LargeFileAgeBand.Recent],
            new[] { 365, 30, 29.9, 6.9, -2 }.Select(days => At(1, days).AgeBand(now)));
    }

    [Fact]
    public void MftRecordsAndRunListsParseFromRawBytes()
    {
        // The record is built in NTFS layout. Each 512-byte stride ends in the check value 7, and
        // the parser must put the saved words back: 0xBEEF at 510 and the zero saved word at 1022.
        var record = new byte[1024];
        "FILE"u8.CopyTo(record);
        Put16(record, 4, 0x30);            // fixup array offset
        Put16(record, 6, 3);               // check value + one word per 512-byte sector
        Put16(record, 0x30, 0x0007);       // check value
        Put16(record, 0x32, 0xBEEF);       // word saved from the end of sector 1
        Put16(record, 510, 0x0007);
        Put16(record, 1022, 0x0007);
        Put16(record, 0x14, 0x38);         // first attribute
        Put16(record, 22, 0x01);           // in use, a file
        const int name = 0x38;
        // This is a file-name attribute (type 0x30) of 104 bytes. Its value is the 0x42-byte fixed
        // part plus 10 bytes for five UTF-16 characters, and it starts 24 bytes in.
        Put32(record, name, 0x30);
        Put32(record, name + 4, 104);
        Put32(record, name + 16, 0x42 + 10);
        Put16(record, name + 20, 24);
        int value = name + 24;
        // The parser must mask off the high 16 sequence bits, because ParentFrn is expected to be
        // 5.
        Put64(record, value, 0x0003_0000_0000_0005);   // parent 5, sequence 3
        // This byte is the name length in characters, not bytes.
        record[value + 0x40] = 5;
        record[value + 0x41] = 1;          // Win32 name
        System.Text.Encoding.Unicode.GetBytes("a.txt").CopyTo(record, value + 0x42);
        const int data = name + 104;
        // This is a resident data attribute (0x80) whose value length of 1234 becomes LogicalSize.
        // The 0xFFFFFFFF after it ends the attribute list.
        Put32(record, data, 0x80);
        Put32(record, data + 4, 24);
        Put32(record, data + 0x10, 1234);
        Put32(record, data + 24, 0xFFFFFFFF);

        var torn = (byte[])record.Clone();
        // A check word that no longer equals 7 marks the record as torn, so Parse must return
        // null.
        Put16(torn, 1022, 0x0008);
        // The check values sit every 512 bytes whatever the disk's sector size.
        var largeSectors = (byte[])record.Clone();
        // Parse restores the fixups in the buffer it is given, which is why record[510] reads
        // 0xBEEF afterwards.
        var file = NtfsMftReader.Parse(record, 512, 42)!;

        Assert.Equal((42UL, 5UL, "a.txt", 1234L, false, true), (file.Frn, file.ParentFrn, file.Name, file.LogicalSize, file.IsDirectory, file.HasData));
        Assert.Equal(0xBEEF, BitConverter.ToUInt16(record, 510));
        Assert.Null(NtfsMftReader.Parse(torn, 512, 42));
        Assert.Equal("a.txt", NtfsMftReader.Parse(largeSectors, 4096, 42)?.Name);
        // Header 0x21 has one length byte (16) and two offset bytes (0x0100 = 256). 0x11 then
        // gives length 5 and a signed offset of −1, added to the previous start: 255. 0x01 has no
        // offset, so the run is sparse (−1). 0x00 ends the list.
        Assert.Equal([(256L, 16L), (255L, 5L), (-1L, 8L)],
            NtfsMftReader.ParseRuns([0x21, 0x10, 0x00, 0x01, 0x11, 0x05, 0xFF, 0x01, 0x08, 0x00]));
    }

    [Fact]
    public void LocKeysAndFormatsTemplates()
    {
        // Numbered {n} placeholders become %@, a literal % is doubled, and a non-numeric {x} is
        // left alone.
        Assert.Equal("已清理 %@ 项，释放 %@，50%%，{x}", Loc.Key("已清理 {0} 项，释放 {1}，50%，{x}"));
        // %2$@ takes the second argument, a bare %@ takes the next sequential one starting from
        // the first, and %% prints %.
        Assert.Equal("b a 50%", Loc.Format("%2$@ %@ 50%%", ["a", "b"]));
        // %d is not a placeholder and stays as written. %5$@ has no fifth argument and becomes
        // empty.
        Assert.Equal("%d ", Loc.Format("%d %5$@", ["a"]));
        Assert.Equal("已清理 3 项", Loc.L("已清理 {0} 项", 3));
    }

    private static void Put16(byte[] bytes, int offset, int value) => BitConverter.TryWriteBytes(bytes.AsSpan(offset), (ushort)value);
    private static void Put32(byte[] bytes, int offset, uint value) => BitConverter.TryWriteBytes(bytes.AsSpan(offset), value);
    private static void Put64(byte[] bytes, int offset, ulong value) => BitConverter.TryWriteBytes(bytes.AsSpan(offset), value);
}

/// <summary>Keeps every progress report, in order.</summary>
internal sealed class Collect(List<ScanProgress> into) : IProgress<ScanProgress>
{
    /// <summary>
    /// The lock lets reports from other threads append without racing on the list.
    /// </summary>
    public void Report(ScanProgress value) { lock (into) into.Add(value); }
}
