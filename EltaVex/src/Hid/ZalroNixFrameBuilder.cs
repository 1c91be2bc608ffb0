/*
 * Builds fixed 64-byte, zero-filled frames for the Bu command set and returns them unsent. Short
 * commands hold three zero bytes, a length byte, 0x02, only the low byte of the command id, then
 * parameters from index 6, the offset ZalroNixFrameParser reads data from. File-write frames start
 * with a four-byte big-endian body length, then 0x03, 0x02 and a sub-code byte, and their sizes
 * and CRCs follow low byte first.
 */
namespace EltaVex.Hid;

public class ZalroNixFrameBuilder
{
    public byte[] BuildSimpleCommandFrame(ushort commandId, byte[]? parameters = null)
    {
        var frame = new byte[64];
        
        var paramLength = parameters?.Length ?? 0;
        // The length byte counts the 0x02 marker and the command byte plus the parameters, so two
        // parameter bytes give 2 + 2 = 4.
        var bodyLength = 2 + paramLength;
        
        var offset = 0;
        
        frame[offset++] = 0x00;
        frame[offset++] = 0x00;
        frame[offset++] = 0x00;
        
        frame[offset++] = (byte)bodyLength;
        frame[offset++] = 0x02;
        
        frame[offset++] = (byte)(commandId & 0xFF);
        
        // Parameters go from index 6, so more than 58 bytes do not fit the 64-byte array and
        // Array.Copy throws.
        if (parameters != null && paramLength > 0)
        {
            Array.Copy(parameters, 0, frame, offset, paramLength);
        }
        
        return frame;
    }
    
    public byte[] BuildReadFileFrame(string filePath)
    {
        if (string.IsNullOrEmpty(filePath))
            throw new ArgumentException("File path cannot be null or empty", nameof(filePath));
        
        var frame = new byte[64];
        var pathBytes = System.Text.Encoding.UTF8.GetBytes(filePath);
        
        var offset = 0;
        
        frame[offset++] = 0x00;
        frame[offset++] = 0x00;
        frame[offset++] = 0x00;
        
        // The length byte is the path bytes plus two, so "log.txt" gives 9; since the path starts
        // at index 6, more than 58 path bytes make Array.Copy throw.
        frame[offset++] = (byte)(pathBytes.Length + 2);
        frame[offset++] = 0x02;
        
        frame[offset++] = 0x02;
        
        Array.Copy(pathBytes, 0, frame, offset, pathBytes.Length);
        
        return frame;
    }
    
    public byte[] BuildWriteFileHeader(string filePath, uint fileSize, uint crc32)
    {
        if (string.IsNullOrEmpty(filePath))
            throw new ArgumentException("File path cannot be null or empty", nameof(filePath));
        
        var frame = new byte[64];
        var pathBytes = System.Text.Encoding.UTF8.GetBytes(filePath);
        
        // The body counts the three marker bytes, the path, its NUL terminator, and the four-byte
        // size and CRC: for "a.txt", 3 + 5 + 1 + 4 + 4 = 17, written 00 00 00 11.
        var bodyLength = 3 + pathBytes.Length + 1 + 4 + 4;
        
        var offset = 0;
        
        frame[offset++] = (byte)((bodyLength >> 24) & 0xFF);
        frame[offset++] = (byte)((bodyLength >> 16) & 0xFF);
        frame[offset++] = (byte)((bodyLength >> 8) & 0xFF);
        frame[offset++] = (byte)(bodyLength & 0xFF);
        
        frame[offset++] = 0x03;
        
        frame[offset++] = 0x02;
        
        frame[offset++] = 0x06;
        
        // The whole frame needs 16 bytes plus the path, so paths over 48 UTF-8 bytes run past the
        // 64-byte array and throw.
        Array.Copy(pathBytes, 0, frame, offset, pathBytes.Length);
        offset += pathBytes.Length;
        
        frame[offset++] = 0x00;
        
        frame[offset++] = (byte)(fileSize & 0xFF);
        frame[offset++] = (byte)((fileSize >> 8) & 0xFF);
        frame[offset++] = (byte)((fileSize >> 16) & 0xFF);
        frame[offset++] = (byte)((fileSize >> 24) & 0xFF);
        
        frame[offset++] = (byte)(crc32 & 0xFF);
        frame[offset++] = (byte)((crc32 >> 8) & 0xFF);
        frame[offset++] = (byte)((crc32 >> 16) & 0xFF);
        frame[offset++] = (byte)((crc32 >> 24) & 0xFF);
        
        return frame;
    }
    
