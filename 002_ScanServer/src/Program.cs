using System;
using System.ServiceProcess;
using System.Threading;

namespace LormeLio
{
    // 지정한 포트로 FTP 서비스 하나만 띄우는 서버.
    // 원격 장비는 FileZilla/curl 등으로 이 포트에 접속해 데이터 폴더의 스캔 파일을
    // PC 로 내려받는다.
    static class Program
    {
        // 옵션: --root <폴더> --port <포트> --pasv <시작>-<끝> --log <폴더> --console
        static int Main(string[] args)
        {
            var opt = ServerOptions.Parse(args);
            // Logging is set up before the server starts so that a start failure still reaches the
            // log file.
            ServerLog.Init(opt.LogDir);

            // 콘솔로 띄우거나(--console / Ctrl+C 로 종료) 더블클릭 실행: 로그도 화면으로 함께 보인다.
            if (opt.Console || Environment.UserInteractive)
            {
                ServerLog.Echo = true;
                var server = new FtpServer(opt);
                try
                {
                    server.Start();
                }
                catch (Exception ex)
                {
                    ServerLog.Write("시작 실패: " + ex.Message);
                    // A non-zero exit code tells the caller that the server never started.
                    return 1;
                }

                var quit = new ManualResetEvent(false);
                // Cancelling the event keeps the process alive after Ctrl+C, so the wait below
                // returns and Stop closes the server before exit.
                Console.CancelKeyPress += (s, e) => { e.Cancel = true; quit.Set(); };
                Console.WriteLine("스캔 서버 실행 중입니다. 끝내려면 Ctrl+C 를 누르세요.");
                quit.WaitOne();   // Ctrl+C 로 종료
                server.Stop();
                return 0;
            }

            // 서비스로 띄우기: Windows 가 서비스 제어 관리자를 통해 기동한다.
            ServiceBase.Run(new ScanService(opt));
            return 0;
        }
    }
}
