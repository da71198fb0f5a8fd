using System.Buffers.Binary;
using System.Net;
using System.Text;

namespace CamSaveStore.Core.Cameras;

/// <summary>
/// The ZGP camera protocol: discovery, connect, control commands and their replies. Every packet
/// is one pure function here. Bodies are LITTLE-ENDIAN.
/// </summary>
public static partial class ZgpWire
{
	public const int SearchPort = 10104;
	public const int AudioRate = 8000;

	// Control commands.
	public const int
		CmdResolution = 0x04,
		CmdBrightness = 0x06,
		CmdContrast = 0x07,
		CmdFlipMirror = 0x08,
		CmdPtz = 0x09,
		CmdClose = 0x03,
		CmdSdCard = 0x0F,
		CmdPassword = 0x12,
		CmdNight = 0x13,
		CmdClock = 0x15,
		CmdWifi = 0x0E,
		CmdReboot = 0x50;

	public static byte[] SearchPacket()
	{
		// 20 bytes is the 8-byte header plus the 12-byte body that the length at offset 6
		// announces.
		var b = new byte[20]; // "1TEG"
		b[0] = 0x31; b[1] = (byte)'T'; b[2] = (byte)'E'; b[3] = (byte)'G';
		b[4] = 0x0b; // command 11 — "start"
		b[6] = 0x0c; // body length
		b[8] = 0x01; // start
		return b;
	}

	/// <summary>
	/// The search reply: "1TEG", command 0x0c, the length at offset 6 must cover the rest, the
	/// port big-endian at 34, the NUL-terminated name from 40. Port 0 or an empty name reads as
	/// not-a-camera.
	/// </summary>
	public static ZgpCamera? ParseSearchReply(byte[] bytes, string host)
	{
		if (bytes.Length < 48) return null;
		if (bytes[0] != Magic1[0] || bytes[1] != Magic1[1] || bytes[2] != Magic1[2] || bytes[3] != Magic1[3])
		{
			return null;
		}
		var command = BinaryPrimitives.ReadUInt16LittleEndian(bytes.AsSpan(4));
		var bodyLength = BinaryPrimitives.ReadUInt16LittleEndian(bytes.AsSpan(6));
		// The length at 6 counts the bytes after the 8-byte header, so a datagram shorter than 8
		// plus that length is cut off and rejected.
		if (command != 0x0c || bytes.Length < 8 + bodyLength)
		{
			return null;
		}
		// The port is big-endian here, unlike the little-endian header words.
		var port = (bytes[34] << 8) | bytes[35];
		if (port == 0)
		{
			return null;
		}
		// With no NUL, IndexOf returns the packet length, so the name runs to the end of the
		// datagram.
		var nullAt = IndexOf(bytes, 0, 40);
		var name = Encoding.ASCII.GetString(bytes, 40, Math.Max(0, nullAt - 40));
		return name.Length == 0 ? null : new ZgpCamera(name, host, port, null);
	}

	/// <summary>
	/// The connect request: command 0x0d, three echoes at 8..19, the local port big-endian at
	/// 26..27, the local IPv4 address at 28..31 and the password at +32, "8888" when none is given.
	/// </summary>
	public static byte[] ConnectPacket(string password, int localPort, IPAddress localIp, (uint, uint, uint) echo)
	{
		var b = new byte[64];
		b[0] = 0x31; b[1] = (byte)'T'; b[2] = (byte)'E'; b[3] = (byte)'G';
		BinaryPrimitives.WriteUInt16LittleEndian(b.AsSpan(4), 0x0d);
		// 56 is the 64-byte packet less the 8-byte header.
		BinaryPrimitives.WriteUInt16LittleEndian(b.AsSpan(6), 56);
		BinaryPrimitives.WriteUInt32LittleEndian(b.AsSpan(8), echo.Item1);
		BinaryPrimitives.WriteUInt32LittleEndian(b.AsSpan(12), echo.Item2);
		BinaryPrimitives.WriteUInt32LittleEndian(b.AsSpan(16), echo.Item3);
		// The local port is big-endian, unlike the rest of the body.
		b[26] = (byte)(localPort >> 8);
		b[27] = (byte)(localPort & 0xff);
		var addr = localIp.GetAddressBytes();
		// Only an IPv4 address is written; any other address leaves 28..31 zero.
		if (addr.Length == 4)
		{
			Array.Copy(addr, 0, b, 28, 4);
		}
		var pass = Encoding.ASCII.GetBytes(string.IsNullOrEmpty(password) ? "8888" : password);
		// At most 15 bytes are copied into 32..46, so byte 47 always stays NUL.
		Array.Copy(pass, 0, b, 32, Math.Min(pass.Length, 15));
		return b;
	}