    public byte[] BuildWriteFileData(byte[] data, int offset, int chunkSize)
    {
        if (data == null)
            throw new ArgumentNullException(nameof(data));
        // Since offset must be below data.Length, an empty array is always rejected; with 100
        // bytes and offset 90, chunkSize may be at most 10.
        if (offset < 0 || offset >= data.Length)
            throw new ArgumentOutOfRangeException(nameof(offset));
        if (chunkSize <= 0 || offset + chunkSize > data.Length)
            throw new ArgumentOutOfRangeException(nameof(chunkSize));
        
        var frame = new byte[64];
        
        var bodyLength = 3 + chunkSize;
        
        var frameOffset = 0;
        
        frame[frameOffset++] = (byte)((bodyLength >> 24) & 0xFF);
        frame[frameOffset++] = (byte)((bodyLength >> 16) & 0xFF);
        frame[frameOffset++] = (byte)((bodyLength >> 8) & 0xFF);
        frame[frameOffset++] = (byte)(bodyLength & 0xFF);
        
        frame[frameOffset++] = 0x03;
        
        frame[frameOffset++] = 0x02;
        
        frame[frameOffset++] = 0x07;
        
        // The chunk starts at index 7, leaving room for 57 bytes, and a larger chunk makes
        // Array.Copy throw; a 10-byte chunk gives a body length of 13.
        Array.Copy(data, offset, frame, frameOffset, chunkSize);
        
        return frame;
    }
    
    public byte[] BuildWriteFileClose(string filePath, uint crc32)
    {
        if (string.IsNullOrEmpty(filePath))
            throw new ArgumentException("File path cannot be null or empty", nameof(filePath));
        
        var frame = new byte[64];
        var pathBytes = System.Text.Encoding.UTF8.GetBytes(filePath);
        
        // This is the header layout without the size field, 12 bytes plus the path in all, so
        // paths over 52 bytes do not fit; "a.txt" gives a body length of 13.
        var bodyLength = 3 + pathBytes.Length + 1 + 4;
        
        var offset = 0;
        
        frame[offset++] = (byte)((bodyLength >> 24) & 0xFF);
        frame[offset++] = (byte)((bodyLength >> 16) & 0xFF);
        frame[offset++] = (byte)((bodyLength >> 8) & 0xFF);
        frame[offset++] = (byte)(bodyLength & 0xFF);
        
        frame[offset++] = 0x03;
        
        frame[offset++] = 0x02;
        
        frame[offset++] = 0x08;
        
        Array.Copy(pathBytes, 0, frame, offset, pathBytes.Length);
        offset += pathBytes.Length;
        
        frame[offset++] = 0x00;
        
        frame[offset++] = (byte)(crc32 & 0xFF);
        frame[offset++] = (byte)((crc32 >> 8) & 0xFF);
        frame[offset++] = (byte)((crc32 >> 16) & 0xFF);
        frame[offset++] = (byte)((crc32 >> 24) & 0xFF);
        
        return frame;
    }
    
    public byte[] BuildHostReadyFrame()
    {
        return BuildSimpleCommandFrame((ushort)BuCommandIds.HostReady);
    }
    
    public byte[] BuildSetAckFrame(byte ackInterval = 0x1C)
    {
        // The frame reads 00 00 00 04 02, then the low command byte, then 00 and the interval at
        // index 7.
        return BuildSimpleCommandFrame((ushort)BuCommandIds.SetAck, new byte[] { 0x00, ackInterval });
    }
    
    public byte[] BuildSetModeFrame(byte mode = 0x1C)
    {
        return BuildSimpleCommandFrame((ushort)BuCommandIds.SetAccessMode, new byte[] { 0x00, mode });
    }
    
    public byte[] BuildPingFrame()
    {
        return BuildSimpleCommandFrame((ushort)BuCommandIds.Ping);
    }
    
    public byte[] BuildMuteAsyncFilesFrame()
    {
        // Mute and unmute share one command id and differ only in the parameter byte at index 6:
        // 0x01 here, 0x00 in the unmute frame.
        return BuildSimpleCommandFrame((ushort)BuCommandIds.MuteAsyncFiles, new byte[] { 0x01 });
    }
    
    public byte[] BuildUnmuteAsyncFilesFrame()
    {
        return BuildSimpleCommandFrame((ushort)BuCommandIds.MuteAsyncFiles, new byte[] { 0x00 });
    }
}
