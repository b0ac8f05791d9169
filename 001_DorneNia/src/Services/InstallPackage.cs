using System.Collections.Generic;

namespace DorneNia.Services
{
    /// <summary>설치 CMD 로 만들 프린터 1대의 원본.</summary>
    internal sealed class PackageSource
    {
        public string Name { get; set; }
        public string Address { get; set; }
        public string Driver { get; set; }
        /// <summary>드라이버 폴더 또는 ZIP 의 경로.</summary>
        public string Source { get; set; }
        public bool SourceIsZip { get; set; }
    }

    /// <summary>설치 스크립트 하나에 담는 프린터와 드라이버.</summary>
    internal sealed class InstallPackage
    {
        public InstallPackage()
        {
            Items = new List<PackageItem>();
            Drivers = new List<PackageDriver>();
        }

        public bool ConfirmBeforeInstall { get; set; }
        public bool ForceSimplex { get; set; }
        public List<PackageItem> Items { get; private set; }
        public List<PackageDriver> Drivers { get; private set; }
    }

    internal sealed class PackageItem
    {
        public string Name { get; set; }
        public string Address { get; set; }
        public string Driver { get; set; }
        /// <summary>PackageDriver.Id — 같은 드라이버는 한 벌만 싣는다.</summary>
        public int DriverId { get; set; }
    }

    internal sealed class PackageDriver
    {
        public int Id { get; set; }
        public byte[] ZipBytes { get; set; }
    }
}
