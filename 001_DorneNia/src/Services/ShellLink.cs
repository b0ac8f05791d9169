using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using DorneNia.Core;

namespace DorneNia.Services
{
    /// <summary>Windows 바로가기(.lnk)를 셸의 COM 개체(WScript.Shell)로 만든다.</summary>
    internal static class ShellLink
    {
        public static bool Create(string lnkPath, string target, string description)
        {
            object shell = null, link = null;
            try
            {
                Type t = Type.GetTypeFromProgID("WScript.Shell");
                if (t == null) return false;
                shell = Activator.CreateInstance(t);
                link = t.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { lnkPath });
                Type lt = link.GetType();
                lt.InvokeMember("TargetPath", BindingFlags.SetProperty, null, link, new object[] { target });
                lt.InvokeMember("Description", BindingFlags.SetProperty, null, link, new object[] { description ?? "" });
                lt.InvokeMember("Save", BindingFlags.InvokeMethod, null, link, null);
                return File.Exists(lnkPath);
            }
            catch (Exception ex)
            {
                Logger.Warn("바로가기 만들기 실패: " + lnkPath + " / " + ex.Message);
                return false;
            }
            finally
            {
                if (link != null && Marshal.IsComObject(link)) Marshal.FinalReleaseComObject(link);
                if (shell != null && Marshal.IsComObject(shell)) Marshal.FinalReleaseComObject(shell);
            }
        }
    }
}
