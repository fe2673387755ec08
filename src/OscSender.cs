/*
 * Builds each OSC message as a byte list (padded address, type tag, big-endian argument) and sends
 * it from one shared unbound UDP socket. Retarget changes the host and port for the next Send,
 * since the host is resolved anew on every call.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace TouchBridge;

// Sends one OSC 1.0 message per call over UDP to Resolume's OSC input.
public sealed class OscSender : IDisposable
{
    private readonly UdpClient _udp = new();
    private string _host;
    private int _port;

    public OscSender(string host, int port)
    {
        _host = host;
        _port = port;
    }

    public void Retarget(string host, int port)
    {
        _host = host;
        _port = port;
    }

    // Null on success, otherwise the error text; nothing throws out of here.
    public string? Send(string address, OscArgType type, float value)
    {
        try
        {
            var message = new List<byte>();
            AddString(message, address);
            switch (type)
            {
                case OscArgType.Int:
                    AddString(message, ",i");
                    // Int arguments are rounded with Math.Round, which rounds halves to even: 2.5
                    // sends 2 and 3.5 sends 4.
                    AddBigEndian(message, BitConverter.GetBytes((int)Math.Round(value)));
                    break;
                case OscArgType.Float:
                    AddString(message, ",f");
                    AddBigEndian(message, BitConverter.GetBytes(value));
                    break;
                default:
                    // Any other argument type sends the bare type tag "," with no argument bytes.
                    AddString(message, ",");
                    break;
            }

            // Names resolve to their first IPv4 address; a name with none throws, and the catch
            // turns that into the returned error text.
            if (!IPAddress.TryParse(_host, out var ip))
                ip = Dns.GetHostAddresses(_host).First(a => a.AddressFamily == AddressFamily.InterNetwork);
            _udp.Send(message.ToArray(), message.Count, new IPEndPoint(ip, _port));
            return null;
        }
        catch (Exception ex)
        {
            return ex.Message;
        }
    }

    // NUL-terminated, padded with NULs to a multiple of 4 bytes.
    private static void AddString(List<byte> message, string text)
    {
        message.AddRange(Encoding.ASCII.GetBytes(text));
        // The do-while always adds at least one NUL: "/a" (2 bytes) grows to 4, and "/abc" (4
        // bytes) grows to 8.
        do message.Add(0); while (message.Count % 4 != 0);
    }

    private static void AddBigEndian(List<byte> message, byte[] bytes)
    {
        // OSC numbers are big-endian, so on little-endian machines the bytes are reversed.
        if (BitConverter.IsLittleEndian) Array.Reverse(bytes);
        message.AddRange(bytes);
    }

    public void Dispose() => _udp.Dispose();
}
