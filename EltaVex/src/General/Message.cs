/*
 * Holds a non-null key and payload; Matches compares keys only, calling Equals on the other
 * message's key, so payloads never affect a match.
 */
namespace EltaVex.General;

public class Message
{
    public object Key { get; set; }
    public byte[] Data { get; set; }

    public Message(object key, byte[] data)
    {
        Key = key ?? throw new ArgumentNullException(nameof(key));
        Data = data ?? throw new ArgumentNullException(nameof(data));
    }

    public virtual bool Matches(Message message)
    {
        if (message == null)
            return false;
        
        // Key types must agree: a boxed ushort 5 never equals an int 5.
        return message.Key.Equals(Key);
    }

    public override string ToString()
    {
        return $"Message: Key={Key}, DataLength={Data.Length}";
    }
}
