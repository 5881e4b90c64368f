// Stand-in for ZennoDor's FemBeam licence server: see LicenseServerHost.
// Usage: dotnet run --project stubs/LicenseServer [port]   (default 5088, the client's localhost default)
using System.Globalization;

namespace LicenseServer
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0], CultureInfo.InvariantCulture) : 5088;
            LicenseServerHost.Build(port).Run();
        }
    }
}
