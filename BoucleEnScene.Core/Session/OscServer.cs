using System.Buffers.Binary;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;

namespace BoucleEnScene.Core.Session;

/// <summary>
/// Écoute UDP d'un port OSC : chaque message reçu (OSC 1.0, paquets <c>#bundle</c> compris) est
/// remis au rappel avec l'adresse de l'émetteur, l'adresse OSC et son premier nombre.
/// </summary>
public sealed class OscServer : IDisposable
{
    private readonly Socket _socket;
    private readonly Action<IPAddress, string, double> _onMessage;
    private volatile bool _disposed;

    /// <summary>
    /// Ouvre le port aussitôt ; lève une exception s'il est déjà pris ou que l'adresse n'est pas
    /// celle de cet ordinateur.
    /// </summary>
    public OscServer(IPEndPoint endpoint, Action<IPAddress, string, double> onMessage)
    {
        _onMessage = onMessage;
        _socket = new Socket(endpoint.AddressFamily, SocketType.Dgram, ProtocolType.Udp);
        try
        {
            _socket.Bind(endpoint);
        }
        catch
        {
            _socket.Dispose();
            throw;
        }
        Endpoint = (IPEndPoint)_socket.LocalEndPoint!;
        new Thread(Receive) { IsBackground = true, Name = "OSC " + Endpoint }.Start();
    }

    /// <summary>Adresse et port réellement ouverts.</summary>
    public IPEndPoint Endpoint { get; }

    /// <summary>Ferme le port, aussitôt libre pour une autre écoute.</summary>
    public void Dispose()
    {
        _disposed = true;
        _socket.Dispose();
    }

    /// <summary>Adresses IPv4 de cet ordinateur sur ses réseaux actifs, boucle locale exclue.</summary>
    public static IReadOnlyList<IPAddress> LocalAddresses()
    {
        try
        {
            return NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up
                            && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .SelectMany(n => n.GetIPProperties().UnicastAddresses)
                .Select(a => a.Address)
                .Where(a => a.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(a))
                .Distinct()
                .ToList();
        }
        catch (NetworkInformationException)
        {
            return [];
        }
    }

    private void Receive()
    {
        var buffer = new byte[65536];
        while (!_disposed)
        {
            EndPoint from = new IPEndPoint(
                Endpoint.AddressFamily == AddressFamily.InterNetworkV6 ? IPAddress.IPv6Any : IPAddress.Any, 0);
            int length;
            try
            {
                length = _socket.ReceiveFrom(buffer, ref from);
            }
            catch (ObjectDisposedException)
            {
                return;
            }
            catch (SocketException) when (_disposed)
            {
                return;
            }
            catch (SocketException)
            {
                // Une erreur passagère (ICMP d'un envoi précédent) n'arrête pas l'écoute.
                continue;
            }

            var sender = ((IPEndPoint)from).Address;
            try
            {
                Dispatch(buffer.AsSpan(0, length), sender, 0);
            }
            catch (Exception e)
            {
                // Un rappel fautif ne doit pas couper l'écoute des messages suivants.
                ErrorLog.Write("Message OSC de " + sender, e);
            }
        }
    }

    /// <summary>Remet un message, ou chaque élément d'un paquet <c>#bundle</c> ; un paquet mal formé est ignoré.</summary>
    private void Dispatch(ReadOnlySpan<byte> packet, IPAddress sender, int depth)
    {
        if (packet.Length == 0 || depth > 8)
            return;
        if (packet[0] == (byte)'#')
        {
            // "#bundle", puis l'étiquette de temps (8 octets, ignorée : tout est joué à réception),
            // puis des éléments précédés de leur taille.
            int position = 0;
            if (!ReadString(packet, ref position, out var tag) || tag != "#bundle")
                return;
            position += 8;
            while (position + 4 <= packet.Length)
            {
                int size = BinaryPrimitives.ReadInt32BigEndian(packet[position..]);
                position += 4;
                if (size < 0 || size > packet.Length - position)
                    return;
                Dispatch(packet.Slice(position, size), sender, depth + 1);
                position += size;
            }
            return;
        }
        if (TryParseMessage(packet, out var address, out var value) && !_disposed)
            _onMessage(sender, address, value);
    }

    /// <summary>
    /// Lit l'adresse et le premier nombre d'un message : i, f, d, h, ou T (1) et F (0). Un message
    /// sans nombre vaut 1, comme une impulsion.
    /// </summary>
    internal static bool TryParseMessage(ReadOnlySpan<byte> packet, out string address, out double value)
    {
        value = 1;
        int position = 0;
        if (!ReadString(packet, ref position, out address) || address.Length == 0 || address[0] != '/')
            return false;
        // OSC 1.0 admet un message sans étiquettes de type : il n'a alors aucun argument lisible.
        if (position >= packet.Length)
            return true;
        if (!ReadString(packet, ref position, out var tags) || tags.Length == 0 || tags[0] != ',')
            return false;

        foreach (char tag in tags.AsSpan(1))
        {
            switch (tag)
            {
                case 'i':
                    if (position + 4 > packet.Length) return false;
                    value = BinaryPrimitives.ReadInt32BigEndian(packet[position..]);
                    return true;
                case 'f':
                    if (position + 4 > packet.Length) return false;
                    value = BinaryPrimitives.ReadSingleBigEndian(packet[position..]);
                    return true;
                case 'd':
                    if (position + 8 > packet.Length) return false;
                    value = BinaryPrimitives.ReadDoubleBigEndian(packet[position..]);
                    return true;
                case 'h':
                    if (position + 8 > packet.Length) return false;
                    value = BinaryPrimitives.ReadInt64BigEndian(packet[position..]);
                    return true;
                case 'T':
                    value = 1;
                    return true;
                case 'F':
                    value = 0;
                    return true;
                // Les arguments qui ne sont pas des nombres sont sautés.
                case 's' or 'S':
                    if (!ReadString(packet, ref position, out _)) return false;
                    break;
                case 'b':
                    if (position + 4 > packet.Length) return false;
                    int size = BinaryPrimitives.ReadInt32BigEndian(packet[position..]);
                    if (size < 0 || size > packet.Length - position - 4) return false;
                    position += 4 + Padded(size);
                    break;
                case 't':
                    position += 8;
                    break;
                case 'c' or 'r' or 'm':
                    position += 4;
                    break;
                case 'N' or 'I' or '[' or ']':
                    break;
                default:
                    // Un type inconnu a une taille inconnue : la suite ne peut pas être lue.
                    return true;
            }
        }
        return true;
    }

    /// <summary>Lit une chaîne OSC : ASCII terminé par un zéro, complété à un multiple de 4 octets.</summary>
    private static bool ReadString(ReadOnlySpan<byte> packet, ref int position, out string text)
    {
        text = "";
        if (position >= packet.Length)
            return false;
        int end = packet[position..].IndexOf((byte)0);
        if (end < 0)
            return false;
        text = Encoding.UTF8.GetString(packet.Slice(position, end));
        position += Padded(end + 1);
        return position <= packet.Length;
    }

    private static int Padded(int length) => (length + 3) & ~3;
}
