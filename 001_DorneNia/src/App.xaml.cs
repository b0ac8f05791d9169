using System;
using System.Threading;
using System.Windows;
using DorneNia.Core;
using DorneNia.Settings;
using DorneNia.Ui;

// 글로벌 셸을 쓰려면 WinForms 와 이름이 겹치는 타입은 별칭으로
using Application = System.Windows.Application;

namespace DorneNia
{
    /// <summary>
    /// PA-Kit 진입점 (WPF). 글로벌 셸을 띄운다.
    /// </summary>
    public partial class App : Application
    {
        private Mutex _mutex;
        private bool _ownsMutex;

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            ShutdownMode = ShutdownMode.OnExplicitShutdown;

            DispatcherUnhandledException += OnDispatcherUnhandledException;
            SessionEnding += (s, args) =>
            {
                WindowShell.PrepareSessionEnd();
                Logger.Info("Windows 종료/로그오프로 프로그램을 닫습니다.");
            };
            AppDomain.CurrentDomain.UnhandledException += OnDomainUnhandledException;
            System.Threading.Tasks.TaskScheduler.UnobservedTaskException += OnUnobservedTaskException;

            // 폴더 생성 — 쓰기 권한이 없으면 어디에 뒀는지 모르는 빈 창이 뜨지 않도록 안내 후 종료
            try
            {
                AppPaths.EnsureFolders();
            }
            catch (Exception ex)
            {
                Dialogs.Error("폴더를 만들 수 없습니다",
                    "프로그램 폴더에 쓸 수 없습니다.\n" + AppPaths.BaseDir + "\n\n" + ex.Message +
                    "\n\n바탕화면 등 쓰기 가능한 폴더로 옮긴 뒤 다시 실행해 주세요.");
                Shutdown();
                return;
            }
            Logger.PurgeOld(30);
            Logger.Info("===== 시작 v" + AppInfo.Version + " / " + Environment.OSVersion + " =====");

            // 내 앱 중복 실행 방지 (Mutex)
            _mutex = new Mutex(true, "DorneNia_SingleInstance_7C1E5B2A", out bool created);
            var updated = Array.IndexOf(e.Args, Services.UpdateService.UpdatedArg) >= 0;   // 업데이트로 재실행된 경우
            if (!created && updated)
            {
                // 방금 업데이트로 띄워진 새 버전 — 이전(구버전) 프로세스가 끝나길 잠시 기다린다.
                // (15초 안에 못 얻으면 구버전이 남아 있는 것 → 새 창은 띄우지 않고 종료: 창 2개 방지)
                try { created = _mutex.WaitOne(TimeSpan.FromSeconds(15)); }
                catch (AbandonedMutexException) { created = true; }
            }
            _ownsMutex = created;
            if (!created)
            {
                Logger.Warn("이미 실행 중이어서 종료합니다.");
                Dialogs.Info("이미 실행 중입니다", "PA-Kit이 이미 실행 중입니다.\n작업 표시줄을 확인해 주세요.");
                Shutdown();
                return;
            }

            SettingsService.Load();
            WindowShell.Start();

            // 시작 직후 백그라운드로 새 버전 확인(UI 미차단).
            RunStartupUpdateCheck(updated);
        }

        /// <summary>
        /// 시작 시 업데이트 흐름.
        /// - 방금 업데이트로 띄워졌으면 완료 안내.
        /// - 평소엔 새 버전 자동 확인.
        /// 모든 예외는 삼킨다(시작을 방해하지 않음).
        /// </summary>
        private async void RunStartupUpdateCheck(bool afterUpdate)
        {
            try
            {
                await System.Threading.Tasks.Task.Delay(1500);   // Connect 준비 여유
                if (afterUpdate)
                {
                    Services.UpdateService.ShowUpdatedNotice(WindowShell.Connect);
                    return;
                }
                await Services.UpdateService.AutoCheckAsync(WindowShell.Connect);
            }
            catch (Exception ex)
            {
                Logger.Warn("업데이트 확인 중 오류: " + ex.Message);   // 조용히 넘김
            }
        }

        protected override void OnExit(ExitEventArgs e)
        {
            Logger.Info("===== 종료 =====");
            try
            {
                if (_mutex != null && _ownsMutex) _mutex.ReleaseMutex();
                _mutex?.Dispose();
            }
            catch { }
            base.OnExit(e);
        }

        // 처리되지 않은 예외로 프로그램이 조용히 닫히는 것을 막고 기록(로그) 남김
        private void OnDispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            Logger.Error("처리되지 않은 오류 (UI)", e.Exception);
            e.Handled = true;
            WindowShell.Printer?.RecoverAfterUnexpectedError();
            WindowShell.Connect?.RecoverAfterUnexpectedError();
            try { Dialogs.Error("예기치 않은 오류",
                "작업 중 오류가 발생했습니다.\n\n" + e.Exception.Message +
                "\n\n자세한 내용은 로그 폴더에 기록되었습니다:\n" + AppPaths.LogDir); } catch { }
        }
        private void OnDomainUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            Logger.Error("처리되지 않은 오류 (치명적)", e.ExceptionObject as Exception);
        }
        private void OnUnobservedTaskException(object sender, System.Threading.Tasks.UnobservedTaskExceptionEventArgs e)
        {
            Logger.Error("처리되지 않은 오류 (백그라운드 작업)", e.Exception);
            e.SetObserved();
        }
    }
}
