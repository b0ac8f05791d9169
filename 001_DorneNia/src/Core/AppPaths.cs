using System;
using System.IO;

namespace DorneNia.Core
{
    /// <summary>
    /// 모든 경로의 기준. 실행 파일이 있는 폴더가 루트이고, 그 아래 Device_Lib를 둔다.
    /// </summary>
    internal static class AppPaths
    {
        public static string BaseDir { get; } = ResolveBaseDir();

        /// <summary>최종 배포 트리의 '설정 폴더'. 설정 파일과 로그를 이 폴더에 둔다.</summary>
        public const string DataFolderName = "[설정·기록]";

        public static string DeviceLibDir { get { return Path.Combine(BaseDir, "Device_Lib"); } }
        public static string DataDir { get { return Path.Combine(DeviceLibDir, DataFolderName); } }
        public static string LogDir { get { return Path.Combine(DataDir, "logs"); } }
        public static string SettingsFile { get { return Path.Combine(DataDir, "settings.json"); } }
        /// <summary>PC 연결 설정 파일. 설정 폴더에 둔다.</summary>
        public static string ConnectSettingsFile { get { return Path.Combine(DataDir, "PC_Settings.ini"); } }
        private static string LegacySettingsFile { get { return Path.Combine(BaseDir, "settings.json"); } }
        private static string LegacyLogDir { get { return Path.Combine(BaseDir, "logs"); } }
        private static string LegacyConnectSettingsFile { get { return Path.Combine(BaseDir, "PC_Settings.ini"); } }

        /// <summary>실행 파일이 있는 폴더(끝의 경로 구분자는 뗀다).</summary>
        private static string ResolveBaseDir()
        {
            // Trailing separators are removed, so "C:\App\" becomes "C:\App".
            return AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }

        /// <summary>폴더와 로그를 준비하고, 예전 위치의 파일을 설정 폴더로 옮긴다.</summary>
        public static void EnsureFolders()
        {
            Directory.CreateDirectory(DeviceLibDir);
            Directory.CreateDirectory(DataDir);
            Directory.CreateDirectory(LogDir);
            // The folders must exist before the move, because the targets sit inside DataDir and
            // LogDir.
            MoveLegacyFiles();
        }

        /// <summary>
        /// 예전 버전은 설정·로그를 EXE 옆에 두었다. 그곳에 남은 것을 설정 폴더로 옮긴다.
        /// 설정 폴더에 이미 있는 파일은 덮어쓰지 않고, 같은 이름의 로그는 뒤에 이어 붙인다.
        /// </summary>
        private static void MoveLegacyFiles()
        {
            // If a file already exists in the new location it wins, and the old one stays where it
            // is. Each move has its own try, so one failure does not stop the others.
            try { if (File.Exists(LegacySettingsFile) && !File.Exists(SettingsFile)) File.Move(LegacySettingsFile, SettingsFile); } catch { }
            try { if (File.Exists(LegacyConnectSettingsFile) && !File.Exists(ConnectSettingsFile)) File.Move(LegacyConnectSettingsFile, ConnectSettingsFile); } catch { }
            try
            {
                if (!Directory.Exists(LegacyLogDir)) return;
                foreach (var f in Directory.GetFiles(LegacyLogDir, "*.log"))
                {
                    try
                    {
                        var dest = Path.Combine(LogDir, Path.GetFileName(f));
                        // The legacy text is appended after the existing content, and the legacy
                        // file is deleted only after that succeeds.
                        if (File.Exists(dest)) { File.AppendAllText(dest, File.ReadAllText(f)); File.Delete(f); }
                        else File.Move(f, dest);
                    }
                    catch { }
                }
                // The legacy folder is removed only when empty, so leftover non-.log files or
                // failed moves keep it.
                if (Directory.GetFileSystemEntries(LegacyLogDir).Length == 0) Directory.Delete(LegacyLogDir);
            }
            catch { }
        }
    }
}
