using System.Collections.Generic;
using System.IO;
using System.Linq;
using DorneNia.Models;
using DorneNia.Services;
using DorneNia.Settings;
using Xunit;

namespace PaKit.Tests.DorneNia
{
    // 드라이버 백업 (DriverBackupService): 스캔 결과의 보관 상태, 드라이버 폴더를 ZIP 으로 묶기.
    [Collection("Device_Lib")]
    public sealed class DriverBackupTests : DeviceLibTest
    {
        [Fact]
        public void Entries_show_virtual_zip_folder_and_waiting_states()
        {
            MakeZip(Lib, "교무실_HP.zip", "info.txt", "x");
            MakeFolder(Lib, "행정실", "info.txt", "x");
            ScanResult scan = InstalledPrinterService.Parse(
                "P=Microsoft Print to PDF\tPDF\tPORTPROMPT:\nP=교무실/HP\tHP\t10.0.0.1\nP=행정실\tCanon\t10.0.0.2\nP=과학실\tSindoh\tUSB001\nP=Fax\tFax\tSHRFAX:");

            List<DriverEntry> entries = DriverBackupService.BuildEntries(scan.Printers, Lib, new AppSettings());
            Assert.Equal(new[] { BackupState.Virtual, BackupState.Zip, BackupState.Folder, BackupState.Waiting, BackupState.Virtual },
                         entries.Select(e => e.State).ToArray());
            Assert.Equal("10.0.0.1", entries[1].Address);
            Assert.Equal("USB001", entries[3].Address);
            Assert.Equal("교무실_HP", DriverBackupService.BackupBaseName("교무실/HP"));

            var noKeywords = new AppSettings { ExcludeKeywords = new List<string>() };
            Assert.False(DriverBackupService.IsVirtual("Microsoft Print to PDF", noKeywords));
        }

        [Fact]
        public void Driver_folder_is_zipped_with_info_keeping_the_old_tag()
        {
            string store = MakeFolder(Outside, "hp.inf_amd64_1234", "hp.inf", "inf", "amd64/hp.dll", "dll", "info.txt", "버려짐");
            string zipPath = MakeZip(Lib, "교무실.zip", "info.txt", "1.1.1.1\r\nold\r\n교무부 추출됨", "old.inf", "old");

            string info = "10.0.0.9\r\nHP Universal\r\n" + DriverBackupService.ExistingTag(zipPath);
            Assert.Equal(0, DriverBackupService.PackFolder(store, zipPath, info));

            Assert.Equal("10.0.0.9\r\nHP Universal\r\n교무부 추출됨", ZipText(zipPath, "info.txt"));
            Assert.Equal("dll", ZipText(zipPath, "amd64/hp.dll"));
            Assert.Null(ZipText(zipPath, "old.inf"));
            Assert.False(File.Exists(zipPath + ".tmp"));

            LibraryItem item = LibraryScanner.Scan(Lib).Single();
            Assert.Equal("추출됨", item.Note);
            Assert.Equal("교무부", item.Tag);
            Assert.Equal("", DriverBackupService.ExistingTag(Path.Combine(Lib, "없음.zip")));
        }
    }
}
