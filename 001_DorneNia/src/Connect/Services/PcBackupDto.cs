/*
 * Carries the outcome of a PC backup: success flag, message, file path, PC name, plus
 * adapter-setting and Wi-Fi profile lists.
 */
using System.Collections.Generic;

namespace DorneNia.Connect.Services
{
    // PC 백업 결과.
    public sealed class PcBackupResult
    {
        public bool Success;
        public string Message = "";
        public string FilePath = "";
        public string PcName = "";
        public List<string> Adapters = new List<string>();   // 어댑터 설정.
        public List<string> Wifi = new List<string>();       // 와이파이 프로필.
    }
}