	/// <summary>
	/// The live request is a control packet — command 0, value 1 and an 8-byte body whose byte 4
	/// asks for audio and video (3) or video only (1).
	/// </summary>
	public static byte[] LivePacket(int session, bool audio = true)
	{
		var extra = new byte[8];
		extra[4] = (byte)(audio ? 3 : 1); // av | image
		return Control(session, command: 0, value: 1, extra);
	}

	/// <summary>
	/// This uses the same command and value as LivePacket; a zero byte 4 requests neither audio nor
	/// video.
	/// </summary>
	public static byte[] StopPacket(int session) => Control(session, command: 0, value: 1, new byte[8]); // avclose

	/// <summary>
	/// An audio block: "2TEG", command word 3, 1 at offset 14, the data length at 20 and the data
	/// from 28. Null for anything else or a length that does not fit.
	/// </summary>
	public static byte[]? AudioBlock(byte[] b)
	{
		if (b.Length < 33 || b[0] != 0x32 || b[1] != (byte)'T' || b[2] != (byte)'E' || b[3] != (byte)'G' ||
			(b[4] | (b[5] << 8)) != 3 || (b[14] | (b[15] << 8)) != 1)
		{
			return null;
		}
		var pktLen = BinaryPrimitives.ReadInt32LittleEndian(b.AsSpan(20));
		// A block must carry at least 5 data bytes and must fit inside the datagram.
		if (pktLen < 5 || pktLen > b.Length - 28)
		{
			return null;
		}
		return b.AsSpan(28, pktLen).ToArray();
	}

	/// <summary>
	/// Infrared mode — the night setup request, command 0x13 value 1.
	/// </summary>
	public static byte[] NightRequest(int session) => ControlCmd(session, CmdNight, 1);

	/// <summary>
	/// Apply it: command 0x13, value 2 and the whole reply payload sent back.
	/// </summary>
	public static byte[] NightSave(int session, NightConfig config) => Control(session, CmdNight, 2, config.Raw);

	public static NightConfig? ParseNight(byte[] b)
	{
		// The night reply needs at least 40 payload bytes; the whole payload is kept so NightSave
		// can send it back unchanged.
		var payload = Reply(b, CmdNight, 1, 40);
		return payload == null ? null : new NightConfig(payload);
	}

	/// <summary>
	/// The camera's clock setup: command 0x15 value 0 reads a 160-byte block with the zone code
	/// at 4, and value 1 writes it back.
	/// </summary>
	public static byte[] ZoneRequest(int session) => ControlCmd(session, CmdClock, 0);

	public static byte[]? ParseZone(byte[] b) => Reply(b, CmdClock, 0, 160);

	public static string ZoneCode(byte[] block) => CString(block, 4, 15);

