using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;

namespace PaKit.Tests.ScanServer
{
    // 시험용 최소 FTP 클라이언트: 제어 연결 하나와 데이터 연결을 직접 다룬다.
    internal sealed class FtpClient : IDisposable
    {
        private readonly TcpClient _tcp;
        private readonly NetworkStream _ctl;
        public Encoding Enc = new UTF8Encoding(false);

        public FtpClient(int port)
        {
            _tcp = new TcpClient();
            _tcp.Connect(IPAddress.Loopback, port);
            _tcp.ReceiveTimeout = 10000;
            _ctl = _tcp.GetStream();
            Read();
        }

        public string Login()
        {
            Send("USER scanner");
            return Send("PASS x");
        }

        public string Send(string command)
        {
            var bytes = Enc.GetBytes(command + "\r\n");
            _ctl.Write(bytes, 0, bytes.Length);
            return Read();
        }

        // 여러 줄 응답("211-" ... "211 ")이면 마지막 줄까지 읽는다.
        public string Read()
        {
            var sb = new StringBuilder();
            while (true)
            {
                string line = ReadLine();
                sb.Append(line).Append('\n');
                if (line.Length >= 4 && char.IsDigit(line[0]) && line[3] == ' ')
                    return sb.ToString().TrimEnd('\n');
            }
        }

        private string ReadLine()
        {
            var ms = new MemoryStream();
            int b;
            while ((b = _ctl.ReadByte()) != '\n')
            {
                if (b < 0) throw new IOException("연결이 끊겼습니다.");
                if (b != '\r') ms.WriteByte((byte)b);
            }
            return Enc.GetString(ms.ToArray());
        }

        /// <summary>PASV 또는 EPSV 를 보내고, 150 응답 뒤에 데이터 연결을 여는 함수를 돌려준다.</summary>
        public Func<TcpClient> Passive(bool extended)
        {
            string reply = Send(extended ? "EPSV" : "PASV");
            int port;
            if (extended)
                port = int.Parse(Regex.Match(reply, @"\|\|\|(\d+)\|").Groups[1].Value);
            else
            {
                var m = Regex.Match(reply, @"\((\d+),(\d+),(\d+),(\d+),(\d+),(\d+)\)");
                port = int.Parse(m.Groups[5].Value) * 256 + int.Parse(m.Groups[6].Value);
            }
            return () => { var data = new TcpClient(); data.Connect(IPAddress.Loopback, port); return data; };
        }

        /// <summary>데이터 연결로 보낸다: 명령 응답(150)과 완료 응답을 함께 돌려준다.</summary>
        public string Upload(string command, byte[] content, Func<TcpClient> open)
        {
            string first = Send(command);
            if (!first.StartsWith("150", StringComparison.Ordinal)) return first;
            using (var data = open())
                data.GetStream().Write(content, 0, content.Length);
            return first + "\n" + Read();
        }

        public byte[] Download(string command, Func<TcpClient> open, out string reply)
        {
            reply = Send(command);
            var ms = new MemoryStream();
            if (!reply.StartsWith("150", StringComparison.Ordinal)) return ms.ToArray();
            using (var data = open())
                data.GetStream().CopyTo(ms);
            reply += "\n" + Read();
            return ms.ToArray();
        }

        /// <summary>명령을 보내고 응답을 기다리지 않고 연결을 끊는다 (RST).</summary>
        public void SendAndDrop(string command)
        {
            var bytes = Enc.GetBytes(command + "\r\n");
            _ctl.Write(bytes, 0, bytes.Length);
            _tcp.Client.LingerState = new LingerOption(true, 0);
            _tcp.Close();
        }

        public void Dispose()
        {
            try { _tcp.Close(); } catch { }
        }

        public static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }
    }
}
