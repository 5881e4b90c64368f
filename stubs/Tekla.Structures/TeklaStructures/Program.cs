// Stand-in for the Tekla Structures 2026 program (TeklaStructures.exe), which cannot be had here. FemBeam's Tekla
// import and push-back attach only to a running process named TeklaStructures whose version names 2026
// (TeklaSessionDiscovery, the connector's TeklaProcessProbe): this program is that process, and does nothing else.
// Its open model and the user's picks are the Open API stand-in's model file (see ../Model/ModelFile.cs).
using System;
using System.Threading;

namespace TeklaStructures
{
    public static class Program
    {
        public static void Main()
        {
            Console.WriteLine("Tekla Structures 2026 stand-in (process " + Environment.ProcessId + ") runs until it is stopped (Ctrl+C).");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
