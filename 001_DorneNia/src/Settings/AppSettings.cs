/*
 * Settings object saved through DataContract with explicit member orders. SetDefaults holds every
 * default value and runs both from the constructor and just before deserialization. A file that
 * lacks newer members therefore keeps their defaults, and values present in the file overwrite
 * them. Scan-server names and folders are computed properties without DataMember, so they are
 * never saved. DefaultErrorTips supplies the stock troubleshooting tips, which migration also
 * reuses.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace DorneNia.Settings
{
    // 디스크에 저장되는 DTO. 필드를 추가할 때는 반드시
    // [DataMember(Order = n)] 과 SchemaVersion 을 함께 관리합니다.
    // Order 가 고정이라 이 순서는 바꾸지 마세요.
    [DataContract]
    public sealed class AppSettings
    {
        public const string DefaultScanFolder = @"C:\Scan";
        /// <summary>
        /// Kept only so migration can recognize the old default folder and move it to
        /// DefaultScanFolder.
        /// </summary>
        public const string LegacyScanFolder = @"C:\School_Scan";

        public AppSettings()
        {
            SetDefaults();
        }

        // 예전 버전의 settings.json 에 새 필드가 없으면 생성자가 호출되지
        // 않으므로 기본값이 비어서 들어옵니다. 이 훅은 역직렬화 직전에
        // 호출되어 새 필드의 기본값을 미리 채우고, 파일에 있는 값만
        // 나중에 덮어씁니다.
        [OnDeserializing]
        private void OnDeserializing(StreamingContext context)
        {
            SetDefaults();
        }

        /// <summary>
        /// When a file omits this member, the value 5 from SetDefaults stays. Migration in
        /// SettingsService then treats the file as current.
        /// </summary>
        [DataMember(Order = 0)] public int SchemaVersion { get; set; }

        // ── 일반
        [DataMember(Order = 1)] public string ScanFolder { get; set; }

        // ── 스캔 서버
        [DataMember(Order = 22)] public int ScanServerPort { get; set; }
        /// <summary>
        /// A text range, 50000 to 50099 by default, which is 100 ports.
        /// </summary>
        [DataMember(Order = 23)] public string ScanPassivePorts { get; set; }

        // ── PA-Kit 스캔 서버
        //     서비스 이름·설치 폴더·방화벽 규칙 이름은 고정입니다.
        public string ScanServiceName => "LormeLio";
        /// <summary>
        /// Not a DataMember, so it is never read from or written to the settings file.
        /// </summary>
        public string ScanServerFolder => @"C:\ProgramData\DorneNia\ScanServer";
        public string ScanFirewallRuleName => "LormeLio";

        // ── 프린터 설치
        [DataMember(Order = 8)] public string PrefixIncoming { get; set; }
        [DataMember(Order = 9)] public string PrefixSmartInstall { get; set; }
        [DataMember(Order = 10)] public string OutputFolderName { get; set; }
        /// <summary>
        /// Serialization follows the Order values, not the order of declaration here.
        /// </summary>
        [DataMember(Order = 21)] public bool RegisterWithPrefix { get; set; }
        [DataMember(Order = 11)] public bool ForceSimplex { get; set; }

        /// <summary>
        /// DriverBackupService.IsVirtual reads these as case-insensitive substrings of printer
        /// names.
        /// </summary>
        [DataMember(Order = 12)] public List<string> ExcludeKeywords { get; set; }
        [DataMember(Order = 19)] public List<VendorLink> VendorLinks { get; set; }
        [DataMember(Order = 20)] public List<TipItem> ErrorTips { get; set; }

        // ── 업데이트 확인
        [DataMember(Order = 24)] public bool AutoUpdateCheck { get; set; }
        /// <summary>
        /// Stored as text and empty by default, meaning no value yet.
        /// </summary>
        [DataMember(Order = 25)] public string LastUpdateCheck { get; set; }
        [DataMember(Order = 26)] public string DeclinedVersion { get; set; }
        [DataMember(Order = 27)] public string DeclinedDate { get; set; }

        private void SetDefaults()
        {
            // A newly created settings object already carries the current schema version, so
            // migration skips it.
            SchemaVersion = 5;
            ScanFolder = DefaultScanFolder;
            ScanServerPort = 21;
            ScanPassivePorts = "50000-50099";
            PrefixIncoming = "[신규입고]";
            PrefixSmartInstall = "[스마트설치용]";
            OutputFolderName = "[단독설치]";
            RegisterWithPrefix = false;
            ForceSimplex = true;
            // A new list is made on each call, so separate instances never share the same
            // collection.
            ExcludeKeywords = new List<string> { "pdf", "fax", "onenote", "xps" };
            VendorLinks = new List<VendorLink>
            {
                new VendorLink("삼성 · PCL6", "https://www.samsung.com/sec/support/downloadcenter/"),
                new VendorLink("캐논 · UFR II", "https://svc.kr.canon/solution/solutionList"),
                new VendorLink("HP · 범용 PCL6", "https://support.hp.com/kr-ko/drivers/printers"),
                new VendorLink("신도리코 · PCL6", "https://www.sindoh.com/support/download"),
                new VendorLink("쿄세라 · PCL6", "https://www.kyoceradocumentsolutions.com/kr/download/index_ko.html"),
            };
            ErrorTips = DefaultErrorTips();
            AutoUpdateCheck = true;
            LastUpdateCheck = "";
            DeclinedVersion = "";
            DeclinedDate = "";
        }

        /// <summary>
        /// Returns a fresh list on each call, so callers can change it without affecting other
        /// settings.
        /// </summary>
        public static List<TipItem> DefaultErrorTips()
        {
            return new List<TipItem>
            {
                new TipItem("쿄세라 · HP 경로 오류",
                    "쿄세라 / HP 스캔 경로 오류 해결\n\n" +
                    "증상: 접속은 되었지만 스캔 파일이 들어오지 않습니다.\n\n" +
                    "해결: 경로에는 역슬래시(\\)를 사용하고, 빈 값이나 슬래시(/)는 피해 주세요. 일부 구형 모델은 \\1 경로가 필요할 수 있습니다."),
                new TipItem("캐논 · 제록스 연결 실패",
                    "캐논 / 후지제록스 연결 실패\n\n" +
                    "주소록의 Passive Mode(PASV) 옵션을 켜거나 꺼서 다시 시도해 보세요. 스캔 서버는 두 방식을 모두 지원하지만, 일부 기종이나 네트워크 장비는 한쪽 방식에서만 동작합니다."),
                new TipItem("삼성 구형 비밀번호 요구",
                    "삼성 구형 모델 비밀번호 요구\n\n" +
                    "스캔 서버는 아이디와 비밀번호를 확인하지 않습니다. 구형 모델이 빈 비밀번호를 거부하면 1111 또는 a처럼 아무 값이나 입력해 보세요."),
                new TipItem("스캔 파일이 안 들어옴",
                    "스캔 파일이 들어오지 않을 때\n\n" +
                    "1. [스캔 · 도구] 탭에서 스캔 서버가 '실행 중'인지 확인합니다.\n" +
                    "2. 복합기 주소록의 서버 주소가 [복합기 주소록 설정 방법]에 나오는 이 PC 주소와 같은지 확인합니다.\n" +
                    "3. 포트 21, 경로 \\ (역슬래시), 사용자 anonymous 인지 확인합니다.\n" +
                    "4. 그래도 안 되면 C:\\ProgramData\\DorneNia\\ScanServer\\logs 의 오늘 날짜 기록에 복합기 주소의 접속 기록이 있는지 확인합니다. 접속 기록이 없으면 네트워크나 방화벽 문제입니다.")
            };
        }
    }
}
