// Stands in for the licence server (the Keygen API): runs RefusingLicenseServer by hand,
// `mono LicenseServer.exe <port>`, until the process is stopped (Ctrl+C).

using System;
using System.Threading;

namespace LicenseServer
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 1 || !int.TryParse(args[0], out int port) || port < 1 || port > 65535)
            {
                Console.Error.WriteLine("Usage: mono LicenseServer.exe <port>");
                return 2;
            }

            var server = new RefusingLicenseServer(port);
            server.Start();
            Console.WriteLine("License server stand-in refusing every key. Set SOLLETRO_LICENSE_KEYGEN_API_BASE_URL=" + server.ApiBaseUrl);
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