	/// <summary>
	/// Value 1, the whole block with the current time and a zone code. Every other field is
	/// carried over — the clock panel moves the zone and nothing else.
	/// </summary>
	public static byte[] ZoneSave(int session, byte[] block, string code, DateTimeOffset now)
	{
		var extra = new byte[160];
		Array.Copy(block, extra, Math.Min(block.Length, extra.Length));
		// Bytes 4..19 are cleared and at most 15 are refilled, so the code always ends in at least
		// one NUL. "UCT_5:30" fills 4..11 and leaves 12..19 zero.
		Array.Clear(extra, 4, 16);
		var name = Encoding.ASCII.GetBytes(code);
		Array.Copy(name, 0, extra, 4, Math.Min(name.Length, 15));
		// This overwrites whatever time was copied from the camera's block.
		BinaryPrimitives.WriteInt32LittleEndian(extra.AsSpan(0), (int)now.ToUnixTimeSeconds()); // current time
		// Offset 152 is always sent as 0, whatever the camera returned there.
		BinaryPrimitives.WriteInt32LittleEndian(extra.AsSpan(152), 0);
		return Control(session, CmdClock, value: 1, extra);
	}

	/// <summary>
	/// The zone code for an offset: "UCT_5:30" for +5:30, otherwise the whole hour, clamped to
	/// -11..+12, with named codes for some hours and "UCT_" codes for the rest.
	/// </summary>
	public static string ZoneFor(TimeSpan offset)
	{
		// +5:30 (330 minutes) is the only fractional offset with its own code. Every other offset
		// rounds half away from zero: +9:30 becomes 10, giving "UCT_010", and -3:30 becomes -4,
		// giving "UCT_-04". +14 clamps to 12.
		if ((int)offset.TotalMinutes is 330)
		{
			return "UCT_5:30";
		}
		var hours = Math.Clamp((int)Math.Round(offset.TotalHours, MidpointRounding.AwayFromZero), -11, 12);
		return hours switch
		{
			-9 => "NAS_-09",
			-8 => "PST_-08",
			-7 => "MST_-07",
			-2 => "NOR_-02",
			-1 => "EUT_-01",
			< 0 => $"UCT_-{-hours:00}",
			0 => "UCT_000",
			2 => "EET_002",
			3 => "MSK_003",
			8 => "CST_008",
			9 => "JST_009",
			_ => $"UCT_{hours:000}",
		};
	}

	/// <summary>The recordings on the card — command 0x0f, value 2.</summary>
	public static byte[] SdListRequest(int session) => ControlCmd(session, CmdSdCard, 2);

	/// <summary>
	/// A piece of a recording: value 6, the file name at 0 and the byte offset at 100.
	/// </summary>
	public static byte[] SdReadRequest(int session, string name, int offset)
	{
		var extra = new byte[104];
		var bytes = Encoding.ASCII.GetBytes(name);
		// The name is cut to 95 bytes, so 95..99 stay NUL before the offset at 100.
		Array.Copy(bytes, 0, extra, 0, Math.Min(bytes.Length, 95));
		BinaryPrimitives.WriteInt32LittleEndian(extra.AsSpan(100), offset);
		return Control(session, CmdSdCard, 6, extra);
	}

	/// <summary>Deletes a recording: value 3, the file name at 12.</summary>
	public static byte[] SdDelete(int session, string name)
	{
		var extra = new byte[120];
		extra[0] = 2;
		var bytes = Encoding.ASCII.GetBytes(name);
		// The name is cut to 35 bytes at 12..46; the rest of the 120-byte body stays zero.
		Array.Copy(bytes, 0, extra, 12, Math.Min(bytes.Length, 35));
		return Control(session, CmdSdCard, 3, extra);
	}

	/// <summary>
	/// A piece of a recording, value 7: the name at 0, the offset at 100, the data length at 104
	/// and the data from 108.
	/// </summary>
	public static SdPart? ParseSdPart(byte[] b)
	{
		var payload = Reply(b, CmdSdCard, 7, 108);
		if (payload == null)
		{
			return null;
		}
		var offset = BinaryPrimitives.ReadInt32LittleEndian(payload.AsSpan(100));
		var length = BinaryPrimitives.ReadInt32LittleEndian(payload.AsSpan(104));
		// Negative offsets or lengths, or data running past the payload, reject the whole piece.
		if (offset < 0 || length < 0 || length > payload.Length - 108)
		{
			return null;
		}
		return new SdPart(CString(payload, 0, 96), offset, payload.AsSpan(108, length).ToArray());
	}

