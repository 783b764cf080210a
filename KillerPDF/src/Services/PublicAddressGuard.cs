using System.Net;
using System.Net.Http;
using System.Net.Sockets;

namespace KillerPDF.Services;

internal static class PublicAddressGuard
{
    /// <summary>
    /// A connect callback, not a check of the host string: a name can resolve to a
    /// private address, and this also covers redirects.
    /// </summary>
    internal static SocketsHttpHandler CreateHandler()
    {
        return new SocketsHttpHandler
        {
            UseProxy = false,
            ConnectCallback = async (context, cancel) =>
            {
                IPAddress[] addresses = await Dns.GetHostAddressesAsync(
                    context.DnsEndPoint.Host,
                    cancel).ConfigureAwait(false);
                IPAddress address = addresses.FirstOrDefault(IsPublic)
                                     ?? throw new HttpRequestException(
                                         "The download address is not on the public internet.");
                var socket = new Socket(address.AddressFamily, SocketType.Stream, ProtocolType.Tcp)
                {
                    NoDelay = true
                };
                try
                {
                    await socket.ConnectAsync(address, context.DnsEndPoint.Port, cancel)
                        .ConfigureAwait(false);
                    return new NetworkStream(socket, ownsSocket: true);
                }
                catch
                {
                    socket.Dispose();
                    throw;
                }
            }
        };
    }

    /// <summary>
    /// Anything that could sit on a private network. Loopback first, and addresses
    /// embedded in IPv6 wrappers as well; documentation and benchmarking ranges
    /// are refused too.
    /// </summary>
    internal static bool IsPublic(IPAddress address)
    {
        if (address.IsIPv4MappedToIPv6) address = address.MapToIPv4();
        if (IPAddress.IsLoopback(address)) return false;
        if (address.AddressFamily == AddressFamily.InterNetwork)
        {
            var b = address.GetAddressBytes();
            return !(b[0] == 0 || b[0] == 10 || b[0] == 127 || b[0] >= 224
                || (b[0] == 100 && b[1] >= 64 && b[1] <= 127)
                || (b[0] == 169 && b[1] == 254)
                || (b[0] == 172 && b[1] >= 16 && b[1] <= 31)
                || (b[0] == 192 && b[1] == 168)
                || (b[0] == 192 && b[1] == 0 && (b[2] == 0 || b[2] == 2))
                || (b[0] == 198 && b[1] == 51 && b[2] == 100)
                || (b[0] == 203 && b[1] == 0 && b[2] == 113)
                || (b[0] == 198 && (b[1] == 18 || b[1] == 19)));
        }

        if (address.AddressFamily == AddressFamily.InterNetworkV6)
        {
            IPAddress? embedded = EmbeddedIPv4(address);
            if (embedded is not null) return IsPublic(embedded);
        }

        if (address.AddressFamily != AddressFamily.InterNetworkV6) return false;
        if (address.IsIPv6LinkLocal || address.IsIPv6SiteLocal
            || address.IsIPv6Multicast || address.Equals(IPAddress.IPv6None)
            || address.Equals(IPAddress.IPv6Any)) return false;
        // Unique-local, fc00::/7.
        return (address.GetAddressBytes()[0] & 0xFE) != 0xFC;
    }

    private static IPAddress? EmbeddedIPv4(IPAddress address)
    {
        var bytes = address.GetAddressBytes();
        if (bytes[0] == 0 && bytes[1] == 100 && bytes[2] == 255 && bytes[3] == 155
            && bytes.AsSpan(4, 8).IndexOfAnyExcept((byte)0) < 0)
        {
            return new IPAddress(bytes.AsSpan(12, 4));
        }

        if (bytes[0] == 0 && bytes[1] == 100 && bytes[2] == 255 && bytes[3] == 155
            && bytes[4] == 0 && bytes[5] == 1)
        {
            return IPAddress.Any;
        }
        if (bytes[0] == 0x20 && bytes[1] == 0x02)
        {
            return new IPAddress(bytes.AsSpan(2, 4));
        }
        if (bytes.AsSpan(0, 12).IndexOfAnyExcept((byte)0) >= 0
            || address.Equals(IPAddress.IPv6Any)
            || address.Equals(IPAddress.IPv6Loopback))
        {
            return null;
        }
        return new IPAddress(bytes.AsSpan(12, 4));
    }
}
