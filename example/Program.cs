// An example host: does the host process's part for HotBinServiceObj with the stand-ins from
// stubs/. Its media store is the folder "store" and its settings come from the registry (under
// Mono, the folder that MONO_REGISTRY_PATH names).
using System;

using GrassValley.Mseries.AppServer;
using GrassValley.Mseries.TransferQueue;

namespace HotBinExample
{
    public static class Program
    {
        public static void Main()
        {
            const string storeFolder = "store";
            HotBinServiceObj.HotBinServiceObj hotBin =
                new HotBinServiceObj.HotBinServiceObj(new LocalAppServer(storeFolder), new LocalXfrQueue(storeFolder));

            Console.WriteLine("HotBin is watching its drop folder. Press Enter to stop.");
            Console.ReadLine();
            hotBin.StopImportMonitor();
        }
    }
}