	/// <summary>
	/// The recording list: command 0x0f and value 2 at 4 and 8, the count at 20, then 108-byte
	/// entries from 32 — the name, start, end and size in kilobytes. The list stops at the first
	/// empty or unprintable name.
	/// </summary>
	public static List<SdFile>? ParseSdFiles(byte[] m)
	{
		// This list reply is not checked for a magic; it reads the command and value as 32-bit
		// words at 4 and 8.
		if (m.Length < 32)
		{
			return null;
		}
		if (BinaryPrimitives.ReadInt32LittleEndian(m.AsSpan(4)) != CmdSdCard ||
			BinaryPrimitives.ReadInt32LittleEndian(m.AsSpan(8)) != 2)
		{
			return null;
		}
		// A negative count gives an empty list; the loop also stops where the datagram ends.
		var count = Math.Clamp(BinaryPrimitives.ReadInt32LittleEndian(m.AsSpan(20)), 0, 5000);
		var files = new List<SdFile>();
		for (var i = 0; i < count; i++)
		{
			var at = 32 + i * 108;
			if (at + 108 > m.Length)
			{
				break;
			}
			var name = CString(m, at, 96);
			// Names must be printable ASCII 32..126. The first bad entry ends the list, so any
			// entries after it are dropped rather than skipped.
			if (name.Length == 0 || m.AsSpan(at, name.Length).IndexOfAnyExceptInRange((byte)32, (byte)126) >= 0)
			{
				break;
			}
			files.Add(new SdFile(
				name,
				BinaryPrimitives.ReadInt32LittleEndian(m.AsSpan(at + 96)),
				BinaryPrimitives.ReadInt32LittleEndian(m.AsSpan(at + 100)),
				BinaryPrimitives.ReadInt32LittleEndian(m.AsSpan(at + 104))));
		}
		return files;
	}

	/// <summary>Leaves the Wi-Fi network — command 0x0e, value 4.</summary>
	public static byte[] ForgetWifi(int session) => ControlCmd(session, CmdWifi, 4);

	/// <summary>Joins a Wi-Fi network — value 3, the UTF-8 SSID at 0 and the password at 64.</summary>
	public static byte[] WifiJoin(int session, string ssid, string password)
	{
		var extra = new byte[130];
		var name = Encoding.UTF8.GetBytes(ssid);
		var pass = Encoding.UTF8.GetBytes(password);
		// Each field is cut to 63 bytes so a NUL always follows it; bytes 127..129 stay zero.
		Array.Copy(name, 0, extra, 0, Math.Min(name.Length, 63));
		Array.Copy(pass, 0, extra, 64, Math.Min(pass.Length, 63));
		return Control(session, CmdWifi, 3, extra);
	}

	/// <summary>
	/// A command reply: "2TEG", command word 1, the command and value echoed at 12 and 16, the
	/// payload length at 20 and the payload from 28. Null for the wrong packet or a payload too short.
	/// </summary>
	private static byte[]? Reply(byte[] b, int command, int value, int size)
	{
		// The datagram must hold the 28-byte header plus at least size bytes. The payload is
		// returned whole, even when longer than size.
		if (b.Length < 28 + size || b[0] != 0x32 || b[1] != (byte)'T' || b[2] != (byte)'E' || b[3] != (byte)'G' ||
			(b[4] | (b[5] << 8)) != 1)
		{
			return null;
		}
		if (BinaryPrimitives.ReadInt32LittleEndian(b.AsSpan(12)) != command ||
			BinaryPrimitives.ReadInt32LittleEndian(b.AsSpan(16)) != value)
		{
			return null;
		}
		var length = BinaryPrimitives.ReadInt32LittleEndian(b.AsSpan(20));
		// The declared length must be at least size and must fit in the datagram.
		return length < size || length > b.Length - 28 ? null : b.AsSpan(28, length).ToArray();
	}

