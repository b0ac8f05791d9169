/*
 * Accepts FTP control connections on the configured port and gives each one its own FtpSession,
 * run on a background task. Sessions sit in a concurrent map keyed by an increasing id. The accept
 * loop uses that map to refuse clients past 64 open sessions, and Stop uses it to close every live
 * session. Stop cancels the shared token, stops the listener, closes sessions, then waits up to
 * three seconds for the accept loop.
 */
namespace LormeLio
{
    using System;
    using System.Collections.Concurrent;
    using System.Net;
    using System.Net.Sockets;
    using System.Threading;
    using System.Threading.Tasks;

    /// <summary>
    /// FTP 제어 연결 리스너.
    /// 세션(연결별 FtpSession)의 수명·동시 연결 상한만 관리하고 명령 처리는 전부 FtpSession 몫.
    /// </summary>
    internal sealed class FtpServer
    {
        private const int MaxSessions = 64;
        private readonly ServerOptions _opt;
        private TcpListener _listener;
        private Task _acceptTask;
        private int _nextId;
        private readonly CancellationTokenSource _cts = new CancellationTokenSource();
        private readonly ConcurrentDictionary<int, FtpSession> _sessions =
            new ConcurrentDictionary<int, FtpSession>();

        public FtpServer(ServerOptions opt) { _opt = opt; }

        public void Start()
        {
            System.IO.Directory.CreateDirectory(_opt.Root);   // 받는 폴더 미리 만들기
            _listener = new TcpListener(IPAddress.Any, _opt.Port);
            _listener.Server.SetSocketOption(SocketOptionLevel.Socket,
                SocketOptionName.ExclusiveAddressUse, true);
            _listener.Start(32);
            ServerLog.Write("서버 시작: 포트 " + _opt.Port + ", 받는 폴더 " + _opt.Root +
                            ", 수동 포트 " + _opt.PassiveMin + "-" + _opt.PassiveMax);
            _acceptTask = Task.Run(AcceptLoopAsync);
        }

        public void Stop()
        {
            try { _cts.Cancel(); } catch { }
            // Stopping the listener makes the pending accept throw, which is what ends the loop;
            // the cancelled token alone does not wake the await.
            try { _listener?.Stop(); } catch { }
            foreach (var s in _sessions.Values) s.Close();
            try { _acceptTask?.Wait(3000); } catch { }
            ServerLog.Write("서버 중지");
        }

        private async Task AcceptLoopAsync()
        {
            while (!_cts.IsCancellationRequested) 
            {
                TcpClient tcp;
                try { tcp = await _listener.AcceptTcpClientAsync().ConfigureAwait(false); }
                catch (ObjectDisposedException) { break; }
                catch (SocketException)
                {
                    // A socket error while still running counts as one failed accept, and the loop
                    // keeps listening.
                    if (_cts.IsCancellationRequested) break;
                    continue;
                }
                catch (InvalidOperationException) { break; }

                // Only this loop adds sessions, so checking the count before adding keeps at most
                // 64 entries; extra clients are closed at once.
                if (_sessions.Count >= MaxSessions)
                {
                    try { tcp.Close(); } catch { }
                    continue;
                }
                int id = Interlocked.Increment(ref _nextId);
                var session = new FtpSession(id, tcp, _opt);
                _sessions[id] = session;
                _ = Task.Run(async () =>
                {
                    try { await session.RunAsync(_cts.Token).ConfigureAwait(false); }
                    catch (Exception ex) { ServerLog.Write("[" + id + "] 세션 오류: " + ex.Message); }
                    finally
                    {
                        FtpSession removed;
                        // Runs however the session ended, freeing its slot for a new client; Close
                        // may also be called from Stop.
                        _sessions.TryRemove(id, out removed);
                        session.Close();
                    }
                });
            }
        }
    }
}
