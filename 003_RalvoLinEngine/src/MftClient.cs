/*
 * Runs an elevated helper that reads a drive's file table and streams file records back over a
 * private named pipe, and supplies the writer methods the helper side uses. Each message starts
 * with a tag byte: 1 is a record, 2 ends the stream and 3 carries an error text. The pipe must
 * exist before the helper starts, because its name is passed on the helper's command line.
 */
using System.Diagnostics;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;

namespace RalvoLin.Engine;

public static class MftClient {
	public static List<MftFile> Read(char drive, IProgress<ScanProgress>? progress, CancellationToken cancellationToken) {
		string helper = Path.Combine(AppContext.BaseDirectory, "RalvoLin.Helper.exe");
		if (!File.Exists(helper)) throw new FileNotFoundException(Loc.L("找不到读取磁盘所需的组件。"), helper);
		// A fresh GUID gives each scan its own pipe name.
		string name = "RalvoLin.Mft." + Guid.NewGuid().ToString("N");
		using NamedPipeServerStream server = Create(name);
		using Process process = Process.Start(new ProcessStartInfo(helper, $"mft {drive} {name}") {
			UseShellExecute = true, Verb = "runas", WindowStyle = ProcessWindowStyle.Hidden
		}) ?? throw new InvalidOperationException(Loc.L("没有启动磁盘读取。"));
		// Waits up to 90 seconds for the helper to connect; cancelling aborts the wait.
		if (!server.WaitForConnectionAsync(cancellationToken).Wait(90_000, cancellationToken)) throw new TimeoutException(Loc.L("等待授权超时。"));
		List<MftFile> files = new(1 << 20);
		using BufferedStream buffered = new(server, 1 << 20);
		using BinaryReader reader = new(buffered, Encoding.UTF8, true);
		while (true) {
			cancellationToken.ThrowIfCancellationRequested();
			byte type = reader.ReadByte();
			if (type == 2) break;
			// Tag 3 holds an Int32 byte length followed by that many UTF-8 bytes of message text.
			if (type == 3) throw new IOException(Loc.L(Encoding.UTF8.GetString(reader.ReadBytes(reader.ReadInt32()))));
			if (type != 1) throw new InvalidDataException(Loc.L("磁盘读取返回了无法识别的内容。"));
			MftFile file = new() {
				Frn=reader.ReadUInt64(), ParentFrn=reader.ReadUInt64(), LogicalSize=reader.ReadInt64(), IsDirectory=reader.ReadBoolean(), Attributes=reader.ReadUInt32(), Name=Encoding.UTF8.GetString(reader.ReadBytes(reader.ReadInt32()))
			};
			// Reports before adding, so updates fire at counts 0, 50,000, 100,000 and so on.
			if (files.Count % 50_000 == 0) progress?.Report(new ScanProgress($"{drive}:\\", null, files.Count));
			files.Add(file);
		}
		return files;
	}

	/// <summary>
	/// The field order here must match the order Read consumes them in.
	/// </summary>
	public static void Write(BinaryWriter writer, MftFile file) {
		writer.Write((byte)1); writer.Write(file.Frn); writer.Write(file.ParentFrn); writer.Write(file.LogicalSize); writer.Write(file.IsDirectory); writer.Write(file.Attributes);
		byte[] name = Encoding.UTF8.GetBytes(file.Name);
		writer.Write(name.Length); writer.Write(name);
	}
	public static void WriteDone(BinaryWriter writer) { writer.Write((byte)2); writer.Flush(); }
	public static void WriteError(BinaryWriter writer, string message) { writer.Write((byte)3); byte[] bytes = Encoding.UTF8.GetBytes(message); writer.Write(bytes.Length); writer.Write(bytes); writer.Flush(); }
	private static NamedPipeServerStream Create(string name) {
		PipeSecurity security = new();
		// Administrators get read-write access so the elevated helper can connect.
		security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null), PipeAccessRights.ReadWrite, AccessControlType.Allow));
		SecurityIdentifier? currentUser = WindowsIdentity.GetCurrent().User;
		if (currentUser != null) security.AddAccessRule(new PipeAccessRule(currentUser, PipeAccessRights.FullControl, AccessControlType.Allow));
		return NamedPipeServerStreamAcl.Create(name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.None, 1 << 20, 1 << 20, security, HandleInheritability.None);
	}
}
