/*
 * Result of a printer removal: removed flag, driver state text and error.
 */
using DorneNia.Core;

namespace DorneNia.Services
{
    internal sealed class UninstallResult
    {
        public bool PrinterRemoved { get; set; }
        public string DriverState { get; set; }
        public string Error { get; set; }
    }
}
