using System.Collections.Generic;
using System.IO;
using DorneNia.Services;
using DorneNia.Settings;
using Xunit;

namespace PaKit.Tests.DorneNia
{
    // 정보 수정 창(EditInfoDialog)이 부르는 InfoEditService, 모델 후보를 읽는 InfDriverNameExtractor.
    [Collection("Device_Lib")]
    public sealed class EditInfoTests : DeviceLibTest
    {
        private static EditRequest Request(string path, bool zip, string original, string clean, bool extracted,
                                           string newName, string ip = "10.1.1.7", string driver = "HP Universal", string tag = "3층")
        {
            return new EditRequest
            {
                SourcePath = path, IsZip = zip, OriginalName = original, CleanName = clean, HadExtractedMark = extracted,
                NewName = newName, Ip = ip, Driver = driver, Tag = tag, Settings = new AppSettings()
            };
        }

        [Fact]
        public void Saving_rewrites_info_and_renames_keeping_prefix_zip_and_extracted_mark()
        {
            string folder = MakeFolder(Lib, "[신규입고] 교무실", "info.txt", "0.0.0.0\r\n알 수 없음\r\n", "a.inf", "x");
            EditResult r = InfoEditService.Save(Request(folder, false, "[신규입고] 교무실", "교무실", false, " 교무실 복합기 "));
            Assert.True(r.Success, r.Message);
            Assert.Equal("교무실 복합기", r.NewName);
            Assert.Equal("", r.Warning);
            string renamed = Path.Combine(Lib, "[신규입고] 교무실 복합기");
            Assert.False(Directory.Exists(folder));
            Assert.Equal("10.1.1.7\r\nHP Universal\r\n3층", File.ReadAllText(Path.Combine(renamed, "info.txt")));
            Assert.True(File.Exists(Path.Combine(renamed, "a.inf")));

            string zip = MakeZip(Lib, "행정실.zip", "info.txt", "1.2.3.4\r\nOld\r\n행정 추출됨", "b.inf", "y");
            r = InfoEditService.Save(Request(zip, true, "행정실.zip", "행정실", true, "행정실 2층", "USB001", "Canon", ""));
            Assert.True(r.Success, r.Message);
            string newZip = Path.Combine(Lib, "행정실 2층.zip");
            Assert.Equal("USB001\r\nCanon\r\n추출됨", ZipText(newZip, "info.txt"));
            Assert.Equal("y", ZipText(newZip, "b.inf"));
            Assert.Contains("로컬 포트", r.Warning);       // 점이 없는 주소는 포트 이름으로 설치된다

            // 이름은 그대로, 이모지는 CMD 로 만들 수 없다고 알린다.
            r = InfoEditService.Save(Request(newZip, true, "행정실 2층.zip", "행정실 2층", true, "행정실 2층", "1.2.3.4", "Canon 😀"));
            Assert.True(r.Success);
            Assert.Contains("이모지", r.Warning);
        }

        [Fact]
        public void Saving_refuses_an_empty_invalid_or_taken_name()
        {
            string a = MakeFolder(Lib, "A", "info.txt", "1.1.1.1\r\nd\r\n");
            MakeZip(Lib, "B.zip", "info.txt", "1.1.1.2\r\nd\r\n");
            MakeFolder(Lib, "C", "info.txt", "1.1.1.3\r\nd\r\n");
            MakeZip(Lib, "D.zip", "info.txt", "1.1.1.4\r\nd\r\n");

            Assert.Equal("이름 없음", InfoEditService.Save(Request(a, false, "A", "A", false, "  ")).Title);
            Assert.Equal("이름 확인", InfoEditService.Save(Request(a, false, "A", "A", false, "A/B")).Title);
            EditResult taken = InfoEditService.Save(Request(a, false, "A", "A", false, "C"));
            Assert.False(taken.Success);
            Assert.Equal("이름 중복", taken.Title);
            Assert.Equal("1.1.1.1\r\nd\r\n", File.ReadAllText(Path.Combine(a, "info.txt")));   // 거부되면 아무것도 바꾸지 않는다
            Assert.Equal("이름 중복", InfoEditService.Save(Request(Path.Combine(Lib, "B.zip"), true, "B.zip", "B", false, "D")).Title);
        }

        [Fact]
        public void Model_names_are_read_from_the_inf_files()
        {
            string dir = MakeFolder(Outside, "drv",
                "prn.inf",
                "[Version]\r\nSignature=\"$Windows NT$\" ; 주석\r\n\r\n" +
                "[Manufacturer]\r\n%MFG% = Models, NTamd64, NTx86\r\n\r\n" +
                "[Models.NTamd64]\r\n\"Sindoh D410 PCL6\" = D410, USBPRINT\\SindohD410\r\n%D420% = D420, USBPRINT\\SindohD420\r\n\r\n" +
                "[Models.NTx86]\r\n\"Sindoh D410 PCL6\" = D410, USBPRINT\\SindohD410\r\n\r\n" +
                "[D410]\r\nCopyFiles = x\r\n\r\n" +
                "[Strings]\r\nMFG = \"Sindoh\"\r\nD420 = \"Sindoh D420 PCL6\"\r\n",
                "sub/other.inf", "[Manufacturer]\r\n\"Acme\" = Acme\r\n[Acme]\r\n\"Acme Laser\" = inst\r\n");

            List<string> names = InfDriverNameExtractor.Extract(dir);
            Assert.Equal(new[] { "Acme Laser", "Sindoh D410 PCL6", "Sindoh D420 PCL6" }, names);
            Assert.Empty(InfDriverNameExtractor.Extract(Path.Combine(Outside, "없음")));
        }
    }
}
