/*
 * Builds frames with ZalroNixFrameBuilder and parses them back with ZalroNixFrameParser. Each
 * frame is 64 bytes: a 4-byte header whose byte 3 holds the length of the id plus parameters, a
 * 2-byte command id that becomes Message.Key, and Data padded with zeros to 58 bytes. Also covers
 * the file-write sub-commands, argument checks, short frames, Message matching and command name
 * lookup.
 */
using EltaVex.General;
using EltaVex.Hid;

namespace X2ExcelExport.Tests.EltaVex;

public class FrameTests
{
    private readonly ZalroNixFrameBuilder _builder = new();
    private readonly ZalroNixFrameParser _parser = new();

    /// <summary>
    /// The null-forgiving operator is used because the parser returns null for frames shorter than
    /// its header.
    /// </summary>
    private Message Parse(byte[] frame) => _parser.ParseFrame(frame)!;

    [Fact]
    public void SimpleCommandFramesReadBackWithTheirFullCommandId()
    {
        var cases = new (byte[] Frame, BuCommandIds Id, byte[] Params)[]
        {
            (_builder.BuildSimpleCommandFrame(0x0201), BuCommandIds.GetVersion, Array.Empty<byte>()),
            (_builder.BuildHostReadyFrame(), BuCommandIds.HostReady, Array.Empty<byte>()),
            (_builder.BuildSetAckFrame(), BuCommandIds.SetAck, new byte[] { 0x00, 0x1C }),
            (_builder.BuildSetModeFrame(0x05), BuCommandIds.SetAccessMode, new byte[] { 0x00, 0x05 }),
            (_builder.BuildPingFrame(), BuCommandIds.Ping, Array.Empty<byte>()),
            (_builder.BuildMuteAsyncFilesFrame(), BuCommandIds.MuteAsyncFiles, new byte[] { 0x01 }),
            (_builder.BuildUnmuteAsyncFilesFrame(), BuCommandIds.MuteAsyncFiles, new byte[] { 0x00 }),
        };

        foreach (var (frame, id, parameters) in cases)
        {
            // Example for SetAck: byte 3 = 2 id bytes + 2 parameter bytes = 4; Data = 64 − 4 − 2 =
            // 58 bytes, starting 0x00 0x1C and zero afterwards.
            Assert.Equal(64, frame.Length);
            Assert.Equal(2 + parameters.Length, frame[3]);
            var message = Parse(frame);
            // Compares the full 16-bit id, not just one byte of it.
            Assert.Equal((ushort)id, message.Key);
            Assert.Equal(58, message.Data.Length);
            Assert.Equal(parameters, message.Data.Take(parameters.Length));
            Assert.All(message.Data.Skip(parameters.Length), b => Assert.Equal(0, b));
        }
    }

    [Fact]
    public void ReadFileFrameCarriesThePath()
    {
        var message = Parse(_builder.BuildReadFileFrame("/meta/BaseUnit/identity.xml"));

        Assert.Equal((ushort)BuCommandIds.ReadFile, message.Key);
        // The path is UTF-8 padded with NULs, which TrimEnd strips.
        Assert.Equal("/meta/BaseUnit/identity.xml", System.Text.Encoding.UTF8.GetString(message.Data).TrimEnd('\0'));
        Assert.Throws<ArgumentException>(() => _builder.BuildReadFileFrame(""));
    }

    [Fact]
    public void WriteFileFramesCarrySubCommandPathSizeAndCrc()
    {
        // The length byte 26 = 2 id bytes + 1 sub-command byte (3) + 14 path bytes + 1 NUL + two
        // 4-byte values (8).
        var header = _builder.BuildWriteFileHeader("/keepalive.xml", 25, 0xCBF43926);
        Assert.Equal(new byte[] { 0, 0, 0, 3 + 14 + 1 + 8 }, header.Take(4));
        var headerMessage = Parse(header);
        Assert.Equal((ushort)0x0302, headerMessage.Key);
        Assert.Equal(0x06, headerMessage.Data[0]);
        Assert.Equal("/keepalive.xml", System.Text.Encoding.UTF8.GetString(headerMessage.Data, 1, 14));
        Assert.Equal(0, headerMessage.Data[15]);
        // Size and CRC are read with BitConverter at offsets 16 and 20, in the machine's byte
        // order.
        Assert.Equal(25u, BitConverter.ToUInt32(headerMessage.Data, 16));
        Assert.Equal(0xCBF43926u, BitConverter.ToUInt32(headerMessage.Data, 20));

        var data = new byte[] { 1, 2, 3, 4, 5 };
        // Offset 1, count 3 takes bytes 2, 3 and 4 of the array, placed after the 0x07
        // sub-command.
        var dataMessage = Parse(_builder.BuildWriteFileData(data, 1, 3));
        Assert.Equal(0x07, dataMessage.Data[0]);
        Assert.Equal(new byte[] { 2, 3, 4 }, dataMessage.Data.Skip(1).Take(3));

        // The close frame keeps the CRC at offset 16, the same place where the header stores the
        // size.
        var closeMessage = Parse(_builder.BuildWriteFileClose("/keepalive.xml", 0x01020304));
        Assert.Equal(0x08, closeMessage.Data[0]);
        Assert.Equal(0x01020304u, BitConverter.ToUInt32(closeMessage.Data, 16));
    }

    [Fact]
    public void WriteFileDataRejectsChunksOutsideTheData()
    {
        var data = new byte[10];
        // Offset 10 is past the end of a 10-byte array, and 8 + 3 = 11 overruns it.
        Assert.Throws<ArgumentOutOfRangeException>(() => _builder.BuildWriteFileData(data, 10, 1));
        Assert.Throws<ArgumentOutOfRangeException>(() => _builder.BuildWriteFileData(data, 8, 3));
        Assert.Throws<ArgumentNullException>(() => _builder.BuildWriteFileData(null!, 0, 1));
    }

    [Fact]
    public void ParserRejectsFramesShorterThanTheHeader()
    {
        // Five bytes cannot hold the header and id, so the result is null.
        Assert.Null(_parser.ParseFrame(new byte[5]));
        // Six bytes hold exactly the header and id 0x020A, giving empty Data.
        Assert.Empty(Parse(new byte[] { 0, 0, 0, 2, 0x02, 0x0A }).Data);
    }

    [Fact]
    public void MessagesMatchOnEqualKeysOfTheSameType()
    {
        var message = new Message((ushort)0x0209, new byte[1]);

        Assert.True(message.Matches(new Message((ushort)0x0209, Array.Empty<byte>())));
        Assert.False(message.Matches(new Message((ushort)0x020A, Array.Empty<byte>())));
        // An int key with the same value does not match a ushort key: matching requires keys of
        // the same type.
        Assert.False(message.Matches(new Message(0x0209, Array.Empty<byte>())));
        Assert.False(message.Matches(null!));
        // A null key is rejected in the constructor.
        Assert.Throws<ArgumentNullException>(() => new Message(null!, Array.Empty<byte>()));
    }

    [Fact]
    public void CommandHelperNamesKnownIdsAndFallsBackToUnknown()
    {
        Assert.Equal("StartOfFile", BuCommandHelper.GetCommandName(BuCommandIds.StartOfFile));
        Assert.Equal("Ack", BuCommandHelper.GetCommandName((ushort)0x021D));
        Assert.Equal("TryAgain", BuCommandHelper.GetCommandName((ushort)0x02F5));
        // 0x0302, the key of the write-file frames above, has no name and falls back to "Unknown".
        Assert.Equal("Unknown", BuCommandHelper.GetCommandName((ushort)0x0302));
    }
}
