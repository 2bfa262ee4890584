/*
 * Turns a free-form address string into an http Uri with a port, dropping any scheme prefix. When
 * parts are missing or invalid it falls back to the loopback address and the fixed port. Instance
 * properties hold the address and default port that Uri passes to Parse, and Default is a shared
 * instance.
 */
using System;
using System.Linq;

namespace Dravario.DAQ.Client;

public class ClientUriParser
{
    public int DefaultPort { get; set; } = FallbackPort;
    public string Address { get; set; } = FallbackAddress;

    private const int FallbackPort = 10032;
    private const string FallbackAddress = "127.0.0.1";

    public Uri Uri => Parse(Address, DefaultPort);

    public static Uri Parse(string address, int defaultPort)
    {
        string dataAddress = address;

        if (dataAddress.Contains("://"))
        {
            var prts = dataAddress.Split("://");
            if (prts.Length == 2 && prts[1].Length > 0)
            {
                dataAddress = prts[1];
            }
            else
            {
                dataAddress = FallbackAddress;
            }
        }

        int defPort = FallbackPort;

        // Ports outside 1..64999 are ignored, so 0 or 70000 leaves the fixed port.
        if (0 < defaultPort && defaultPort < 65000)
        {
            defPort = defaultPort;
        }

        if (dataAddress.Contains(':'))
        {
            var prts = dataAddress.Split(':');
            // Only an address with exactly one colon is split, so an IPv6 literal passes through
            // whole and takes defPort.
            if (prts.Length == 2)
            {
                dataAddress = prts[0];

                if (int.TryParse(prts[1], out int port))
                {
                    if (0 < port && port < 65000)
                    {
                        defPort = port;
                    }
                }
            }
        }

        Uri uriOut;

        // If the combined string is not a valid Uri, the loopback address is used with the chosen
        // port.
        try
        {
            uriOut = new Uri($"http://{dataAddress}:{defPort}");
        }
        catch
        {
            uriOut = new Uri($"http://{FallbackAddress}:{defPort}");
        }

        return uriOut;
    }

    public static ClientUriParser Default = new();
}
