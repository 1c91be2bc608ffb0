using EltaVex.General;

namespace EltaVex.Hid;

public class ZalroNixFrameParser
{
    public Message? ParseFrame(byte[] frameData)
    {
        if (frameData == null || frameData.Length < 6)
            return null;
        
        // The first three bytes are skipped; the length byte at index 3 is read but unused.
        var offset = 3;
        
        var length = frameData[offset];
        var seqByte1 = frameData[offset + 1];
        var seqByte2 = frameData[offset + 2];
        
        // Bytes 4 and 5 form a big-endian key; for example 0x02, 0x1A gives 0x021A.
        var seqId = (ushort)((seqByte1 << 8) | seqByte2);
        
        // Everything after byte 6 becomes data, including the zero padding of a fixed frame.
        var paramLength = frameData.Length - 6;
        var data = new byte[paramLength];
        
        if (paramLength > 0)
        {
            Array.Copy(frameData, 6, data, 0, paramLength);
        }
        
        return new Message(seqId, data);
    }
}
