using System.Runtime.InteropServices;

namespace RalvoLin.Engine;

/// <summary>
/// Reads the file table NTFS itself keeps, which records every file and folder once.
/// </summary>
public static class NtfsMftReader
{
    // The attribute bit NTFS sets on a link or mount point.
    public const uint FileAttributeReparsePoint = 0x400;

    // How much of the file table is read from the disk at a time.
    private const int ChunkBytes = 8 << 20;

    /// <summary>
    /// Emits every record in volume order, dealt out to workers as it comes off the
    /// disk. Reading is left to a single thread so the heads move in one direction
    /// instead of jumping between groups, which is the costly way on a spinning
    /// disk. Parsing is spread over the cores.
    /// </summary>
    public static void Read(char drive, Action<MftFile> emit, CancellationToken cancellationToken)
    {
        // Raw reads of a volume need these rights, which an administrator holds
        // but has switched off.
        Privilege.Enable("SeBackupPrivilege");
        // The restore right is asked for too; Enable never reports failure, so a missing right
        // only shows later when the volume will not open.
        Privilege.Enable("SeRestorePrivilege");
        using var handle = NativeVolume.Open(drive);
        var geometry = NativeVolume.ReadGeometry(handle);
        var recordBytes = geometry.BytesPerFileRecord;
        var sector = (int)geometry.BytesPerSector;
        // Record 0 of the file table describes the table itself, so its data runs give every place
        // the rest of the table lies.
        var runs = DataRuns(
            NativeVolume.Read(handle, geometry.MftStartLcn * geometry.BytesPerCluster, recordBytes),
            sector);
        // A table with no runs, or whose first record fails its check, cannot be walked at all.
        if (runs.Count == 0) throw new InvalidDataException(Loc.L("文件表没有可读取的位置。"));

        var chunks = new List<(long Offset, int Length, ulong FirstFrn)>();
        var frn = 0UL;
        foreach (var (lcn, clusters) in runs)
        {
            // A hole has no clusters on disk but still takes up record numbers, so frn advances
            // over it to keep later numbers right.
            if (lcn < 0)
            {
                // With 4096-byte clusters and 1024-byte records, a 2-cluster hole skips 8 record
                // numbers.
                frn += (ulong)(clusters * geometry.BytesPerCluster / recordBytes);
                continue;
            }

            var remainingBytes = clusters * geometry.BytesPerCluster;
            var volumeOffset = lcn * (long)geometry.BytesPerCluster;
            while (remainingBytes > 0)
            {
                var length = (int)Math.Min(remainingBytes, ChunkBytes);
                // A chunk holds whole records only; an 8 MiB chunk of 1024-byte records is 8192
                // records, and a leftover shorter than one record is dropped.
                length -= length % recordBytes;
                // A run shorter than one record yields no chunk at all, ending the loop rather
                // than spinning on zero.
                if (length <= 0) break;
                // Chunks are planned up front so each one knows the number of its first record
                // without reading the ones before it.
                chunks.Add((volumeOffset, length, frn));
                frn += (ulong)(length / recordBytes);
                volumeOffset += length;
                remainingBytes -= length;
            }
        }
        // An empty plan returns before chunks[0] is touched below.
        if (chunks.Count == 0) return;

        // Two buffers alternate: one is filled by the pending read while the other is parsed; a
        // third in-flight read would overwrite one in use.
        var buffers = new byte[2][] { new byte[ChunkBytes], new byte[ChunkBytes] };
        int cpuWorkers = ScanParallel.CpuWorkers;
        var results = new List<MftFile>[cpuWorkers];
        var readOptions = new ParallelOptions { MaxDegreeOfParallelism = cpuWorkers, CancellationToken = cancellationToken };
        var waiting = new Dictionary<ulong, MftFile>();
        var extensionSizes = new Dictionary<ulong, long>();
        // Prefetch the first chunk; from then on chunk t+1 is read while chunk t
        // is parsed.
        var fetch = Task.Run(() => NativeVolume.ReadInto(handle, chunks[0].Offset, buffers[0], chunks[0].Length),
            cancellationToken);
        for (var t = 0; t < chunks.Count; t++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // The read of chunk t must finish before its buffer is parsed; a read error surfaces
            // here as its IOException.
            var read = fetch.GetAwaiter().GetResult();
            // Chunk t always lives in buffer t & 1, matching where its read was aimed.
            var current = buffers[t & 1];
            var (offset, _, chunkFrn) = chunks[t];
            if (t + 1 < chunks.Count)
            {
                var next = chunks[t + 1];
                var target = buffers[(t + 1) & 1];
                // This read targets the buffer chunk t-1 used, which Parallel.For finished with
                // before the previous pass ended.
                fetch = Task.Run(() => NativeVolume.ReadInto(handle, next.Offset, target, next.Length), cancellationToken);
            }

            // A short read parses only the whole records that arrived.
            var records = read / recordBytes;
            // Ceiling division: 10 records over 4 workers gives 3 each, the last getting just 1;
            // workers past the end get none.
            var per = (records + cpuWorkers - 1) / cpuWorkers;
            Parallel.For(0, cpuWorkers, readOptions, part =>
            {
                // Each worker owns one list slot, reused across chunks and cleared first, so no
                // list is shared between threads.
                var found = results[part] ??= new List<MftFile>();
                found.Clear();
                var begin = part * per;
                var endRecord = Math.Min(records, begin + per);
                for (var i = begin; i < endRecord; i++)
                {
                    // The record number is the chunk's first record plus the record's place within
                    // the chunk.
                    var file = ParseSpan(current.AsSpan(i * recordBytes, recordBytes), sector, chunkFrn + (uint)i);
                    // Extensions, nameless records and the dot entries are not files of their own; an
                    // extension holding the data is kept so its size can go to its base record.
                    if (file is null || (file.IsExtension ? !file.HasData : file.Name.Length == 0 || file.Name == "." || file.Name == "..")) continue;
                    // Empty files are dropped; folders stay, and so does a file whose data lies in an
                    // extension.
                    if (file.IsDirectory || file.LogicalSize != 0 || !file.HasData) found.Add(file);
                }
            });
            // Emitted back on this thread, in volume order, so emit need not be thread-safe.
            foreach (var found in results)
                if (found is not null)
                    foreach (var file in found)
                    {
                        // A file whose data lies in an extension waits for it, whichever comes first;
                        // one that never gets a size is dropped like any empty file.
                        if (file.IsExtension)
                        {
                            if (waiting.Remove(file.Frn, out var owner)) { owner.LogicalSize = file.LogicalSize; emit(owner); }
                            else extensionSizes[file.Frn] = file.LogicalSize;
                        }
                        else if (!file.IsDirectory && !file.HasData)
                        {
                            if (extensionSizes.Remove(file.Frn, out var size)) { file.LogicalSize = size; emit(file); }
                            else waiting[file.Frn] = file;
                        }
                        else emit(file);
                    }
        }
    }

