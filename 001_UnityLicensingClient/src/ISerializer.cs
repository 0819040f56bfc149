/*
 * Converts messages to and from bytes. Version and Encoding are settable, so one implementation
 * can follow a negotiated version.
 */
using System.Text;

namespace Unity.Licensing.Client
{
    public interface ISerializer
    {
        byte[] Serialize<T>(T obj);
        object Deserialize(byte[] bytes, int index, int length);

        string Version { get; set; }
        Encoding Encoding { get; set; }
    }
}
