/*
 * Decides whether an HTTP request came from the machine itself. IsLocalMachine collects the
 * unicast addresses of interfaces that are up and passes them, with the remote address, to
 * IsLocalMachineAddress, which accepts a loopback address or any match.
 */
using System.Net;
using System.Net.NetworkInformation;

namespace DatabaseMonitor.Api;

public static class LocalRequestPolicy
{
    public static bool IsLocalMachine(HttpContext context)
    {
        var localAddresses = new List<IPAddress>();
        var gateways = new List<IPAddress>();

        // If listing interfaces throws NetworkInformationException, only loopback and the
        // addresses gathered so far count as local.
        try
        {
            foreach (var adapter in NetworkInterface.GetAllNetworkInterfaces()
                         .Where(item => item.OperationalStatus == OperationalStatus.Up))
            {
                var properties = adapter.GetIPProperties();
                localAddresses.AddRange(properties.UnicastAddresses.Select(item => item.Address));
                gateways.AddRange(properties.GatewayAddresses.Select(item => item.Address));
            }
        }
        catch (NetworkInformationException)
        {
        }

        return IsLocalMachineAddress(context.Connection.RemoteIpAddress, localAddresses, gateways);
    }

    public static bool IsLocalMachineAddress(
        IPAddress? remoteAddress,
        IEnumerable<IPAddress> localAddresses,
        IEnumerable<IPAddress> gateways)
    {
        if (remoteAddress is null)
        {
            return false;
        }

        var remote = Normalize(remoteAddress);
        if (IPAddress.IsLoopback(remote))
        {
            return true;
        }

        return localAddresses
            .Select(Normalize)
            .Any(candidate => candidate.Equals(remote));
    }

    private static IPAddress Normalize(IPAddress address)
    {
        return address.IsIPv4MappedToIPv6 ? address.MapToIPv4() : address;
    }
}