    /// <summary>Reads one file table record, or <c>null</c> when the bytes do not hold one.</summary>
    public static MftFile? Parse(byte[] record, int bytesPerSector, ulong frn)
        => ParseSpan(record, bytesPerSector, frn);

    private static MftFile? ParseSpan(Span<byte> record, int bytesPerSector, ulong frn)
    {
        // Too short for the header, or no FILE signature, means an unused or damaged slot.
        if (record.Length < 48 || record[0] != 'F' || record[1] != 'I' || record[2] != 'L' || record[3] != 'E') return null;
        // Check values must be restored before any field near a sector end is read.
        if (!ApplyFixup(record, bytesPerSector)) return null;

        var flags = U16(record, 22);
        if ((flags & 0x01) == 0) return null; // a deleted file's record waiting to be reused
        // Only the low 48 bits are the record number; the top 16 are a sequence count.
        var baseReference = U64(record, 0x20) & 0xFFFF_FFFFFFFF;
        // A record with a base reference holds attributes that belong to the
        // record it points at.
        var isExtension = baseReference != 0 && baseReference != frn;
        var name = "";
        // An extension carries its base record as parent so it can be matched back to it.
        var parent = isExtension ? baseReference : 0;
        long size = 0;
        var hasData = false;
        var attrRank = -1;
        uint attributes = 0;

        // Attributes start at the offset stored in the header.
        int offset = U16(record, 0x14);
        while (offset + 16 <= record.Length)
        {
            var type = U32(record, offset);
            if (type == 0xFFFFFFFF) break;
            var length = (int)U32(record, offset + 4);
            // A length under 16 or past the record end means corruption; stopping guards against
            // an endless or out-of-range walk.
            if (length < 16 || offset + length > record.Length) break;
            var nonResident = record[offset + 8] != 0;
            if (type == 0x30 && !nonResident) // file name
            {
                var valLen = U32(record, offset + 16);
                var valOff = U16(record, offset + 20);
                var attrAbs = offset + valOff;
                // 0x42 bytes is the fixed part of a file name value before its characters.
                if (valLen >= 0x42 && attrAbs + 0x42 <= record.Length)
                {
                    var nameChars = record[attrAbs + 0x40];
                    var ns = record[attrAbs + 0x41];
                    // Win32 names win over POSIX ones, and both over the 8.3 short name.
                    var longName = ns is 1 or 3;
                    // Ties go to the later attribute, since nsRank >= attrRank.
                    var nsRank = longName ? 3 : ns == 0 ? 2 : 1;
                    // A zero-length name, or one running past the record, is ignored.
                    if (nsRank >= attrRank && nameChars > 0
                        && attrAbs + 0x42 + nameChars * 2 <= record.Length)
                    {
                        attrRank = nsRank;
                        // An extension keeps its base record as its parent.
                        if (!isExtension) parent = U64(record, attrAbs) & 0xFFFF_FFFFFFFF;
                        name = System.Text.Encoding.Unicode.GetString(record.Slice(attrAbs + 0x42, nameChars * 2));
                        // These attributes are the copy held with the file name, taken from the
                        // same attribute the name came from.
                        attributes = U32(record, attrAbs + 0x38);
                    }
                }
            }
            else if (type == 0x80 && record[offset + 9] == 0) // the file's own contents
            {
                hasData = true;
                // Non-resident data keeps its real size at 0x30; resident data keeps its value
                // length at 0x10.
                size = nonResident ? (long)U64(record, offset + 0x30) : U32(record, offset + 0x10);
                // A size past long.MaxValue reads as negative and is clamped to 0.
                if (size < 0) size = 0;
            }
            offset += length;
        }
        // An extension is kept even without a name so its attributes can be merged; a base record
        // without a name is dropped.
        return isExtension || name.Length > 0
            ? new MftFile
            {
                Frn = isExtension ? baseReference : frn,
                ParentFrn = parent,
                Name = name,
                LogicalSize = size,
                IsDirectory = (flags & 0x02) != 0,
                Attributes = attributes,
                HasData = hasData,
                IsExtension = isExtension,
            }
            : null;
    }

