namespace DorneNia.Models
{
    /// <summary>보관함 항목의 원본 형태.</summary>
    public enum SourceKind { Folder, Zip }

    /// <summary>이 PC 의 설치 현황과 비교한 결과.</summary>
    public enum InstallState { NotInstalled, Installed, AddressConflict }

    /// <summary>통신 상태 진단(ping) 결과.</summary>
    public enum CommState { Unknown, Local, Online, Offline }

    /// <summary>드라이버 백업 상태.</summary>
    public enum BackupState { Waiting, Zip, Folder, Virtual }
}
