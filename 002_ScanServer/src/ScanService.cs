/*
 * Lets the Windows service control manager run the FTP server: OnStart builds and starts an
 * FtpServer from the options given at construction, rethrowing any failure so the service fails to
 * start, and OnStop or OnShutdown stop it.
 */
using System;
using System.ServiceProcess;

namespace LormeLio
{
    internal sealed class ScanService : ServiceBase
    {
        public const string DefaultName = "LormeLio";

        private readonly ServerOptions _opt;
        private FtpServer _server;

        public ScanService(ServerOptions opt)
        {
            _opt = opt;
            ServiceName = DefaultName;
            CanStop = true;
            CanShutdown = true;
            CanPauseAndContinue = false;
            AutoLog = true;   // 시작/정지 결과를 시스템 이벤트 로그에 남긴다
        }

        protected override void OnStart(string[] args)
        {
            try
            {
                _server = new FtpServer(_opt);
                _server.Start();
            }
            catch (Exception ex)
            {
                ServerLog.Write("시작 실패: " + ex.Message);
                throw;   // 서비스 시작 자체를 실패로 돌린다
            }
        }

        protected override void OnStop()
        {
            // _server is still null if the FtpServer constructor threw in OnStart.
            if (_server != null) _server.Stop();
        }

        protected override void OnShutdown()
        {
            OnStop();
        }
    }
}
