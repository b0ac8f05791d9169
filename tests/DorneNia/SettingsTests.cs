using System.IO;
using System.Linq;
using System.Text;
using DorneNia.Core;
using DorneNia.Settings;
using Xunit;

namespace PaKit.Tests.DorneNia
{
    // 설정 (SettingsService): 설정 폴더의 settings.json.
    [Collection("Device_Lib")]
    public sealed class SettingsTests : DeviceLibTest
    {
        public SettingsTests() { AppPaths.EnsureFolders(); }

        private static void Write(string json, bool bom)
        {
            File.WriteAllText(AppPaths.SettingsFile, json, new UTF8Encoding(bom));
        }

        [Fact]
        public void Settings_are_created_read_set_aside_and_migrated()
        {
            SettingsService.Load();
            Assert.True(File.Exists(AppPaths.SettingsFile));
            Assert.Equal(5, SettingsService.Current.SchemaVersion);
            Assert.Contains("\"ScanFolder\": \"C:\\\\Scan\"", File.ReadAllText(AppPaths.SettingsFile));

            Write("{\"SchemaVersion\":5,\"ScanServerPort\":2121,\"PrefixIncoming\":\"[입고]\"}", true);
            SettingsService.Load();
            Assert.Equal(2121, SettingsService.Current.ScanServerPort);
            Assert.Equal("[입고]", SettingsService.Current.PrefixIncoming);
            Assert.Equal("[단독설치]", SettingsService.Current.OutputFolderName);   // 없는 값은 기본값
            Assert.Equal("설정 파일을 불러왔습니다.", SettingsService.LastLoadMessage);

            Write("{ 손상된 파일", false);
            SettingsService.Load();
            Assert.Single(Directory.GetFiles(AppPaths.DataDir, "settings.json.bad-*"));
            Assert.Equal(21, SettingsService.Current.ScanServerPort);
            Assert.Contains("손상", SettingsService.LastLoadMessage);

            Write("{\"SchemaVersion\":1,\"ScanFolder\":\"C:\\\\School_Scan\\\\\",\"ErrorTips\":[{\"Title\":\"옛 팁\",\"Body\":\"Baby FTP 를 켜세요\"}]}", false);
            SettingsService.Load();
            AppSettings s = SettingsService.Current;
            Assert.Equal(5, s.SchemaVersion);
            Assert.Equal(@"C:\Scan", s.ScanFolder);
            Assert.Equal(AppSettings.DefaultErrorTips().Select(t => t.Title), s.ErrorTips.Select(t => t.Title));
            Assert.Contains("\"SchemaVersion\": 5", File.ReadAllText(AppPaths.SettingsFile));

            Write("{\"SchemaVersion\":2,\"ScanFolder\":\"D:\\\\스캔\",\"ErrorTips\":[{\"Title\":\"내 팁\",\"Body\":\"SmartPrinterManager 폴더\"}]}", false);
            SettingsService.Load();
            Assert.Equal(@"D:\스캔", SettingsService.Current.ScanFolder);             // 직접 고른 폴더는 그대로
            Assert.Equal("DorneNia 폴더", SettingsService.Current.ErrorTips.Single().Body);
        }
    }
}