    private static ushort U16(ReadOnlySpan<byte> span, int offset) => System.Buffers.Binary.BinaryPrimitives.ReadUInt16LittleEndian(span[offset..]);
    private static uint U32(ReadOnlySpan<byte> span, int offset) => System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(span[offset..]);
    private static ulong U64(ReadOnlySpan<byte> span, int offset) => System.Buffers.Binary.BinaryPrimitives.ReadUInt64LittleEndian(span[offset..]);

    /// <summary>
    /// Undoes the check values written over each record, which would otherwise be
    /// mistaken for the data they came from.
    /// </summary>
    internal static bool ApplyFixup(Span<byte> record, int bytesPerSector)
    {
        // A sector below 512 bytes does not match NTFS layout.
        if (bytesPerSector < 512) return false;
        var arrayOffset = U16(record, 4);
        var arrayCount = U16(record, 6);
        // The array holds the check value and one saved word per sector, so at least two entries.
        if (arrayCount < 2 || arrayOffset + arrayCount * 2 > record.Length) return false;
        var check = U16(record, arrayOffset);
        for (var sector = 1; sector < arrayCount; sector++)
        {
            // The last two bytes of each 512-byte stride hold the check value in place of the saved
            // word, whatever the disk's sector size; stride 1 ends at byte 510.
            var end = sector * 512 - 2;
            if (end < 0 || end + 1 >= record.Length) return false;
            if (U16(record, end) != check) return false; // a torn write; this record is unreadable
            var original = U16(record, arrayOffset + sector * 2);
            record[end] = (byte)(original & 0xFF);
            record[end + 1] = (byte)(original >> 8);
        }
        return true;
    }

