/*
 * Base for the XML translators: subclasses supply string-level Read and Write, and the byte
 * variants convert through UTF-8, while CanRead and CanWrite tell callers which direction a
 * translator supports.
 */
using System.Text;

namespace X2Sdk.Translators;

public abstract class XmlTranslator<T>
{
    private readonly Encoding utf8 = Encoding.UTF8;

    public abstract bool CanRead { get; }
    public abstract bool CanWrite { get; }

    public abstract T Read(string xml);

    public T ReadBytes(byte[] xml)
        => Read(utf8.GetString(xml));

    public abstract string Write(T obj);

    public byte[] WriteBytes(T obj)
        => utf8.GetBytes(Write(obj));

    // Float and double encoding makes sure we always use a "." decimalseparator during translation.
    protected string DoubleToString(double value) => value.ToString(System.Globalization.CultureInfo.InvariantCulture);
    protected double StringToDouble(string value) => double.Parse(value, System.Globalization.CultureInfo.InvariantCulture);
}
