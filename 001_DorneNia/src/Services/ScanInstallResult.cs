using System.Collections.Generic;
using System.IO.Compression;

namespace DorneNia.Services
{
    /// <summary>설치/갱신 단계별 결과 — UI 에서 체크리스트로 표시한다.</summary>
    internal sealed class ScanStep
    {
        /// <summary>
        /// A null detail is stored as "" so the checklist needs no null check.
        /// </summary>
        public ScanStep(string name, bool ok, string detail) { Name = name; Ok = ok; Detail = detail ?? ""; }
        public string Name { get; private set; }
        public bool Ok { get; private set; }
        public string Detail { get; private set; }
    }

    /// <summary>스캔 드라이버 버전 점검 결과.</summary>
    internal sealed class ScanUpdateInfo
    {
        public string InstalledVersion { get; set; }   // null = 미설치/버전파일 없음
        public string NewVersion { get; set; }
        public bool InstalledFileMissing { get; set; } // 버전파일은 있는데 INI 파일이 없음
        public string OldScanFolder { get; set; }      // J:\SCAN 에 남은 구버전 폴더
        public bool FolderOnly { get; set; }           // 폴더·파일만 있고 프린터 미등록
        public bool LegacyName { get; set; }
    }

    /// <summary>스캔 드라이버 설치 결과.</summary>
    internal sealed class ScanInstallResult
    {
        /// <summary>
        /// Steps is never null, so steps can be added straight away. Success and Error are left for
        /// the installer to set.
        /// </summary>
        public ScanInstallResult() { Steps = new List<ScanStep>(); }
        public List<ScanStep> Steps { get; private set; }
        public bool Success { get; set; }
        public string Error { get; set; }
    }
}
