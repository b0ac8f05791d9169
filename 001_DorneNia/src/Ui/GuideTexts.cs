/*
 * Holds the Korean user manual and the driver-selection guide as constants, and builds the manual
 * window from them. ManualWindow creates a TextViewWindow with the manual body, adds a homepage
 * link row, then adds collapsible license sections whose full texts are read from resources
 * embedded in the assembly. Both resource readers return an empty string when the resource is
 * missing or reading fails, so the window can still be built.
 */
using System;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;

namespace DorneNia.Ui
{
   /// <summary>
   /// Each title constant pairs with a summary constant. ManualWindow passes them together as the
   /// header and short line of a fold.
   /// </summary>
   internal static class GuideTexts
   {
      public const string ManualTitle = "사용 설명서";
      public const string RuleTitle = "드라이버 선택 가이드";

      public const string FontLicenseTitle = "글꼴 라이선스";
      public const string FontLicenseSummary = "이 프로그램은 Pretendard 글꼴(SIL Open Font License 1.1)을 사용합니다.";

      public const string IconLicenseTitle = "아이콘 라이선스";
      public const string IconLicenseSummary = "아이콘: Lucide (ISC License), 일부는 Feather (MIT License)를 바탕으로 고쳐 씀";

      /// <summary>
      /// Verbatim string, so backslashes in paths such as Device_Lib\[설정·기록] stay as written and
      /// the line breaks are part of the text. Every line starts with a '# ', '- ' or '! ' prefix,
      /// and TextViewWindow receives the text unchanged.
      /// </summary>
      public const string Manual = @"# 한눈에 보기
- [PC 세팅] IP 주소 · PC 이름 · Wi-Fi를 바꾸고, 연결 안 된 장치를 정리합니다. (프로그램을 켜면 처음 뜨는 화면)
- [프린터 관리] 보관함의 드라이버로 프린터를 설치하고, 설치 CMD 파일을 만듭니다.
- [드라이버 보관] 드라이버를 보관함에 추가하거나, 이 PC에 설치된 드라이버를 ZIP으로 백업합니다.
- [스캔 · 도구] 스캔 서버를 설치하고, 복합기 주소록 설정 방법과 오류 해결 방법을 봅니다.
! 보관함은 프로그램 옆의 Device_Lib 폴더입니다. 드라이버 폴더나 ZIP마다 info.txt(IP 주소·드라이버 모델·부서)가 함께 들어 있습니다.

# 0. PC 세팅 (처음 화면)
- 프로그램을 켜면 PC 세팅 화면이 먼저 뜹니다. 오른쪽 위 [프린터 관리]를 누르면 창이 넓어지며 이 화면으로 바뀌고, 이 화면 위쪽 [PC 세팅]을 누르면 다시 줄어듭니다. 입력하던 내용은 그대로 남습니다.
- [IP · PC 이름] 탭: 네트워크 프리셋을 고르고 IP 주소 끝자리와 PC 이름을 입력한 뒤 [IP · PC 이름 적용]을 누릅니다. 적용 전에 바뀔 내용을 한 번 더 보여 줍니다.
- 프리셋은 옆의 ＋(새로 만들기), 연필(수정), 휴지통(삭제) 버튼으로 관리합니다. 프리셋에는 IP 앞자리 · 서브넷 마스크 · 게이트웨이 · DNS가 들어갑니다.
- 자동 IP로 바꾸려면 프리셋 목록에서 '자동 IP (DHCP)'를 고르고 [IP · PC 이름 적용]을 누릅니다. (IP 주소·DNS 모두 자동)
- IP를 바꿀 때마다 바로 전 설정을 이 PC에 보관합니다. 잘못 바꿨으면 유선 랜카드 옆 되돌리기(↶) 버튼으로 바로 전 설정으로 돌아갑니다. 한 번 더 누르면 다시 원래대로 바뀝니다.
- PC 이름은 재부팅해야 바뀝니다. 적용이 끝나면 바로 재부팅할지 묻습니다.
- PC 세팅 화면 오른쪽 위의 디스켓 모양 버튼 = PC 세팅 백업. 지금 PC 이름 · 유선 IP · 저장된 Wi-Fi를 복원 CMD 파일 하나로 만듭니다. (USB의 Device_Lib\[PC 세팅 백업])
- 되돌릴 때는 그 CMD 파일을 그 PC에서 더블클릭합니다. 관리자 권한을 요청하고, 백업 내용을 보여 준 뒤 Y를 누르면 되돌립니다. (PC 이름은 재부팅 후 적용)
! 백업 파일에는 Wi-Fi 비밀번호가 그대로 들어 있습니다. 아무에게나 주지 마세요.
- [Wi-Fi] 탭: Wi-Fi 이름을 고르고 암호를 입력한 뒤 [Wi-Fi 연결]을 누릅니다. 다음부터는 자동으로 연결됩니다.
- [장치 정리] 탭: PC 복제나 랜카드 교체 뒤 남은 '연결 안 된 장치'를 보여 줍니다. [모두 삭제]로 한 번에 지우거나, Ctrl·Shift로 골라서 지웁니다.
! 'IP 주소가 다른 어댑터에 이미 할당되어 있습니다' 경고가 뜨면 [장치 정리]를 먼저 실행한 뒤 다시 적용하세요.
! 새 PC는 [PC 세팅] → 재부팅 → [프린터 관리] 순서가 편합니다. 프리셋과 Wi-Fi 정보는 Device_Lib\[설정·기록]\PC_Settings.ini 에 저장됩니다.

# 1. 드라이버 준비
- 새 드라이버: [드라이버 보관] 탭에서 [드라이버 폴더 추가] 또는 [드라이버 ZIP 추가]를 누릅니다.
- 이미 이 PC에 설치된 프린터: [드라이버 스캔] → 체크 → [선택 드라이버 백업]을 누르면 ZIP으로 보관됩니다.
- 추가한 뒤 [프린터 관리] 목록에서 더블클릭해 IP 주소와 드라이버 모델을 입력합니다.
! IP 주소가 없거나(0.0.0.0) 드라이버 모델이 '알 수 없음'이면 설치와 CMD 만들기에서 제외됩니다. USB 프린터는 IP 주소 칸에 USB001처럼 포트 이름을 입력합니다.

# 2. 프린터 설치
- 검색창에 프린터명, IP 주소, 드라이버, 부서·태그 중 아무거나 입력해 찾습니다.
- [내 네트워크만 보기]는 이 PC와 같은 대역(예: 192.168.1.*)의 프린터만 보여 줍니다.
- 설치할 프린터를 체크하고 [선택 프린터 설치]를 누릅니다. [미설치 프린터 선택]으로 한 번에 체크할 수 있습니다.
- 무소음 설치: 설치 완료 창만 띄우지 않습니다. 재설치·IP 주소 중복 확인과 오류 안내는 항상 표시됩니다.
- 설치 후 테스트 인쇄: 설치가 끝나면 Windows 테스트 페이지를 인쇄합니다.

# 3. 설치 CMD 만들기 (다른 PC용)
- 이 프로그램이 없는 PC에서 더블클릭만으로 설치할 수 있는 파일을 만듭니다.
- [프린터 관리] 또는 [드라이버 보관] 탭에서 체크하고 [설치 CMD 만들기]를 누릅니다. 우클릭 메뉴로 한 대만 만들 수도 있습니다.
- 2대 이상이면 확인 창에서 목록을 확인하고 '하나의 일괄 설치 파일' 또는 '프린터별 파일'을 고릅니다.
- 일괄 설치 파일은 실행하면 목록을 보여 주고 5초 뒤 자동으로 시작합니다. (Enter 바로 시작, Esc 취소)
! 만든 파일은 Device_Lib\[단독설치] 폴더에 저장됩니다. 메모장으로 열면 설치 내용을 확인할 수 있습니다.

# 4. 스캔 서버
- [스캔 · 도구] 탭의 [스캔 서버 설치·시작]을 한 번 누르면 끝납니다. 따로 받을 프로그램은 없습니다.
- 스캔 서버는 Windows 서비스로 실행되어 창이 없고, PC를 켜면 로그인하지 않아도 자동으로 시작합니다.
- 받은 파일은 받는 폴더(기본 C:\Scan)에 저장되고, 바탕화면의 '스캔 받은 파일' 바로 가기로 열 수 있습니다. (이 PC의 모든 사용자 바탕화면에 보임)
- 프로그램을 새 버전으로 바꾼 뒤 [프린터 관리] 화면을 열면, 설치된 스캔 서버가 오래된 경우 바꿀지 묻습니다. 나중에 바꾸려면 [스캔 서버 설치·시작]을 누릅니다.
- 예전에 쓰던 Baby FTP가 있으면 설치할 때 자동으로 정리합니다.
- 잠시 멈추려면 [중지], 다시 켜려면 [시작]을 누릅니다. 더 이상 쓰지 않으면 [스캔 서버 제거]를 누릅니다.
- 복합기 쪽 설정은 [복합기 주소록 설정 방법]을 참고합니다.

# 5. 문제가 생겼을 때
- 인쇄가 안 되면 먼저 [통신 진단]으로 프린터가 응답하는지 확인합니다.
- 인쇄 대기 문서가 멈춰 있으면 [인쇄 대기열 복구]를 누릅니다. 프린터와 드라이버는 그대로 유지됩니다.
- 같은 프린터가 '(복사 1)'처럼 여러 개 생겼으면 [중복 프린터 정리]를 누릅니다.
- [스캔 · 도구] 탭의 [점검 실행]으로 관리자 권한, 스풀러, PowerShell 상태를 확인할 수 있습니다.
! [인쇄 시스템 초기화]는 설치된 프린터를 모두 지우는 마지막 수단입니다. (Windows 기본 가상 프린터와 드라이버는 유지)

# 6. 업데이트
- 프로그램을 켤 때마다 새 버전을 확인합니다(PC 세팅 화면에서도). [나중에]를 누르면 그 버전은 그날 다시 묻지 않습니다.
- 새 버전이 있으면 [지금 업데이트]를 누르면 새 파일로 바꾼 뒤 다시 시작합니다.
- 설정과 드라이버 보관함(Device_Lib)은 그대로이고, 예전 파일은 '이름.old.exe'로 남습니다. 문제가 있으면 그 파일을 실행하면 됩니다.
- [프린터 관리] 화면 제목 옆 버전 칩을 누르면 바로 확인하고, 자동 확인을 켜거나 끌 수 있습니다.
- 화면 오른쪽 위 집 모양 버튼을 누르면 PA-Kit 홈페이지(torlenix.example)가 기본 브라우저로 열립니다. 물음표 버튼은 이 사용 설명서입니다.
! 인터넷이 막힌 PC에서는 확인하지 않고 넘어갑니다. 새 버전은 torlenix.example 에서 직접 받을 수 있습니다.

# 목록 조작
- 더블클릭: 정보 수정
- 우클릭: 정보 수정, 보관 위치 열기, 기본 프린터로 지정, 테스트 페이지 인쇄, 컬러 테스트 페이지 열기, 설치 CMD 만들기, 인쇄 대기열 비우기, 프린터·드라이버 삭제
- 머리글 클릭: 정렬 (다시 누르면 반대 순서)

# 화면 읽는 법
- 설치 상태: 설치됨(초록) · 미설치(회색) · IP 주소 중복(빨강, 같은 주소를 다른 이름의 프린터가 쓰는 중)
- 통신: [통신 진단] 결과 · 온라인 · 오프라인 · 로컬(IP 주소 없음)
- 상태 줄: 작업 중에는 도는 표시와 경과 시간이 나타납니다. 한 번에 한 작업만 실행됩니다.
- 설정과 기록: Device_Lib\[설정·기록] 폴더에 settings.json 과 logs(날짜별 기록 log_날짜.txt, 30일 보관)가 있습니다.
- 들고 다니기: 실행 파일 하나와 Device_Lib 폴더만 USB에 넣으면 됩니다. 스캔 서버도 실행 파일 안에 들어 있습니다.

# 저작권
- PA-Kit  © 2026 torlenix. All rights reserved.
- 무료로 사용할 수 있습니다. 저작권자의 허락 없이 수정 · 재배포 · 판매할 수 없습니다.
- 새 버전은 아래 홈페이지에서 받을 수 있습니다.";

