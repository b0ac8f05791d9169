using System.Collections.Generic;
using System.Net.Sockets;
using DorneNia.Core;

namespace DorneNia.Services
{
    internal sealed class InstalledPrinterInfo
    {
        public string Name { get; set; }
        public string Address { get; set; }
        public string Driver { get; set; }
    }

    internal sealed class ScanResult
    {
        public ScanResult() { Printers = new List<InstalledPrinterInfo>(); Success = true; ErrorMessage = ""; }
        public List<InstalledPrinterInfo> Printers { get; private set; }
        public bool Success { get; set; }
        public string ErrorMessage { get; set; }
    }

    internal sealed class BackupResult
    {
        public bool Success { get; set; }
        public string Message { get; set; }
        public string ZipPath { get; set; }
        public int SkippedFiles { get; set; }
    }
}
