/*
 * Tests the camera protocol code against byte packets built by hand. Frame fragments go through
 * ZgpFrames, message parts through ZgpMessages, search replies and card listings through ZgpWire,
 * and a damaged card AVI through CardAvi. NightConfig schedules and ImaAdpcm blocks are checked
 * too. Each builder writes only the header fields a parser reads, at fixed offsets, so a test can
 * spoil one field and check that the result is refused.
 */
using System.Buffers.Binary;
using System.Text;
using CamSaveStore.Core.Cameras;
using CamSaveStore.Stubs;

namespace CamSaveStore.Core.Tests;

/// <summary>The rules the camera jobs rest on: reassembly, the wire parsers, card rebuilding, night schedules, audio.</summary>
public class ProtocolTests
{
    /// <summary>
    /// Builds one frame fragment. It writes the four-byte tag, a 3 at offset 4, the frame number at
    /// 16 and the fragment number at 18, each as a single byte. The payload follows a 40-byte
    /// header for fragment 0 or a 24-byte header for later fragments.
    /// </summary>
    static byte[] Fragment(int frame, int number, byte[] data)
    {
        var head = number == 0 ? 40 : 24;
        var p = new byte[head + data.Length];
        "2TEG"u8.CopyTo(p);
        p[4] = 3; p[16] = (byte)frame; p[18] = (byte)number;
        data.CopyTo(p, head);
        return p;
    }

    [Fact]
    public void FramesAreLostOnAGapOrAMissingEndMarker()
    {
        var frames = new ZgpFrames();
        // A gap: fragment 2 after 0 drops the frame, and its fragment 1 arriving late is refused.
        Assert.Null(frames.Push(Fragment(1, 0, [0xFF, 0xD8, 1, 2])));
        Assert.Null(frames.Push(Fragment(1, 2, [3, 0xFF, 0xD9])));
        Assert.Null(frames.Push(Fragment(1, 1, [0xFF, 0xD9])));
        // No end marker: nothing comes out, and the next frame starts clean.
        Assert.Null(frames.Push(Fragment(2, 0, [0xFF, 0xD8, 5, 6])));
        Assert.Null(frames.Push(Fragment(2, 1, [7, 8])));
        Assert.Null(frames.Push(Fragment(3, 0, [0xFF, 0xD8, 9])));
        // Frame 3 yields only the bytes up to its end marker: 0xFF 0xD8 9 from fragment 0, then
        // 0xFF 0xD9. The trailing 0 0 is dropped and nothing is left over from frame 2.
        Assert.Equal([0xFF, 0xD8, 9, 0xFF, 0xD9], frames.Push(Fragment(3, 1, [0xFF, 0xD9, 0, 0])));
    }

    /// <summary>
    /// Builds one message part with a 36-byte header. The 16-bit message id sits at 16 and the part
    /// index at 18, the payload length at 20 and the part count at 24, all little-endian. The
    /// payload follows the header.
    /// </summary>
    static byte[] Part(int id, int n, int count, byte[] data)
    {
        var p = new byte[36 + data.Length];
        p[0] = 50; p[4] = 3; p[14] = 3;
        BinaryPrimitives.WriteUInt16LittleEndian(p.AsSpan(16), (ushort)id);
        BinaryPrimitives.WriteUInt16LittleEndian(p.AsSpan(18), (ushort)n);
        BinaryPrimitives.WriteInt32LittleEndian(p.AsSpan(20), data.Length);
        BinaryPrimitives.WriteInt32LittleEndian(p.AsSpan(24), count);
        data.CopyTo(p, 36);
        return p;
    }

    [Fact]
    public void MessagesJoinOnlyWhenEveryPartOfOneMessageIsIn()
    {
        var messages = new ZgpMessages();
        Assert.Null(messages.Push(Part(7, 0, 3, [1])));
        Assert.Null(messages.Push(Part(7, 0, 3, [1])));         // repeated: two still missing
        Assert.Null(messages.Push(Part(7, 1, 3, [2])));
        Assert.Null(messages.Push(Part(8, 0, 2, [9])));         // another message's part drops message 7
        Assert.Null(messages.Push(Part(7, 2, 3, [3])));         // so 7's last part completes nothing
        var cut = Part(8, 1, 2, [10]);
        BinaryPrimitives.WriteInt32LittleEndian(cut.AsSpan(20), 50);
        Assert.Null(messages.Push(cut));                         // a length past the packet
        Assert.Null(messages.Push(Part(8, 0, 2, [9])));
        Assert.Equal([9, 10], messages.Push(Part(8, 1, 2, [10])));
    }

    /// <summary>
    /// Builds a search reply with the uid at offset 40 and a big-endian port at 34, in a buffer of
    /// at least 48 bytes. The length at 6 defaults to everything after the first 8 bytes, so
    /// "CAM-1" gives 48 bytes with length 40.
    /// </summary>
    static byte[] SearchReply(string uid, int port, int length = -1)
    {
        var b = new byte[Math.Max(48, 41 + uid.Length)];
        "1TEG"u8.CopyTo(b);
        b[4] = 0x0c;
        BinaryPrimitives.WriteUInt16LittleEndian(b.AsSpan(6), (ushort)(length < 0 ? b.Length - 8 : length));
        BinaryPrimitives.WriteUInt16BigEndian(b.AsSpan(34), (ushort)port);
        Encoding.ASCII.GetBytes(uid).CopyTo(b, 40);
        return b;
    }

