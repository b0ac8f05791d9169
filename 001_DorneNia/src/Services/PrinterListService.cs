/*
 * Builds the list of installable printers by pairing items from the device library folder with a
 * snapshot of the printers already installed. LoadAsync fetches the installed snapshot, reusing a
 * cached one unless asked to refresh, and scans the library on a worker thread. It passes both to
 * PrinterListBuilder.Build, which filters the items, derives each clean name and assigns an
 * install state. The result carries the entries together with the snapshot they were compared
 * against.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using DorneNia.Core;
using DorneNia.Models;
using DorneNia.Settings;

namespace DorneNia.Services
{
    internal sealed class PrinterListResult
    {
        public PrinterListResult(List<PrinterEntry> entries, InstalledSnapshot installed)
        {
            Entries = entries;
            Installed = installed;
        }

        public List<PrinterEntry> Entries { get; private set; }
        public InstalledSnapshot Installed { get; private set; }
    }

    static class PrinterListService
    {
        /// <summary>
        /// Shared across all calls. A filter change with refreshInstalled false reuses this
        /// snapshot instead of querying again.
        /// </summary>
        private static InstalledSnapshot _cache;

        /// <summary>
        /// 장비 보관함과 설치 현황을 합쳐 설치 대상 목록을 만든다.
        /// 설치 현황은 캐시해 두고, refreshInstalled 이거나 캐시가 없을 때만 다시 조회한다.
        /// </summary>
        public static async Task<PrinterListResult> LoadAsync(string filter, bool refreshInstalled)
        {
            InstalledSnapshot installed = _cache;
            if (refreshInstalled || installed == null)
            {
                installed = await InstalledPrinterService.QueryAsync();
                _cache = installed;
            }

            // The library scan runs on the thread pool through Task.Run and is repeated on every
            // load, unlike the installed snapshot.
            List<LibraryItem> library = await Task.Run(
                () => LibraryScanner.Scan(AppPaths.DeviceLibDir));

            List<PrinterEntry> entries = PrinterListBuilder.Build(library, installed, filter, SettingsService.Current);

            Logger.Info("목록 구성: 보관함 " + library.Count + "건 중 " + entries.Count + "건 표시 / "
                        + "설치 프린터 " + installed.ByName.Count + "대 / 조회 "
                        + (installed.Success ? "성공" : "실패"));

            return new PrinterListResult(entries, installed);
        }
    }

    static class PrinterListBuilder
    {
        public static List<PrinterEntry> Build(IEnumerable<LibraryItem> library, InstalledSnapshot installed,
                                               string filter, AppSettings settings)
        {
            Regex prefixRegex = BuildPrefixRegex(settings);
            var result = new List<PrinterEntry>();

            foreach (LibraryItem item in library)
            {
                if (!MatchesFilter(item, filter)) continue;

                // Only one prefix match at the start is removed, and for ZIP items a trailing .zip
                // as well. For example, with PrefixIncoming "NEW_", the item "NEW_ Office.zip"
                // becomes "Office", the name compared with installed printers.
                string cleanName = prefixRegex.Replace(item.Name, "", 1);
                if (item.Kind == SourceKind.Zip && cleanName.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
                {
                    cleanName = cleanName.Substring(0, cleanName.Length - 4);
                }

                InstallState state = InstallState.NotInstalled;
                string existing = "";
                // A name match takes precedence, so an item installed under its clean name is
                // never also flagged for an address conflict.
                if (installed.ByName.ContainsKey(cleanName))
                {
                    state = InstallState.Installed;
                }
                else if (item.Address != "0.0.0.0" && installed.ByAddress.ContainsKey(item.Address))
                {
                    state = InstallState.AddressConflict;
                    existing = installed.ByAddress[item.Address];
                }

                result.Add(new PrinterEntry(item.Name, item.Address, item.Driver, item.Tag, item.Note,
                                            item.Kind, item.Path, cleanName, state, existing));
            }
            return result;
        }

        private static bool MatchesFilter(LibraryItem item, string filter)
        {
            if (string.IsNullOrEmpty(filter)) return true;
            // Note is not searched; each field gets a case-insensitive substring test.
            return Contains(item.Name, filter) || Contains(item.Address, filter)
                   || Contains(item.Driver, filter) || Contains(item.Tag, filter);
        }

        private static bool Contains(string text, string part)
        {
            return (text ?? "").IndexOf(part, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static Regex BuildPrefixRegex(AppSettings settings)
        {
            var parts = new List<string>();
            if (!string.IsNullOrEmpty(settings.PrefixIncoming))
            {
                parts.Add(Regex.Escape(settings.PrefixIncoming) + @"\s*");
            }
            if (!string.IsNullOrEmpty(settings.PrefixSmartInstall))
            {
                parts.Add(Regex.Escape(settings.PrefixSmartInstall) + @"\s*");
            }
            // With no prefixes configured, "(?!)" is a pattern that never matches, so names pass
            // through unchanged.
            if (parts.Count == 0) return new Regex("(?!)");
            // Escape makes the prefix text literal, \s* also consumes any whitespace after it, and
            // ^ anchors the match at the start of the name.
            return new Regex("^(?:" + string.Join("|", parts) + ")", RegexOptions.IgnoreCase);
        }
    }
}