    /// <summary>Finds where the file table itself sits on the volume.</summary>
    private static List<(long Lcn, long Clusters)> DataRuns(byte[] record, int bytesPerSector)
    {
        // A record that fails its check yields no runs at all, which Read turns
        // into its error.
        if (!ApplyFixup(record, bytesPerSector)) return [];
        int offset = BitConverter.ToUInt16(record, 20);
        while (offset + 16 <= record.Length)
        {
            var type = BitConverter.ToUInt32(record, offset);
            if (type == 0xFFFFFFFF) break;
            var length = BitConverter.ToInt32(record, offset + 4);
            if (length < 16 || offset + length > record.Length) break;
            var nonResident = record[offset + 8] != 0;
            var nameLength = record[offset + 9];
            if (type == 0x80 && nameLength == 0 && nonResident)
            {
                var dataRunsOffset = BitConverter.ToUInt16(record, offset + 32);
                // The run list runs from its stored offset to the end of this attribute.
                return ParseRuns(record.AsSpan(offset + dataRunsOffset, length - dataRunsOffset));
            }
            offset += length;
        }
        return [];
    }

    /// <summary>
    /// Turns NTFS's packed run list into absolute positions. A start of -1 is a hole
    /// (sparse data with no clusters on the disk).
    /// </summary>
    internal static List<(long Lcn, long Clusters)> ParseRuns(ReadOnlySpan<byte> runs)
    {
        var result = new List<(long Lcn, long Clusters)>();
        long lcn = 0;
        var cursor = 0;
        while (cursor < runs.Length && runs[cursor] != 0)
        {
            var header = runs[cursor++];
            var lengthBytes = header & 0xF;
            var startBytes = (header >> 4) & 0xF;
            // Zero length bytes or a run past the list end stops parsing, returning the runs found
            // so far.
            if (lengthBytes == 0 || cursor + lengthBytes + startBytes > runs.Length) break;

            long clusters = 0;
            for (var i = 0; i < lengthBytes; i++) clusters |= (long)runs[cursor++] << (8 * i);
            long delta = 0;
            for (var i = 0; i < startBytes; i++) delta |= (long)runs[cursor++] << (8 * i);
            // Sign extension, because a run may move backwards across the disk.
            if (startBytes > 0 && (runs[cursor - 1] & 0x80) != 0) delta |= -1L << (startBytes * 8);

            // No start bytes marks a hole; lcn is left unchanged, so the next delta is still
            // measured from the last real run.
            if (startBytes == 0) result.Add((-1, clusters));
            else
            {
                // Each start is relative to the previous real run's start.
                lcn += delta;
                result.Add((lcn, clusters));
            }
        }
        return result;
    }
}

/// <summary>
/// The privileges raw device I/O asks for before Windows will grant it, held by an
/// administrator but switched off by default.
/// </summary>
internal static class Privilege
{
    private const uint TokenAdjustPrivileges = 0x20, TokenQuery = 0x8, PrivilegeEnabled = 0x2;

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool OpenProcessToken(nint process, uint access, out Microsoft.Win32.SafeHandles.SafeFileHandle token);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool LookupPrivilegeValue(string? system, string name, out Luid luid);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool AdjustTokenPrivileges(Microsoft.Win32.SafeHandles.SafeFileHandle token, bool disableAll, ref TokenPrivileges newState, uint length, nint previous, nint returnLength);

    [DllImport("kernel32.dll")]
    private static extern nint GetCurrentProcess();

    public static void Enable(string name)
    {
        if (!OpenProcessToken(GetCurrentProcess(), TokenAdjustPrivileges | TokenQuery, out var token)) return;
        using (token)
        {
            if (!LookupPrivilegeValue(null, name, out var identifier)) return;
            var state = new TokenPrivileges { Count = 1, Luid = identifier, Attributes = PrivilegeEnabled };
            // The result is not checked; without the right the later raw open fails instead.
            AdjustTokenPrivileges(token, false, ref state, 0, 0, 0);
        }
    }

    private struct Luid { public uint Low; public int High; }
    private struct TokenPrivileges { public uint Count; public Luid Luid; public uint Attributes; }
}

