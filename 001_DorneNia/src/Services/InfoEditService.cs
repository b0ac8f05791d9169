using System;
using System.IO;
using DorneNia.Core;
using DorneNia.Settings;

namespace DorneNia.Services
{
    /// <summary>프린터 정보 수정 요청 (보관함의 폴더 또는 ZIP 하나).</summary>
    internal sealed class EditRequest
    {
        public string SourcePath { get; set; }
        public bool IsZip { get; set; }
        /// <summary>보관함의 실제 이름 (접두어·.zip 포함).</summary>
        public string OriginalName { get; set; }
        /// <summary>접두어와 .zip 을 뗀 이름.</summary>
        public string CleanName { get; set; }
        public bool HadExtractedMark { get; set; }
        public string NewName { get; set; }
        public string Ip { get; set; }
        public string Driver { get; set; }
        public string Tag { get; set; }
        public AppSettings Settings { get; set; }
    }

    internal sealed class EditResult
    {
        public bool Success { get; set; }
        public string NewName { get; set; }
        /// <summary>저장은 됐지만 알려야 할 것 ("저장되었습니다" 뒤에 붙인다).</summary>
        public string Warning { get; set; }
        public string Title { get; set; }
        public string Message { get; set; }

        public static EditResult Fail(string title, string message)
        {
            return new EditResult { Success = false, Title = title, Message = message };
        }
    }

    /// <summary>info.txt 를 다시 쓰고, 이름이 바뀌었으면 폴더·ZIP 이름을 바꾼다 (접두어와 .zip 은 유지).</summary>
    internal static class InfoEditService
    {
        public static EditResult Save(EditRequest req)
        {
            string name = (req.NewName ?? "").Trim();
            if (name.Length == 0)
                return EditResult.Fail("이름 없음", "프린터 이름을 입력해 주세요.");
            if (FileOps.Sanitize(name) != name)
                return EditResult.Fail("이름 확인", "이름에 쓸 수 없는 문자가 있습니다.\n\\ / : * ? \" < > | 와 끝의 점(.)은 쓸 수 없습니다.");

            string original = req.OriginalName ?? "";
            string stem = req.IsZip && original.EndsWith(".zip", StringComparison.OrdinalIgnoreCase)
                ? original.Substring(0, original.Length - 4) : original;
            string clean = req.CleanName ?? "";
            string prefix = clean.Length > 0 && stem.EndsWith(clean, StringComparison.Ordinal)
                ? stem.Substring(0, stem.Length - clean.Length) : "";
            string newFileName = prefix + name + (req.IsZip ? ".zip" : "");

            string dir = Path.GetDirectoryName(req.SourcePath);
            string target = Path.Combine(dir, newFileName);
            bool rename = !string.Equals(newFileName, original, StringComparison.Ordinal);
            bool sameItem = string.Equals(newFileName, original, StringComparison.OrdinalIgnoreCase);
            if (rename && !sameItem && FileOps.PathExists(target))
                return EditResult.Fail("이름 중복", "[" + name + "] 이름이 보관함에 이미 있습니다. 다른 이름을 입력해 주세요.");

            string ip = (req.Ip ?? "").Trim();
            string driver = (req.Driver ?? "").Trim();
            string info = (ip.Length == 0 ? "0.0.0.0" : ip) + "\r\n"
                        + (driver.Length == 0 ? PrinterInstallService.UnknownDriver : driver) + "\r\n"
                        + (req.Tag ?? "").Trim();

            if (req.IsZip)
                FileOps.UpdateZipInfo(req.SourcePath, info, req.HadExtractedMark);
            else
                FileOps.WriteTextUtf8Bom(Path.Combine(req.SourcePath, FileOps.InfoFileName),
                                         req.HadExtractedMark ? FileOps.WithExtractedMark(info) : info);

            if (rename)
            {
                try
                {
                    // 대소문자만 바뀌는 경우 Windows 는 바로 옮기지 못하므로 임시 이름을 거친다.
                    string step = sameItem ? Path.Combine(dir, Guid.NewGuid().ToString("N")) : target;
                    Move(req.SourcePath, step, req.IsZip);
                    if (sameItem) Move(step, target, req.IsZip);
                }
                catch (Exception ex)
                {
                    Logger.Warn("이름 바꾸기 실패: " + req.SourcePath + " → " + target + " / " + ex.Message);
                    return EditResult.Fail("이름 바꾸기 실패", "정보는 저장했지만 이름을 바꾸지 못했습니다.\n파일을 열고 있는 프로그램이 있는지 확인해 주세요.\n\n" + ex.Message);
                }
            }
            Logger.Info("프린터 정보 수정: " + original + (rename ? " → " + newFileName : "") + " / " + ip + " / " + driver);

            string warning = "";
            bool network;
            PrinterInstallService.ResolvePort(ip, out network);
            if (!network && ip.Length > 0 && ip != "0.0.0.0")
                warning = "주소 [" + ip + "] 에 점(.)이 없어 네트워크 주소가 아닌 로컬 포트 이름으로 설치됩니다.";
            string encoding = CmdBuilderService.EncodingProblem(name, driver, ip);
            if (encoding != null)
                warning += (warning.Length > 0 ? "\n\n" : "") + encoding;
            return new EditResult { Success = true, NewName = name, Warning = warning };
        }

        private static void Move(string from, string to, bool isZip)
        {
            if (isZip) File.Move(from, to);
            else Directory.Move(from, to);
        }
    }
}
