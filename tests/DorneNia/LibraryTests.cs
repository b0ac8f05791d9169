using System.IO;
using System.Linq;
using DorneNia.Models;
using DorneNia.Services;
using DorneNia.Settings;
using Xunit;

namespace PaKit.Tests.DorneNia
{
    // 프린터 목록과 보관함 등록 (MainWindow 가 부르는 PrinterListService/LibraryRegistrar 의 길).
    [Collection("Device_Lib")]
    public sealed class LibraryTests : DeviceLibTest
    {
        private const string Inf = "[Version]\r\nSignature=\"$Windows NT$\"\r\n";

        [Fact]
        public void Printer_list_joins_the_library_with_the_installed_printers()
        {
            MakeFolder(Lib, "[신규입고] 교무실 복합기", "info.txt", "192.168.0.10\r\nSindoh D410\r\n교무실", "a.inf", Inf);
            MakeZip(Lib, "행정실.zip", "info.txt", "192.168.0.20\r\nHP Universal\r\n행정 추출됨", "a.inf", Inf);
            MakeFolder(Lib, "과학실", "info.txt", "192.168.0.30\r\nCanon UFR II\r\n");
            MakeFolder(Lib, "정보 없음", "a.inf", Inf);                       // info.txt 없는 폴더는 목록에 없다

            // 설치된 프린터: 이름이 같은 '교무실 복합기', 주소가 같은 다른 이름의 프린터
            ScanResult scan = InstalledPrinterService.Parse(
                "P=교무실 복합기\tSindoh D410\t192.168.0.10\r\nP=3층 프린터\tHP Universal\t192.168.0.20\r\n무시되는 줄\r\nP=Microsoft Print to PDF\tMicrosoft Print To PDF\tPORTPROMPT:");
            InstalledSnapshot installed = InstalledPrinterService.ToSnapshot(scan);

            var rows = PrinterListBuilder.Build(LibraryScanner.Scan(Lib), installed, "", new AppSettings());
            Assert.Equal(new[] { "[신규입고] 교무실 복합기", "과학실", "행정실.zip" }, rows.Select(r => r.Name).ToArray());

            PrinterEntry office = rows[0], science = rows[1], admin = rows[2];
            Assert.Equal("교무실 복합기", office.CleanName);
            Assert.Equal(SourceKind.Folder, office.Kind);
            Assert.Equal("폴더", office.KindText);
            Assert.Equal(InstallState.Installed, office.State);
            Assert.Equal("교무실", office.Tag);

            Assert.Equal("행정실", admin.CleanName);
            Assert.Equal(SourceKind.Zip, admin.Kind);
            Assert.Equal("ZIP", admin.KindText);
            Assert.Equal("추출됨", admin.Note);
            Assert.Equal("행정", admin.Tag);
            Assert.Equal(InstallState.AddressConflict, admin.State);
            Assert.Equal("3층 프린터", admin.ConflictWith);

            Assert.Equal(InstallState.NotInstalled, science.State);
            Assert.Equal("", science.Tag);

            // 검색: 이름·주소·드라이버·태그 어디에 있어도 찾는다 (대소문자 무시)
            Assert.Equal("과학실", PrinterListBuilder.Build(LibraryScanner.Scan(Lib), installed, "canon", new AppSettings()).Single().Name);
            Assert.Equal("행정실.zip", PrinterListBuilder.Build(LibraryScanner.Scan(Lib), installed, "0.20", new AppSettings()).Single().Name);

            // 조회에 실패한 설치 현황은 비어 있어 모두 미설치로 보인다.
            scan.Success = false;
            InstalledSnapshot failed = InstalledPrinterService.ToSnapshot(scan);
            Assert.Empty(failed.ByName);
            Assert.All(PrinterListBuilder.Build(LibraryScanner.Scan(Lib), failed, "", new AppSettings()),
                       r => Assert.Equal(InstallState.NotInstalled, r.State));
        }

        [Fact]
        public void Dropped_folders_and_zips_are_registered_once()
        {
            string folder = MakeFolder(Outside, "HP 드라이버", "hp.inf", Inf, "sub/x.dll", "x");
            string zipNoInfo = MakeZip(Outside, "canon.zip", "c.inf", Inf);
            string zipInfo = MakeZip(Outside, "sindoh.zip", "info.txt", "10.0.0.5\r\nSindoh\r\n본관", "s.inf", Inf);

            RegisterResult r = LibraryRegistrar.Register(new[] { folder + "\\", zipNoInfo, zipInfo, "", Path.Combine(Outside, "없음") }, new AppSettings());
            Assert.Equal(1, r.Folders);
            Assert.Equal(2, r.Zips);
            Assert.Equal(0, r.Duplicates + r.Fails);

            Assert.True(File.Exists(Path.Combine(Lib, "HP 드라이버", "sub", "x.dll")));
            Assert.Equal(LibraryRegistrar.DropInfo, File.ReadAllText(Path.Combine(Lib, "HP 드라이버", "info.txt")));
            Assert.Equal(LibraryRegistrar.DropInfo, ZipText(Path.Combine(Lib, "canon.zip"), "info.txt"));
            Assert.Equal("10.0.0.5\r\nSindoh\r\n본관", ZipText(Path.Combine(Lib, "sindoh.zip"), "info.txt"));   // 있던 info.txt 는 그대로

            RegisterResult again = LibraryRegistrar.Register(new[] { folder, zipInfo }, new AppSettings());
            Assert.Equal(2, again.Duplicates);
            Assert.Equal(0, again.Folders + again.Zips);
        }

        [Fact]
        public void Imported_folder_gets_the_prefix_setting_and_a_drive_root_is_refused()
        {
            string folder = MakeFolder(Outside, "Kyocera", "k.inf", Inf);
            var settings = new AppSettings { RegisterWithPrefix = true };

            Assert.Equal(ImportOutcome.Added, LibraryRegistrar.ImportFolder(folder, settings));
            string dest = Path.Combine(Lib, "[신규입고] Kyocera");
            Assert.Equal(LibraryRegistrar.ImportInfo, File.ReadAllText(Path.Combine(dest, "info.txt")));
            Assert.Equal(ImportOutcome.Duplicate, LibraryRegistrar.ImportFolder(folder, settings));

            Assert.Equal(ImportOutcome.Added, LibraryRegistrar.ImportFolder(folder, new AppSettings()));
            Assert.True(Directory.Exists(Path.Combine(Lib, "Kyocera")));

            Assert.Equal(ImportOutcome.InvalidSource, LibraryRegistrar.ImportFolder(Path.GetPathRoot(folder), settings));
            Assert.Equal(ImportOutcome.InvalidSource, LibraryRegistrar.ImportFolder(Path.Combine(Outside, "없음"), settings));
        }
    }
}
