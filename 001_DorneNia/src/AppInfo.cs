namespace DorneNia
{
    /// <summary>프로그램 정보. 창과 업데이트 확인이 보여 주는 버전.</summary>
    internal static class AppInfo
    {
        public const string Version = "0.16.6";
    }
}
