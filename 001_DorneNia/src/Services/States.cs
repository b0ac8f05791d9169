namespace DorneNia.Services
{
    /// <summary>시스템 점검 항목의 수준.</summary>
    public enum CheckLevel { Ok, Warn, Error }

    /// <summary>드라이버 폴더 1개 추가 결과.</summary>
    internal enum ImportOutcome { Added, Duplicate, InvalidSource, CopyFailed }

    /// <summary>스캔 서버 서비스 상태.</summary>
    internal enum ScanServerState { NotInstalled, Running, Stopped, Pending }
}