      /// <summary>
      /// Returns the window without showing it. The font fold is added even when FontLicense
      /// returns an empty string. The icon fold is added only when its resource text is non-empty.
      /// </summary>
      public static TextViewWindow ManualWindow()
      {
         TextViewWindow w = new TextViewWindow(ManualTitle, Manual);
         w.AddLinkRow("홈페이지  torlenix.example", "https://torlenix.example/");
         w.AddFold(FontLicenseTitle, FontLicenseSummary, FontLicense());
         // The name must match the manifest resource name exactly. A mismatch gives a null stream,
         // which ReadResource turns into "", so the fold is skipped.
         string icon = ReadResource("Lucide-LICENSE.txt");
         if (icon.Length > 0)
         {
            w.AddFold(IconLicenseTitle, IconLicenseSummary, icon);
         }
         return w;
      }

      /// <summary>
      /// Reads an embedded text resource as UTF-8. It returns "" when the stream is null, and the
      /// empty catch also turns any read exception into "".
      /// </summary>
      private static string ReadResource(string name)
      {
         try
         {
            using (Stream s = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(name))
            {
               if (s != null)
               {
                  using (StreamReader reader = new StreamReader(s, Encoding.UTF8))
                  {
                     // Dropping carriage returns turns CRLF line ends into plain LF before
                     // trimming. For example, "A\r\nB\r\n" becomes "A\nB".
                     return reader.ReadToEnd().Replace("\r", "").Trim();
                  }
               }
            }
         }
         catch
         {
         }
         return "";
      }

