using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace PaKit.Tests.DorneNia
{
    // 없는 StaticResource·FindResource 는 창을 여는 순간 예외가 난다 (TryFindResource 는 없으면 기본값). WPF 가 없는 이 기계에서는 소스로 확인한다.
    public sealed class ResourceTests
    {
        private static string SourceDir()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (dir != null && !File.Exists(Path.Combine(dir, "PA-Kit.slnx"))) dir = Path.GetDirectoryName(dir);
            Assert.NotNull(dir);
            return Path.Combine(dir, "001_DorneNia", "src");
        }

        private static string[] Keys(string text)
        {
            return Regex.Matches(text, "x:Key=\"([^\"]+)\"").Cast<Match>().Select(m => m.Groups[1].Value).ToArray();
        }

        [Fact]
        public void Every_resource_key_the_windows_look_up_is_defined()
        {
            string src = SourceDir();
            string[] app = Keys(File.ReadAllText(Path.Combine(src, "App.xaml")));
            var missing = Directory.GetFiles(src, "*.*", SearchOption.AllDirectories)
                .Where(f => f.EndsWith(".xaml") || f.EndsWith(".cs"))
                .SelectMany(f =>
                {
                    string text = File.ReadAllText(f);
                    string[] local = Keys(text);
                    return Regex.Matches(text, "(?:StaticResource|DynamicResource) (\\w+)|(?<!Try)FindResource\\(\"(\\w+)\"\\)").Cast<Match>()
                        .Select(m => m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value)
                        .Where(k => !app.Contains(k) && !local.Contains(k))
                        .Select(k => Path.GetFileName(f) + ": " + k);
                })
                .ToList();
            Assert.Empty(missing);
            Assert.Contains("GeoChevronRight", app);
        }
    }
}
