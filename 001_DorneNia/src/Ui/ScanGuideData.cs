/*
 * Builds per-maker instructions for setting a multifunction device's scan-to-FTP destination to
 * this PC. BuildRaw creates four fixed entries whose step texts include the given address and
 * port. Build then passes each login line, note and step through Hangul.KeepAll, so the strings
 * already carry word joiners when they reach the view.
 */
using System.Collections.Generic;

namespace DorneNia.Ui
{
   // View model for the scanner-maker setup guide.
   public sealed class VendorScanGuide
   {
      public string Name { get; set; }
      public string Login { get; set; }
      public string LoginNote { get; set; }
      /// <summary>
      /// Build replaces this list with a converted copy, so it must not be null.
      /// </summary>
      public List<string> Steps { get; set; }
   }

   internal static class ScanGuideData
   {
      // Builds the raw guide, then keeps Hangul words from wrapping apart.
      public static List<VendorScanGuide> Build(string ip, int port)
      {
         // BuildRaw makes a new list on every call, so the in-place edits below never reach
         // another caller's data.
         List<VendorScanGuide> guides = BuildRaw(ip, port);
         foreach (VendorScanGuide g in guides)
         {
            g.Login = Hangul.KeepAll(g.Login);
            g.LoginNote = Hangul.KeepAll(g.LoginNote);
            // ConvertAll returns a new list in which each step has its Hangul runs joined.
            g.Steps = g.Steps.ConvertAll(Hangul.KeepAll);
         }
         return guides;
      }

      private static List<VendorScanGuide> BuildRaw(string ip, int port)
      {
         // Two entries show the port only when it differs from 21. With port 2121 their host line
         // gets "   ·   포트: 2121" appended, and with 21 it holds only the address. The other two
         // entries always list the port. A null ip leaves the address part empty, because string
         // concatenation treats null as "".
         return new List<VendorScanGuide>
         {
            new VendorScanGuide
            {
               Name = "삼성 / HP",
               Login = "로그인 ID: admin   ·   암호: sec00000 또는 1111",
               LoginNote = "",
               Steps = new List<string>
               {
                  "메뉴: 설정 → 네트워크 → FTP (또는 주소록)",
                  "서버 주소(IP): " + ip,
                  "포트: " + port + "   ·   폴더 경로: \\ (역슬래시)",
                  "로그인 ID: anonymous",
                  "비밀번호: (비워 둠)"
               }
            },
            new VendorScanGuide
            {
               Name = "캐논",
               Login = "관리자 ID: Administrator   ·   암호: 7654321",
               LoginNote = "기종에 따라 ID 자체가 '7654321'인 경우도 있습니다.",
               Steps = new List<string>
               {
                  "메뉴: 주소록 → 새 수신지 등록 → FTP",
                  "호스트명: " + ip + (port == 21 ? "" : "   ·   포트: " + port),
                  "폴더 경로: \\ (역슬래시 하나만 입력)",
                  "사용자: anonymous",
                  "비밀번호: (비워 둠)"
               }
            },
            new VendorScanGuide
            {
               Name = "신도 / 코니카미놀타",
               Login = "암호: 12345678 또는 1234567812345678",
               LoginNote = "신도리코 / 코니카미놀타(bizhub) 계열 공통",
               Steps = new List<string>
               {
                  "메뉴: 수신지 등록 → FTP → 직접 입력",
                  "호스트 주소: " + ip + (port == 21 ? "" : "   ·   포트: " + port),
                  "파일 경로: \\ (역슬래시 하나만 입력)",
                  "사용자 ID: anonymous",
                  "'익명(Anonymous) 허용' 옵션이 있다면 체크"
               }
            },
            new VendorScanGuide
            {
               Name = "쿄세라",
               Login = "로그인 ID: Admin   ·   암호: Admin (대소문자 구별)",
               LoginNote = "",
               Steps = new List<string>
               {
                  "메뉴: 주소록 → 기계 주소록 → 추가 → FTP",
                  "호스트 이름: " + ip,
                  "포트 번호: " + port + "   ·   경로: \\ (역슬래시)",
                  "로그인 사용자명: anonymous",
                  "로그인 암호: (비워 둠)"
               }
            }
         };
      }
   }
}