	private static string CString(byte[] b, int at, int max)
	{
		var end = at;
		while (end < b.Length && end < at + max && b[end] != 0) end++;
		return Encoding.ASCII.GetString(b, at, end - at);
	}

	/// <summary>
	/// The connect status: "1TEG" with command word 5 or 14, the status at offset 20.
	/// </summary>
	public static int? ConnectStatus(byte[] bytes)
	{
		if (bytes.Length < 24)
		{
			return null;
		}

		var isPeer = bytes[0] == 0x31 && bytes[1] == (byte)'T' && bytes[2] == (byte)'E' && bytes[3] == (byte)'G';
		var command = bytes[4] | (bytes[5] << 8);
		// The status can be any value; null only means this is not a connect reply.
		return isPeer && command is 5 or 14
			? BinaryPrimitives.ReadInt32LittleEndian(bytes.AsSpan(20))
			: null;
	}

	/// <summary>
	/// A battery reply — command 13, the value at offset 40 whose bit 8 says charging and bits
	/// 0..7 the level, 1..100.
	/// </summary>
	public static (int Level, bool Charging)? ParseBattery(byte[] b)
	{
		if (b.Length < 44 || b[0] != 0x32 || b[1] != (byte)'T' || b[2] != (byte)'E' || b[3] != (byte)'G' ||
			(b[4] | (b[5] << 8)) != 1 || BinaryPrimitives.ReadInt32LittleEndian(b.AsSpan(12)) != 13)
		{
			return null;
		}
		var battery = BinaryPrimitives.ReadInt32LittleEndian(b.AsSpan(40));
		var level = battery & 0xff;
		// A level of 0 or above 100 counts as no reading. For example, 0x164 (356) is level 100
		// and charging.
		return level is < 1 or > 100 ? null : (level, (battery & 256) != 0);
	}

	/// <summary>
	/// The control session id at offset 24, once the connect status is 0.
	/// </summary>
	public static int? ControlSession(byte[] bytes)
	{
		// A non-connect packet gives a null status, which is not 0, so it is rejected as well.
		if (ConnectStatus(bytes) != 0 || bytes.Length < 28)
		{
			return null;
		}
		var id = BinaryPrimitives.ReadInt32LittleEndian(bytes.AsSpan(24));
		// Ids of zero or below are refused.
		return id <= 0 ? null : id;
	}

	/// <summary>
	/// A packet from the camera: "2TEG" with command word 1 or 2, or "1TEG" with 5 or 14. The
	/// session id is read at offset 8; 0 reads as 1.
	/// </summary>
	public static bool IsPeer(byte[] bytes, out int session)
	{
		// The session is set before any return, so it is 1 whenever the method returns false.
		session = 1;
		if (bytes.Length < 12)
		{
			return false;
		}
		var tag = bytes[0] == 0x32 && bytes[1] == (byte)'T' && bytes[2] == (byte)'E' && bytes[3] == (byte)'G';
		var legacy = bytes[0] == 0x31 && bytes[1] == (byte)'T' && bytes[2] == (byte)'E' && bytes[3] == (byte)'G';
		var command = bytes[4] | (bytes[5] << 8);
		var peer = (tag && command is 0x01 or 0x02) ||
			(legacy && command is 0x05 or 0x0e);
		if (!peer)
		{
			return false;
		}
		session = BinaryPrimitives.ReadInt32LittleEndian(bytes.AsSpan(8));
		if (session == 0)
		{
			session = 1;
		}
		return true;
	}

	// "1TEG"
	private static readonly byte[] Magic1 = [0x31, 0x54, 0x45, 0x47];

	private static int IndexOf(byte[] data, byte value, int start)
	{
		for (var i = start; i < data.Length; i++)
		{
			if (data[i] == value) return i;
		}
		// Not found returns the length, not -1, so callers can use it as an end index.
		return data.Length;
	}
}
