/*
 * Carries the outcome of one process run. Success requires a run that started, did not time out
 * and exited with code 0; ExitCode defaults to -1.
 */
namespace DorneNia.Services
{
    /// <summary>프로세스 실행 결과.</summary>
    public sealed class ProcessResult
    {
        public bool Started { get; set; }
        public bool TimedOut { get; set; }
        public int ExitCode { get; set; } = -1;
        public string Output { get; set; } = "";
        public string Error { get; set; } = "";
        public bool Success { get { return Started && !TimedOut && ExitCode == 0; } }
    }
}
