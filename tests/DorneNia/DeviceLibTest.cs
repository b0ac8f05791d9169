using System;
using System.IO;
using System.IO.Compression;
using System.Text;
using DorneNia.Core;
using Xunit;

namespace PaKit.Tests.DorneNia
{
    // 보관함(Device_Lib)은 시험 바이너리 폴더(AppPaths.BaseDir) 아래 하나뿐이라 이 모음의 시험은 차례로 돈다.
    [CollectionDefinition("Device_Lib")]
    public sealed class DeviceLibCollection { }

    /// <summary>시험마다 빈 보관함을 만들고 끝나면 지운다.</summary>
    public abstract class DeviceLibTest : IDisposable
    {
        protected DeviceLibTest()
        {
            Clean();
            Directory.CreateDirectory(Lib);
        }

        public void Dispose()
        {
            Clean();
            if (Directory.Exists(Outside)) Directory.Delete(Outside, true);
        }

        /// <summary>보관함 밖의 시험 폴더 (끌어다 놓는 원본 자리).</summary>
        protected readonly string Outside = Path.Combine(Path.GetTempPath(), "pakit-" + Guid.NewGuid().ToString("N"));

        private static void Clean()
        {
            if (Directory.Exists(AppPaths.DeviceLibDir)) Directory.Delete(AppPaths.DeviceLibDir, true);
        }

        protected static string Lib { get { return AppPaths.DeviceLibDir; } }

        /// <summary>보관함 밖(시험 폴더)에 드라이버 폴더를 만든다: 이름=내용 쌍.</summary>
        protected static string MakeFolder(string parent, string name, params string[] files)
        {
            string dir = Path.Combine(parent, name);
            Directory.CreateDirectory(dir);
            for (int i = 0; i + 1 < files.Length; i += 2)
            {
                string path = Path.Combine(dir, files[i]);
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, files[i + 1], new UTF8Encoding(true));
            }
            return dir;
        }

        protected static string MakeZip(string parent, string name, params string[] files)
        {
            Directory.CreateDirectory(parent);
            string path = Path.Combine(parent, name);
            using (ZipArchive zip = ZipFile.Open(path, ZipArchiveMode.Create))
                for (int i = 0; i + 1 < files.Length; i += 2)
                    using (var w = new StreamWriter(zip.CreateEntry(files[i]).Open(), new UTF8Encoding(true)))
                        w.Write(files[i + 1]);
            return path;
        }

        protected static string ZipText(string zipPath, string entry)
        {
            using (ZipArchive zip = ZipFile.OpenRead(zipPath))
            {
                ZipArchiveEntry e = zip.GetEntry(entry);
                if (e == null) return null;
                using (var r = new StreamReader(e.Open(), Encoding.UTF8)) return r.ReadToEnd();
            }
        }
    }
}
