using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using LormeLio;
using Xunit;

namespace PaKit.Tests.ScanServer
{
    // Program 이 잇는 그대로: ServerOptions.Parse → ServerLog.Init → FtpServer → FtpSession (실제 루프백 소켓).
    // ServerLog 가 정적이라 한 클래스(순차 실행) 안에 둔다.
    public sealed class FtpServerTests : IDisposable
    {
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "lormelio-" + Guid.NewGuid().ToString("N"));
        private readonly string _root;
        private readonly string _logs;
        private readonly ServerOptions _opt;
        private readonly FtpServer _server;

        public FtpServerTests()
        {
            _root = Path.Combine(_dir, "scan");
            _logs = Path.Combine(_dir, "logs");
            int pasv = FtpClient.FreePort();
            _opt = ServerOptions.Parse(new[] { "--root", _root, "--port", FtpClient.FreePort().ToString(),
                                               "--pasv", pasv + "-" + pasv, "--log", _logs });
            ServerLog.Init(_opt.LogDir);
            _server = new FtpServer(_opt);
            _server.Start();
        }

        public void Dispose()
        {
            _server.Stop();
            try { Directory.Delete(_dir, true); } catch { }
        }

        private FtpClient Connect()
        {
            var c = new FtpClient(_opt.Port);
            c.Login();
            return c;
        }

        private string InRoot(string name) { return Path.Combine(_root, name); }

        // 오늘 로그에 text 가 적힐 때까지 (최대 5초) 기다린 뒤 로그 내용을 돌려준다.
        private string WaitForLog(string text)
        {
            string today = Path.Combine(_logs, DateTime.Now.ToString("yyyyMMdd") + ".log");
            string log = "";
            for (int i = 0; i < 50 && !log.Contains(text); i++)
            {
                System.Threading.Thread.Sleep(100);
                log = File.ReadAllText(today);
            }
            return log;
        }

        private static byte[] Bytes(string s) { return Encoding.UTF8.GetBytes(s); }