      /// <summary>
      /// The driver-selection guide body, written with the same line-prefix layout as Manual.
      /// RuleTitle is its heading.
      /// </summary>
      public const string Rule = @"# 기본 원칙
- 일반 사무용 프린터는 PCL6 또는 제조사 범용 드라이버를 우선 사용합니다. 여러 모델을 한 PC에서 쓸 때 호환성이 좋습니다.
- 스테이플, 부서 코드 같은 제조사 전용 기능이 필요하면 해당 모델의 공식 드라이버를 사용합니다.

# 제조사별
- 캐논: UFR II를 우선 사용합니다. PCL 옵션이 설치된 장비인지 확인하지 않았다면 PCL 드라이버를 쓰지 않습니다.
- 삼성 · HP · 신도리코 · 쿄세라: PCL6 (범용 드라이버 가능)
- 후지제록스 · 제록스: ART EX 또는 해당 모델의 공식 드라이버
! 제조사 다운로드 페이지는 [스캔 · 도구] 탭의 '제조사 드라이버' 버튼으로 바로 열 수 있습니다.

# 설치 전 확인
- Windows가 64비트인지와 드라이버가 해당 Windows 버전을 지원하는지 확인합니다.
- IP 주소와 프린터 모델이 실제 장비와 맞는지 확인합니다.
- 드라이버 모델명은 정보 수정 창의 [목록에서 선택]으로 INF 파일에 적힌 이름을 그대로 고르는 것이 가장 정확합니다.

# 설치 후 인쇄가 안 될 때
- [통신 진단]으로 연결을 확인합니다.
- 드라이버 종류(PCL6 / UFR II 등)와 IP 주소를 다시 확인합니다.
- 그래도 안 되면 우클릭 → [프린터·드라이버 삭제] 후 올바른 드라이버로 다시 설치합니다.";

      /// <summary>
      /// Follows the same steps as ReadResource but with a fixed resource name. It is public and
      /// returns "" on a missing resource or a read failure.
      /// </summary>
      public static string FontLicense()
      {
         string text = "";
         try
         {
            using (Stream s = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("Pretendard-OFL.txt"))
            {
               if (s != null)
               {
                  using (StreamReader reader = new StreamReader(s, System.Text.Encoding.UTF8))
                  {
                     text = reader.ReadToEnd().Replace("\r", "").Trim();
                  }
               }
            }
         }
         catch
         {
         }

         return text;
      }
   }
}
