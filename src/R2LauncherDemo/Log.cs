/*
 * Appends exception reports to error.log under the local application data folder. A single lock
 * serialises writers, runs of identical reports are thinned out, and any failure of its own is
 * swallowed.
 */
using System;
using System.IO;
using System.Text;

namespace R2LauncherDemo
{
    /// <summary>
    /// 界面回调与进度事件都在高频跑，写失败绝不能把启动器弄挂掉。
    /// 文件放在 %LOCALAPPDATA%\R2LauncherDemo，方便玩家遇到问题时发给我们。
    /// </summary>
    static class Log
    {
        public static readonly string Dir =
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "R2LauncherDemo");
        public static string File { get { return Path.Combine(Dir, "error.log"); } }

        static readonly object gate = new object();

        static string last;
        static int repeat;

        public static void Error(string where, Exception ex)
        {
            try
            {
                lock (gate)
                {
                    // Reports match on their full ToString text. For one repeated report, copies
                    // 2–10 raise repeat to 1–9 and are dropped. The 11th is written as "(repeated
                    // 10x)", and after that only repeat 100 and each multiple of 1000 are written.
                    string msg = ex == null ? "(null)" : ex.ToString();
                    // 同一处异常会在进度事件里连发，不能每发一次就写一行，
                    // 否则一次下载就能把磁盘和这个文件都打满
                    if (msg == last) { repeat++; if (repeat != 10 && repeat != 100 && repeat % 1000 != 0) return; msg = "(repeated " + repeat + "x) " + ex.Message; }
                    else { last = msg; repeat = 0; }
                    Directory.CreateDirectory(Dir);
                    System.IO.File.AppendAllText(File, DateTime.Now.ToString("s") + " [" + where + "] " + msg + "\r\n", Encoding.UTF8);
                }
            }
            catch { }
        }
    }
}
