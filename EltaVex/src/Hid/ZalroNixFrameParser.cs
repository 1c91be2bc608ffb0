using EltaVex.General;

namespace EltaVex.Hid;

public class ZalroNixFrameParser
{
    public Message? ParseFrame(byte[] frameData)
    {
        if (frameData == null || frameData.Length < 6)
            return null;
        
        // The first three bytes are skipped, and the length byte at index 3 is not used.
        var offset = 3;
        
        var commandHighByte = frameData[offset + 1];
        var commandLowByte = frameData[offset + 2];
        
        // Bytes 4 and 5 form a big-endian key; for example 0x02, 0x1A gives 0x021A.
        var commandId = (ushort)((commandHighByte << 8) | commandLowByte);
        
        // Everything after byte 6 becomes data, including the zero padding of a fixed frame.
        var paramLength = frameData.Length - 6;
        var data = new byte[paramLength];
        
        if (paramLength > 0)
        {
            Array.Copy(frameData, 6, data, 0, paramLength);
        }
        
        return new Message(commandId, data);
    }
}
