using System;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Xml;
using DorneNia.Core;

namespace DorneNia.Settings
{
    internal static class SettingsService
    {
        /// <summary>
        /// This holds defaults until Load replaces it.
        /// </summary>
        public static AppSettings Current { get; private set; } = new AppSettings();
        public static string LastLoadMessage { get; private set; } = "";

        public static void Load()
        {
            string path = AppPaths.SettingsFile;
            try
            {
                if (!File.Exists(path))
                {
                    Current = new AppSettings();
                    // The defaults are written at once, so the next launch finds a file.
                    Save();
                    LastLoadMessage = "설정 파일이 없어 기본값으로 새로 만들었습니다.";
                    Logger.Info("settings.json 새로 생성");
                    return;
                }

                // PowerShell 5.1 은 BOM 을 UTF-8 로 붙여 저장하지만 .NET 에서
                // 읽을 때 소비해 주지 않아 역직렬화가 실패하므로 직접 제거합니다.
                byte[] raw = File.ReadAllBytes(path);
                // A file starting EF BB BF is read from byte 3. Files shorter than 3 bytes are
                // read from 0.
                int start = raw.Length >= 3 && raw[0] == 0xEF && raw[1] == 0xBB && raw[2] == 0xBF ? 3 : 0;

                using (var ms = new MemoryStream(raw, start, raw.Length - start, false))
                {
                    var ser = new DataContractJsonSerializer(typeof(AppSettings));
                    var obj = ser.ReadObject(ms) as AppSettings;
                    // A null result goes to the catch, like any other read failure.
                    if (obj == null) throw new InvalidDataException("설정 파일이 비어 있습니다.");
                    Current = obj;
                }
                LastLoadMessage = "설정 파일을 불러왔습니다.";
                Logger.Info("settings.json 불러옴");
                // Migrate runs only after Current is set. If it throws, the file is renamed and
                // defaults are written, even though it was read.
                Migrate();
            }
            catch (Exception ex)
            {
                // 손상된 파일은 삭제하지 않고 옆으로 밀어 두어 원인 파악이 가능하게 합니다.
                Logger.Error("settings.json 읽기 실패", ex);
                try
                {
                    // The suffix has one-second resolution. Move fails if that name already
                    // exists, and the failure is ignored so defaults still load.
                    if (File.Exists(path)) File.Move(path, path + ".bad-" + DateTime.Now.ToString("yyyyMMddHHmmss"));
                }
                catch { }
                Current = new AppSettings();
                Save();
                LastLoadMessage = "설정 파일이 손상되어 기본값으로 다시 만들었습니다. (손상된 파일은 .bad 이름으로 보관됨)";
            }
        }

        // 버전 5 미만의 파일만 갱신합니다. 예전 오류 팁을 교체하고 예전 기본
        // 스캔 폴더를 옮긴 뒤 버전을 올려 저장합니다.
        private static void Migrate()
        {
            AppSettings s = Current;
            // Files already at version 5 are not saved again.
            if (s.SchemaVersion >= 5) return;
            bool tipsReplaced = false;
            if (s.SchemaVersion < 2)
            {
                // Tips are replaced only when missing or when an old marker appears. Tips without
                // a marker are kept.
                tipsReplaced = s.ErrorTips == null;
                if (s.ErrorTips != null)
                {
                    foreach (TipItem t in s.ErrorTips)
                    {
                        if (t == null) continue;
                        if ((t.Body ?? "").Contains("Baby FTP") || (t.Title ?? "") == "캐논 · 제록스 수동모드 충돌")
                            tipsReplaced = true;
                    }
                }
                if (tipsReplaced) s.ErrorTips = AppSettings.DefaultErrorTips();
            }
            bool folderChanged = false;
            if (s.SchemaVersion < 3)
            {
                // 기본 스캔 폴더가 C:\School_Scan 에서 C:\Scan 으로 바뀌었습니다.
                // 예전 기본값을 그대로 쓰던 사용자만 자동으로 옮기고,
                // 사람이 직접 고른 다른 폴더는 그대로 둡니다.
                if (string.Equals((s.ScanFolder ?? "").TrimEnd('\\'), AppSettings.LegacyScanFolder, StringComparison.OrdinalIgnoreCase))
                {
                    s.ScanFolder = AppSettings.DefaultScanFolder;
                    folderChanged = true;
                }
            }

            // 예전 버전에서 저장된 팁 본문에 옛 내부 프로그램 이름이 남아 있을 수 있어 정리합니다.
            if (s.ErrorTips != null)
                foreach (TipItem t in s.ErrorTips)
                    if (t != null && t.Body != null)
                        t.Body = t.Body.Replace("SmartPrinterManager", "DorneNia").Replace("RalroDexKit", "DorneNia");

            s.SchemaVersion = 5;
            Save();
            Logger.Info("settings.json 을 버전 5로 갱신 (내부 이름 DorneNia, 예전 Baby FTP 설정 정리" + (tipsReplaced ? ", 오류 팁 교체" : "") + (folderChanged ? @", 받는 폴더 C:\School_Scan → C:\Scan" : "") + ")");
        }

        public static void Save()
        {
            try
            {
                // 들여쓰기된 JSON 으로 쓰고, 직렬화기가 '/' 를 '\/' 로 이스케이프한 것은
                // 읽기 쉽게 되돌립니다. ('\/' 가 없어도 ReadObject 는 그대로 읽습니다.)
                string json;
                using (var ms = new MemoryStream())
                {
                    // ownsStream is false, so ms stays open after the writer is disposed.
                    // Disposing flushes the writer before ToArray reads the bytes.
                    using (XmlDictionaryWriterHolder holder = new XmlDictionaryWriterHolder(ms))
                    {
                        new DataContractJsonSerializer(typeof(AppSettings)).WriteObject(holder.Writer, Current);
                        holder.Writer.Flush();
                    }
                    json = new UTF8Encoding(false).GetString(ms.ToArray());
                }
                json = json.Replace("\\/", "/");
                // The file is written with a BOM, which Load strips again.
                File.WriteAllText(AppPaths.SettingsFile, json, new UTF8Encoding(true));
            }
            catch (Exception ex)
            {
                // Failures are only logged. Current keeps its in-memory values, and callers get no
                // signal.
                Logger.Error("settings.json 저장 실패", ex);
            }
        }

        // 들여쓰기하는 JSON 쓰기기를 감싸 using 으로 정리합니다.
        private sealed class XmlDictionaryWriterHolder : IDisposable
        {
            public XmlDictionaryWriter Writer { get; }
            public XmlDictionaryWriterHolder(Stream stream)
            {
                Writer = JsonReaderWriterFactory.CreateJsonWriter(
                    stream, new UTF8Encoding(false), ownsStream: false, indent: true, indentChars: "  ");
            }
            public void Dispose() { Writer.Dispose(); }
        }
    }
}
