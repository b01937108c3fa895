using System;
using System.IO;

namespace MeltaFen.RimageBridge.Orders
{
    /// <summary>
    /// Turns a DTD file path into the absolute URI used as the SYSTEM
    /// identifier of an order document.
    /// </summary>
    public static class DtdPathUtility
    {
        public static string ToSystemUri(string path)
        {
            return new Uri(Path.GetFullPath(path)).AbsoluteUri;
        }
    }
}