        [Fact]
        public void Options_are_read_and_out_of_range_values_ignored()
        {
            var o = ServerOptions.Parse(new[] { "--ROOT", "scan", "--port", "2121", "--pasv", "6000-6010", "--log", "lg", "--console" });
            Assert.Equal(Path.GetFullPath("scan"), o.Root);
            Assert.Equal(2121, o.Port);
            Assert.Equal(6000, o.PassiveMin);
            Assert.Equal(6010, o.PassiveMax);
            Assert.Equal("lg", o.LogDir);
            Assert.True(o.Console);

            var bad = ServerOptions.Parse(new[] { "--port", "70000", "--pasv", "9-3" });
            Assert.Equal(21, bad.Port);
            Assert.Equal(50000, bad.PassiveMin);
            Assert.Equal(50099, bad.PassiveMax);
            Assert.False(bad.Console);
            Assert.Equal(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "logs"), bad.LogDir);
        }

        [Fact]
        public void Any_user_logs_in_and_commands_before_login_get_530()
        {
            using (var c = new FtpClient(_opt.Port))
            {
                Assert.StartsWith("530", c.Send("PWD"));
                Assert.StartsWith("530", c.Send("STOR a.pdf"));
                Assert.StartsWith("331", c.Send("USER anyone"));
                Assert.StartsWith("230", c.Send("PASS whatever"));
                Assert.StartsWith("257 \"/\"", c.Send("PWD"));
            }
        }

        [Fact]
        public void Scans_are_received_over_every_data_channel()
        {
            using (var c = Connect())
            {
                Assert.EndsWith("226 Transfer complete.", c.Upload("STOR pasv.pdf", Bytes("pasv"), c.Passive(false)));
                Assert.EndsWith("226 Transfer complete.", c.Upload("STOR epsv.pdf", Bytes("epsv"), c.Passive(true)));

                var mine = new TcpListener(IPAddress.Loopback, 0);
                mine.Start();
                int port = ((IPEndPoint)mine.LocalEndpoint).Port;
                try
                {
                    Assert.StartsWith("200", c.Send("PORT 127,0,0,1," + (port >> 8) + "," + (port & 0xFF)));
                    c.Upload("STOR port.pdf", Bytes("port"), mine.AcceptTcpClient);
                    Assert.StartsWith("200", c.Send("EPRT |1|127.0.0.1|" + port + "|"));
                    c.Upload("STOR eprt.pdf", Bytes("eprt"), mine.AcceptTcpClient);
                    // 접속한 주소가 아닌 곳으로는 데이터 연결을 열지 않는다.
                    Assert.StartsWith("500", c.Send("PORT 127,0,0,2," + (port >> 8) + "," + (port & 0xFF)));
                    Assert.StartsWith("500", c.Send("EPRT |1|10.1.2.3|" + port + "|"));
                }
                finally { mine.Stop(); }

                c.Upload("APPE pasv.pdf", Bytes("+more"), c.Passive(false));
                string stou = c.Upload("STOU", Bytes("unique"), c.Passive(false));
                string unique = stou.Split('\n')[0].Substring("150 FILE: ".Length);
                Assert.StartsWith("scan_", unique);

                c.Upload("STOR rest.pdf", Bytes("0123456789"), c.Passive(false));
                Assert.StartsWith("350", c.Send("REST 4"));
                c.Upload("STOR rest.pdf", Bytes("abc"), c.Passive(false));

                Assert.Equal("pasv+more", File.ReadAllText(InRoot("pasv.pdf")));
                Assert.Equal("epsv", File.ReadAllText(InRoot("epsv.pdf")));
                Assert.Equal("port", File.ReadAllText(InRoot("port.pdf")));
                Assert.Equal("eprt", File.ReadAllText(InRoot("eprt.pdf")));
                Assert.Equal("unique", File.ReadAllText(InRoot(unique)));
                Assert.Equal("0123abc", File.ReadAllText(InRoot("rest.pdf")));
            }
        }

        [Fact]
        public void An_upload_dropped_before_its_data_connection_leaves_no_open_file()
        {
            using (var c = Connect())
            {
                c.Passive(false);
                c.SendAndDrop("STOR cut.pdf");
            }
            // 세션이 끝나면 새로 만든 빈 파일은 닫히고 지워진다.
            Assert.Contains("통신 오류", WaitForLog("접속 종료"));
            Assert.False(File.Exists(InRoot("cut.pdf")));
        }

        [Fact]
        public void Files_are_listed_and_downloaded()
        {
            Directory.CreateDirectory(InRoot("sub"));
            File.WriteAllText(InRoot("a.pdf"), "hello scan");
            File.SetLastWriteTimeUtc(InRoot("a.pdf"), new DateTime(2024, 3, 5, 6, 7, 8, DateTimeKind.Utc));
            using (var c = Connect())
            {
                string reply;
                string list = Encoding.UTF8.GetString(c.Download("LIST -la", c.Passive(false), out reply));
                Assert.EndsWith("226 Transfer complete.", reply);
                Assert.Contains(list.Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries),
                                l => l.StartsWith("drwx", StringComparison.Ordinal) && l.EndsWith(" sub", StringComparison.Ordinal));
                Assert.Contains(" 10 ", list);

                string names = Encoding.UTF8.GetString(c.Download("NLST", c.Passive(true), out reply));
                Assert.Equal(new[] { "a.pdf", "sub" }, names.Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries).OrderBy(n => n));

                Assert.Equal("hello scan", Encoding.UTF8.GetString(c.Download("RETR a.pdf", c.Passive(false), out reply)));
                Assert.StartsWith("350", c.Send("REST 6"));
                Assert.Equal("scan", Encoding.UTF8.GetString(c.Download("RETR /a.pdf", c.Passive(false), out reply)));

                Assert.Equal("213 10", c.Send("SIZE a.pdf"));
                Assert.Equal("213 20240305060708", c.Send("MDTM a.pdf"));
                Assert.StartsWith("550", c.Send("SIZE none.pdf"));
                Assert.StartsWith("550", c.Send("RETR none.pdf"));
            }
        }

        [Fact]
        public void Files_and_folders_are_managed_inside_the_root_only()
        {
            File.WriteAllText(InRoot("old.pdf"), "x");
            File.WriteAllText(Path.Combine(_dir, "outside.txt"), "secret");
            using (var c = Connect())
            {
                Assert.StartsWith("257", c.Send("MKD 2024"));
                Assert.StartsWith("250", c.Send("CWD 2024"));
                Assert.StartsWith("257 \"/2024\"", c.Send("PWD"));
                Assert.StartsWith("250", c.Send("CDUP"));
                Assert.StartsWith("350", c.Send("RNFR old.pdf"));
                Assert.StartsWith("250", c.Send("RNTO 2024/new.pdf"));
                Assert.True(File.Exists(Path.Combine(InRoot("2024"), "new.pdf")));
                Assert.StartsWith("550", c.Send("RMD 2024"));          // 비어 있지 않다
                Assert.StartsWith("250", c.Send("DELE /2024/new.pdf"));
                Assert.StartsWith("250", c.Send("RMD 2024"));
                Assert.False(Directory.Exists(InRoot("2024")));
                Assert.StartsWith("503", c.Send("RNTO x.pdf"));

                // 루트 밖으로 올라가도 루트에 머문다.
                Assert.StartsWith("550", c.Send("RETR ../outside.txt"));
                Assert.StartsWith("550", c.Send("DELE ../../outside.txt"));
                Assert.True(File.Exists(Path.Combine(_dir, "outside.txt")));
                // 예약된 장치 이름은 거부한다.
                Assert.StartsWith("553", c.Send("STOR CON"));
                Assert.StartsWith("550", c.Send("MKD LPT1.txt"));
            }
        }

        [Fact]
        public void Korean_names_are_stored_from_utf8_and_cp949()
        {
            using (var c = Connect())
            {
                c.Upload("STOR 스캔_교무실.pdf", Bytes("utf8"), c.Passive(false));
                c.Enc = Encoding.GetEncoding(949);
                c.Upload("STOR 가정통신문.pdf", Bytes("cp949"), c.Passive(false));
            }
            Assert.Equal("utf8", File.ReadAllText(InRoot("스캔_교무실.pdf")));
            Assert.Equal("cp949", File.ReadAllText(InRoot("가정통신문.pdf")));
        }

        [Fact]
        public void The_day_log_gets_session_lines_and_old_logs_are_purged()
        {
            string old = Path.Combine(_logs, "20000101.log");
            File.WriteAllText(old, "old");
            File.SetLastWriteTime(old, DateTime.Now.AddDays(-31));
            string recent = Path.Combine(_logs, "recent.log");
            File.WriteAllText(recent, "recent");
            ServerLog.Init(_logs);
            Assert.False(File.Exists(old));
            Assert.True(File.Exists(recent));

            using (var c = Connect())
                c.Upload("STOR log.pdf", Bytes("x"), c.Passive(false));
            string log = WaitForLog("접속 종료");
            Assert.Contains("서버 시작: 포트 " + _opt.Port, log);
            Assert.Contains("] 로그인: scanner", log);
            Assert.Contains("파일 받음: /log.pdf", log);
            Assert.Contains("접속 종료", log);
        }
    }
}
