using System.Buffers.Binary;
using System.Text;

namespace CamSaveStore.Core.Cameras;

/// <summary>
/// The remaining device features — the camera password, the night-vision LEDs, the camera
/// clock, and the micro-SD card's status. Control is the 28-byte frame around each cmd/value/body.
/// </summary>
public static partial class ZgpWire
{
	/// <summary>
	/// The same command as the night setup; value 3 turns the LEDs on and 4 turns them off.
	/// </summary>
	public static byte[] NightVision(int session, bool on) => ControlCmd(session, CmdNight, on ? 3 : 4);

	/// <summary>
	/// The password change — the two NUL-padded 31-byte ASCII passwords at +28 and +60.
	/// </summary>
	public static byte[] Password(int session, string oldPassword, string newPassword)
	{
		// Old password at 0..30, new at 32..62, each followed by a NUL; in the whole packet they
		// sit at +28 and +60.
		var extra = new byte[68];
		var old = Encoding.ASCII.GetBytes(oldPassword);
		var fresh = Encoding.ASCII.GetBytes(newPassword);
		Array.Copy(old, 0, extra, 0, Math.Min(old.Length, 31));
		Array.Copy(fresh, 0, extra, 32, Math.Min(fresh.Length, 31));
		return Control(session, CmdPassword, 1, extra);
	}

	/// <summary>
	/// The camera clock: local year, month, day, hour, minute, second, seconds since 1970, and 0.
	/// </summary>
	public static byte[] Clock(int session, DateTimeOffset now)
	{
		// The date fields follow this machine's time zone, while the Unix seconds are zone-free;
		// both describe the same instant.
		var local = now.ToLocalTime();
		var body = new byte[32];
		ReadOnlySpan<int> v = [local.Year, local.Month, local.Day, local.Hour, local.Minute, local.Second, (int)now.ToUnixTimeSeconds(), 0];
		for (var i = 0; i < v.Length; i++)
		{
			BinaryPrimitives.WriteInt32LittleEndian(body.AsSpan(i * 4), v[i]);
		}
		return Control(session, CmdClock, 2, body);
	}

	/// <summary>
	/// The micro-SD card's status — command 0x0f, value 0.
	/// </summary>
	public static byte[] SdCardRequest(int session) => ControlCmd(session, CmdSdCard, 0);

	/// <summary>Formats the card: value 4.</summary>
	public static byte[] SdCardFormat(int session) => ControlCmd(session, CmdSdCard, 4);

	/// <summary>
	/// The recording mode — the whole card-status block sent back with only the mode at 8 changed.
	/// </summary>
	public static byte[] SdCardMode(int session, SdCard card, int mode)
	{
		// Cloning leaves card.Raw unchanged, so the same SdCard can be edited again; the body
		// keeps the parsed block's length.
		var extra = (byte[])card.Raw.Clone();
		BinaryPrimitives.WriteInt32LittleEndian(extra.AsSpan(8), mode);
		return Control(session, CmdSdCard, 1, extra);
	}

	/// <summary>
	/// The record-settings save — sound and loop recording, the rest of the card-status block
	/// carried over verbatim.
	/// </summary>
	public static byte[] SdCardSave(int session, SdCard card, bool loop, bool sound)
	{
		var extra = (byte[])card.Raw.Clone();
		extra[20] = (byte)(sound ? 1 : 0);
		extra[21] = (byte)(loop ? 1 : 0);
		return Control(session, CmdSdCard, 1, extra);
	}

	public static SdCard? ParseSdCard(byte[] b)
	{
		// 148 is the 28-byte header plus the 120-byte block. The length at 20 is not read; 120
		// bytes are always taken.
		if (b.Length < 148 || b[0] != 0x32 || b[1] != (byte)'T' || b[2] != (byte)'E' || b[3] != (byte)'G' ||
			(b[4] | (b[5] << 8)) != 1 ||
			BinaryPrimitives.ReadInt32LittleEndian(b.AsSpan(12)) != CmdSdCard ||
			BinaryPrimitives.ReadInt32LittleEndian(b.AsSpan(16)) != 0)
		{
			return null;
		}
		return new(b.AsSpan(28, 120).ToArray());
	}

	/// <summary>
	/// A control packet: "2TEG", command word 1, then the length 20+body at 6, the session id at
	/// 8, the command at 12, the value at 16, the body length at 20 and the body from 28.
	/// </summary>
	public static byte[] ControlCmd(int session, int command, int value) => Control(session, command, value, []);

	/// <summary>
	/// Width in the high 16 bits, height in the low: 1280x720 gives 0x050002D0.
	/// </summary>
	public static byte[] ResolutionCmd(int session, int width, int height) =>
		ControlCmd(session, CmdResolution, (width << 16) | (height & 0xffff));

	/// <summary>
	/// Flip is bit 0 and mirror is bit 1; both together give 3.
	/// </summary>
	public static byte[] FlipMirrorCmd(int session, bool flip, bool mirror) =>
		ControlCmd(session, CmdFlipMirror, (flip ? 1 : 0) | (mirror ? 2 : 0));

	private static byte[] Control(int session, int command, int value, byte[] extra)
	{
		// The length at 6 counts everything after the first 8 bytes. An empty body gives a 28-byte
		// packet with 20 there. The field is 16 bits, so it holds only for bodies up to 65,515
		// bytes.
		var length = 20 + extra.Length;
		var b = new byte[8 + length];
		b[0] = 0x32; b[1] = (byte)'T'; b[2] = (byte)'E'; b[3] = (byte)'G';
		BinaryPrimitives.WriteUInt16LittleEndian(b.AsSpan(4), 0x01);
		BinaryPrimitives.WriteUInt16LittleEndian(b.AsSpan(6), (ushort)length);
		BinaryPrimitives.WriteInt32LittleEndian(b.AsSpan(8), session);
		BinaryPrimitives.WriteInt32LittleEndian(b.AsSpan(12), command);
		BinaryPrimitives.WriteInt32LittleEndian(b.AsSpan(16), value);
		BinaryPrimitives.WriteInt32LittleEndian(b.AsSpan(20), extra.Length);
		Array.Copy(extra, 0, b, 28, extra.Length);
		return b;
	}
}

/// <summary>
/// The micro-SD card's 120-byte status block; sizes are in megabytes.
/// </summary>
public sealed class SdCard
{
	public SdCard(byte[] raw)
	{
		Raw = raw;
	}

	public byte[] Raw { get; }

	public bool Recording => BinaryPrimitives.ReadInt32LittleEndian(Raw.AsSpan(4)) != 0;

	public int Mode => BinaryPrimitives.ReadInt32LittleEndian(Raw.AsSpan(8));

	public bool Sound => Raw[20] != 0;

	public bool Loop => Raw[21] != 0;

	public int SizeMb => BinaryPrimitives.ReadInt32LittleEndian(Raw.AsSpan(112));

	public int FreeMb => BinaryPrimitives.ReadInt32LittleEndian(Raw.AsSpan(116));

	/// <summary>
	/// A card size of 0 means no card is present.
	/// </summary>
	public bool Present => SizeMb > 0;
}

/// <summary>A recording on the card.</summary>
public sealed record SdFile(string Name, int Start, int End, int SizeKb)
{
	/// <summary>
	/// An end before the start counts as 0 seconds.
	/// </summary>
	public int Seconds => Math.Max(0, End - Start);
}

/// <summary>A piece of a recording read from the card.</summary>
public sealed record SdPart(string Name, int Offset, byte[] Data);
