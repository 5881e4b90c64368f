// Stand-in for the CSI ETABS 22 API (ETABSv1.dll), which ships only with ETABS: finds or starts an ETABS instance. The stand-in's ETABS instances live in this process: an
// instance started (ApplicationStart) keeps running until ApplicationExit, and GetObject attaches to the newest running one.
using System;
using System.Collections.Generic;

namespace ETABSv1
{
    public sealed class Helper : cHelper
    {
        internal const string ProgId = "CSI.ETABS.API.ETABSObject";

        private static readonly List<cOAPI> Running = new List<cOAPI>();

        /// <summary>
        /// With no instance running this gives null, where the ETABS helper throws.
        /// </summary>
        public cOAPI GetObject(string typeName)
        {
            if (!string.Equals(typeName, ProgId, StringComparison.OrdinalIgnoreCase)) return null;
            lock (Running)
            {
                return Running.Count == 0 ? null : Running[Running.Count - 1];
            }
        }

        public cOAPI CreateObject(string fullPath)
        {
            return string.IsNullOrWhiteSpace(fullPath) ? null : new cOAPI(fullPath);
        }

        public cOAPI CreateObjectProgID(string progID)
        {
            return string.Equals(progID, ProgId, StringComparison.OrdinalIgnoreCase) ? new cOAPI(null) : null;
        }

        internal static void Started(cOAPI instance)
        {
            lock (Running)
            {
                if (!Running.Contains(instance)) Running.Add(instance);
            }
        }

        internal static void Exited(cOAPI instance)
        {
            lock (Running)
            {
                Running.Remove(instance);
            }
        }
    }
}