    [Fact]
    public void SearchRepliesThatAreShortCutOrEmptyAreNotCameras()
    {
        var cam = ZgpWire.ParseSearchReply(SearchReply("CAM-1", 62510), "10.0.0.5");
        Assert.Equal(new ZgpCamera("CAM-1", "10.0.0.5", 62510), cam);
        // Each of these breaks one rule: the buffer is cut to 47 bytes, the length of 200 runs
        // past the buffer, the port is 0, the uid is empty, or the byte at offset 4 differs.
        Assert.Null(ZgpWire.ParseSearchReply(SearchReply("CAM-1", 62510)[..47], "h"));
        Assert.Null(ZgpWire.ParseSearchReply(SearchReply("CAM-1", 62510, length: 200), "h"));
        Assert.Null(ZgpWire.ParseSearchReply(SearchReply("CAM-1", 0), "h"));
        Assert.Null(ZgpWire.ParseSearchReply(SearchReply("", 62510), "h"));
        var other = SearchReply("CAM-1", 62510);
        other[4] = 0x0b;
        Assert.Null(ZgpWire.ParseSearchReply(other, "h"));
    }

    [Fact]
    public void CardListingStopsAtTheDataOrAnUnprintableName()
    {
        // Three 108-byte records follow a 32-byte header, at offsets 32, 140 and 248. Each name
        // starts its record, and two 32-bit values sit at 96 and 100 within it.
        var m = new byte[32 + 3 * 108];
        BinaryPrimitives.WriteInt32LittleEndian(m.AsSpan(4), 0x0f);
        BinaryPrimitives.WriteInt32LittleEndian(m.AsSpan(8), 2);
        BinaryPrimitives.WriteInt32LittleEndian(m.AsSpan(20), 9);   // claims more than it holds
        Encoding.ASCII.GetBytes("a.avi").CopyTo(m, 32);
        BinaryPrimitives.WriteInt32LittleEndian(m.AsSpan(32 + 96), 100);
        BinaryPrimitives.WriteInt32LittleEndian(m.AsSpan(32 + 100), 90);
        Encoding.ASCII.GetBytes("b.avi").CopyTo(m, 140);
        // The third name holds byte 0x01, so the listing ends at two files although the header
        // claims nine.
        Encoding.ASCII.GetBytes("c\u0001.avi").CopyTo(m, 248);

        var files = ZgpWire.ParseSdFiles(m)!;
        Assert.Equal(["a.avi", "b.avi"], files.Select(f => f.Name));
        Assert.Equal(0, files[0].Seconds);                          // an end before the start
        Assert.Null(ZgpWire.ParseSdFiles(m[..31]));
        BinaryPrimitives.WriteInt32LittleEndian(m.AsSpan(8), 1);
        Assert.Null(ZgpWire.ParseSdFiles(m));
    }

    [Fact]
    public void DamagedCardRecordingIsRebuiltFromTheFramesThatSurvive()
    {
        var dir = Harness.TempDir("card");
        var source = Path.Combine(dir, "card.avi");
        var data = new Scene().CardRecording(seconds: 2, fps: 5);     // 10 frames, header sizes 0
        // Finds the second "00dc" chunk by searching from four bytes past the first. Overwriting
        // 12 bytes from there spoils that chunk's id, size and first data bytes, so 9 of the 10
        // frames survive.
        var second = IndexOf(data, "00dc"u8, IndexOf(data, "00dc"u8, 0) + 4);
        Array.Fill(data, (byte)0x5A, second, 12);                       // wreck the second frame's chunk
        File.WriteAllBytes(source, data);

        var output = Path.Combine(dir, "out.avi");
        var frames = CardAvi.Rebuild(source, output, 2, DateTimeOffset.Now);
        Assert.Equal(9, frames);
        var rebuilt = File.ReadAllBytes(output);
        // The rebuilt file's RIFF size at offset 4 must equal its length minus the 8-byte RIFF
        // header.
        Assert.Equal(rebuilt.Length - 8, BinaryPrimitives.ReadInt32LittleEndian(rebuilt.AsSpan(4)));
        Assert.Equal(0, CardAvi.Rebuild(WriteTemp(dir, [1, 2, 3]), Path.Combine(dir, "none.avi"), 2, DateTimeOffset.Now));
    }

    static string WriteTemp(string dir, byte[] bytes)
    {
        var path = Path.Combine(dir, Guid.NewGuid().ToString("N"));
        File.WriteAllBytes(path, bytes);
        return path;
    }

    static int IndexOf(byte[] data, ReadOnlySpan<byte> tag, int from) => from + data.AsSpan(from).IndexOf(tag);

    [Fact]
    public void NightScheduleWrapsAcrossMidnight()
    {
        // Times are minutes after midnight, so 22:00 to 06:00 is (1320, 360) and is kept although
        // start is after end.
        var night = new NightConfig(new byte[40]).WithSchedule(22 * 60, 6 * 60);
        Assert.Equal(NightConfig.ModeSchedule, night.Mode);
        Assert.Equal((1320, 360), night.Schedule);
        Assert.Equal((60, 120), night.WithSchedule(60, 120).Schedule);
        // Equal start and end leave no schedule at all.
        Assert.Null(night.WithSchedule(300, 300).Schedule);
    }

    [Fact]
    public void AdpcmBlockDecodesFromItsOwnHeader()
    {
        Assert.Empty(ImaAdpcm.DecodeBlock([1, 0, 0, 0]));
        // Predictor 100, index 8 (step 16): nibble 5 adds 22, then nibble 0 at step 23 adds 2.
        Assert.Equal([122, 124], ImaAdpcm.DecodeBlock([100, 0, 8, 0, 0x05]));
        // A damaged index is held to the table, and the predictor to 16 bits.
        Assert.Equal(32767, ImaAdpcm.DecodeBlock([0xFF, 0x7F, 200, 0, 0x77])[0]);
    }
}
