/*
 * Turns Bu command ids into readable names, and the ushort overload casts its argument and reuses
 * the enum switch.
 */
namespace EltaVex.Hid;

public static class BuCommandHelper
{
    public static string GetCommandName(BuCommandIds cmdId)
    {
        // Each arm returns the member's own name; any value without an arm, including unlisted
        // numbers cast from a ushort, yields "Unknown".
        return cmdId switch
        {
            BuCommandIds.GetVersion => "GetVersion",
            BuCommandIds.ReadFile => "ReadFile",
            BuCommandIds.StartOfFile => "StartOfFile",
            BuCommandIds.FileData => "FileData",
            BuCommandIds.EndOfFile => "EndOfFile",
            BuCommandIds.OpenWrite => "OpenWrite",
            BuCommandIds.WriteNext => "WriteNext",
            BuCommandIds.CloseFile => "CloseFile",
            BuCommandIds.HostReady => "HostReady",
            BuCommandIds.DeviceReady => "DeviceReady",
            BuCommandIds.AsyncStartOfFile => "AsyncStartOfFile",
            BuCommandIds.AsyncFileData => "AsyncFileData",
            BuCommandIds.AsyncEndOfFile => "AsyncEndOfFile",
            BuCommandIds.ProbeMode => "ProbeMode",
            BuCommandIds.MuteAsyncFiles => "MuteAsyncFiles",
            BuCommandIds.SetAck => "SetAck",
            BuCommandIds.DebugMessage => "DebugMessage",
            BuCommandIds.Ack => "Ack",
            BuCommandIds.Ping => "Ping",
            BuCommandIds.Pong => "Pong",
            BuCommandIds.LinkedOther => "LinkedOther",
            BuCommandIds.SetAccessMode => "SetAccessMode",
            BuCommandIds.TryAgain => "TryAgain",
            _ => "Unknown"
        };
    }

    public static string GetCommandName(ushort cmdId)
    {
        // Casting an arbitrary ushort to the enum does not throw, so every input reaches the
        // switch and gets some name back.
        return GetCommandName((BuCommandIds)cmdId);
    }
}