/// <summary>
/// Raw access to an NTFS volume: the file table is locked, and no file API will
/// read it.
/// </summary>
internal static class NativeVolume
{
    private const uint GenericRead = 0x80000000, Share = 7, OpenExisting = 3;
    private const uint FsctlGetNtfsVolumeData = 0x00090064;

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern Microsoft.Win32.SafeHandles.SafeFileHandle CreateFileW(string name, uint access, uint share, nint security, uint disposition, uint flags, nint template);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool DeviceIoControl(Microsoft.Win32.SafeHandles.SafeFileHandle handle, uint code, nint inBuffer, uint inSize, byte[] outBuffer, int outSize, out uint returned, nint overlapped);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool SetFilePointerEx(Microsoft.Win32.SafeHandles.SafeFileHandle handle, long distance, out long newPointer, uint method);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool ReadFile(Microsoft.Win32.SafeHandles.SafeFileHandle handle, byte[] buffer, int count, out int read, nint overlapped);

    /// <summary>Reads count bytes at offset into a caller-supplied buffer, returning count read.</summary>
    public static int ReadInto(Microsoft.Win32.SafeHandles.SafeFileHandle handle, long offset, byte[] buffer, int count)
    {
        if (!SetFilePointerEx(handle, offset, out _, 0))
            throw new IOException(Loc.L("无法定位文件表。"));
        if (!ReadFile(handle, buffer, count, out var read, 0))
            throw new IOException(Loc.L("读取文件表失败。"));
        return read;
    }

    public static Microsoft.Win32.SafeHandles.SafeFileHandle Open(char drive)
    {
        // Opening \\.\X: gives the whole volume rather than a file on it; all share modes are
        // passed so the mounted volume stays in use by others.
        var handle = CreateFileW($@"\\.\{drive}:", GenericRead, Share, 0, OpenExisting, 0, 0);
        if (handle.IsInvalid) throw new IOException(Loc.L("打不开这张盘。"));
        return handle;
    }

    public readonly record struct Geometry(uint BytesPerSector, uint BytesPerCluster, int BytesPerFileRecord, long MftStartLcn);

    public static Geometry ReadGeometry(Microsoft.Win32.SafeHandles.SafeFileHandle handle)
    {
        var data = new byte[128];
        if (!DeviceIoControl(handle, FsctlGetNtfsVolumeData, 0, 0, data, data.Length, out _, 0))
            throw new IOException(Loc.L("这张盘不是 NTFS，或当前权限不够。"));

        // NTFS_VOLUME_DATA_BUFFER, field by field.
        var bytesPerSector = BitConverter.ToUInt32(data, 40);
        var bytesPerCluster = BitConverter.ToUInt32(data, 44);
        var bytesPerFileRecord = BitConverter.ToUInt32(data, 48);
        var mftStartLcn = BitConverter.ToInt64(data, 64);
        // An out-of-range record size falls back to 1024 so the slicing in Read stays sane.
        if (bytesPerFileRecord is < 512 or > 65536) bytesPerFileRecord = 1024;
        return new Geometry(bytesPerSector, bytesPerCluster, (int)bytesPerFileRecord, mftStartLcn);
    }

    public static byte[] Read(Microsoft.Win32.SafeHandles.SafeFileHandle handle, long offset, int count)
    {
        var buffer = new byte[count];
        if (!SetFilePointerEx(handle, offset, out _, 0))
            throw new IOException(Loc.L("无法定位文件表。"));
        if (!ReadFile(handle, buffer, count, out var read, 0))
            throw new IOException(Loc.L("读取文件表失败。"));
        // The buffer is trimmed to what actually arrived, so a short read shows as a shorter
        // record.
        if (read < count) Array.Resize(ref buffer, Math.Max(read, 0));
        return buffer;
    }
}

/// <summary>One file table record: a file or folder, its parent and its size.</summary>
public sealed class MftFile
{
    public ulong Frn { get; set; }
    public ulong ParentFrn { get; set; }
    public string Name { get; set; } = "";
    public long LogicalSize { get; set; }
    public bool IsDirectory { get; set; }
    public uint Attributes { get; set; }
    public bool HasData { get; set; }

    /// <summary>Holds attributes of the record named by its Frn, not a file of its own.</summary>
    public bool IsExtension { get; set; }
}
