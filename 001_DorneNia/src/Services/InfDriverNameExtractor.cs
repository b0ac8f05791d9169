using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using DorneNia.Core;

namespace DorneNia.Services
{
    /// <summary>
    /// 드라이버 폴더의 .inf 에서 모델(드라이버) 이름을 읽는다.
    /// [Manufacturer] → 모델 섹션(장식 .NTamd64 등 포함) → 줄 왼쪽의 이름, %토큰% 은 [Strings] 로 푼다.
    /// </summary>
    internal static class InfDriverNameExtractor
    {
        public static List<string> Extract(string folder)
        {
            var names = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                foreach (string inf in Directory.GetFiles(folder, "*.inf", SearchOption.AllDirectories))
                {
                    try { ReadModels(File.ReadAllText(inf, Encoding.Default), names); }
                    catch (Exception ex) { Logger.Warn("INF 읽기 실패: " + inf + " / " + ex.Message); }
                }
            }
            catch (Exception ex) { Logger.Warn("INF 찾기 실패: " + folder + " / " + ex.Message); }
            return new List<string>(names);
        }

        internal static void ReadModels(string text, ICollection<string> names)
        {
            // 섹션 이름(소문자) → 줄 목록
            var sections = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            List<string> current = null;
            foreach (string raw in text.Replace("\r", "").Split('\n'))
            {
                string line = StripComment(raw).Trim();
                if (line.Length == 0) continue;
                if (line.StartsWith("[", StringComparison.Ordinal) && line.EndsWith("]", StringComparison.Ordinal))
                {
                    string name = line.Substring(1, line.Length - 2).Trim();
                    if (!sections.TryGetValue(name, out current)) sections[name] = current = new List<string>();
                    continue;
                }
                if (current != null) current.Add(line);
            }

            var strings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            List<string> lines;
            if (sections.TryGetValue("Strings", out lines))
                foreach (string l in lines)
                {
                    int eq = l.IndexOf('=');
                    if (eq > 0) strings[l.Substring(0, eq).Trim()] = Unquote(l.Substring(eq + 1).Trim());
                }

            if (!sections.TryGetValue("Manufacturer", out lines)) return;
            foreach (string l in lines)
            {
                int eq = l.IndexOf('=');
                if (eq < 0) continue;
                string[] parts = l.Substring(eq + 1).Split(',');
                string model = parts[0].Trim();
                var targets = new List<string> { model };
                for (int i = 1; i < parts.Length; i++)
                    if (parts[i].Trim().Length > 0) targets.Add(model + "." + parts[i].Trim());

                foreach (string section in targets)
                {
                    List<string> models;
                    if (!sections.TryGetValue(section, out models)) continue;
                    foreach (string m in models)
                    {
                        int meq = m.IndexOf('=');
                        if (meq <= 0) continue;
                        string name = Resolve(m.Substring(0, meq).Trim(), strings);
                        if (name.Length > 0) names.Add(name);
                    }
                }
            }
        }

        private static string Resolve(string value, Dictionary<string, string> strings)
        {
            string v = Unquote(value);
            if (v.Length > 2 && v.StartsWith("%", StringComparison.Ordinal) && v.EndsWith("%", StringComparison.Ordinal))
            {
                string s;
                return strings.TryGetValue(v.Substring(1, v.Length - 2), out s) ? s : "";
            }
            return v;
        }

        private static string Unquote(string s)
        {
            return s.Length >= 2 && s.StartsWith("\"", StringComparison.Ordinal) && s.EndsWith("\"", StringComparison.Ordinal)
                ? s.Substring(1, s.Length - 2) : s;
        }

        // 따옴표 밖의 ';' 부터는 주석이다.
        private static string StripComment(string line)
        {
            bool quoted = false;
            for (int i = 0; i < line.Length; i++)
            {
                if (line[i] == '"') quoted = !quoted;
                else if (line[i] == ';' && !quoted) return line.Substring(0, i);
            }
            return line;
        }
    }
}
