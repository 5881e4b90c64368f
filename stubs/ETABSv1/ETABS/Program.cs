// Stand-in for the ETABS 22 program (ETABS.exe), which cannot be had here. The ETABS 22 connector starts ETABS only
// when it finds ETABS.exe in the folder of the ETABS API (Etabs22ExportAdapter.ResolveInstallDirectory); the API
// stand-in (ETABSv1.dll, beside this program) runs the model in FemBeam's own process, so this program does nothing.
using System;

namespace ETABS
{
    public static class Program
    {
        public static void Main()
        {
            Console.WriteLine("ETABS 22 stand-in: the ETABS API stand-in (ETABSv1.dll) holds the model in the calling program.");
        }
    }
}
