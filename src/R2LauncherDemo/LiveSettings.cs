/*
 * Reads live.json beside the executable into the live-mode settings. client_dir, public_key and
 * config_urls are required, and the unchecked indexer and casts throw if one is missing or is not
 * a string or an array.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Web.Script.Serialization;

namespace R2LauncherDemo
{
    /// <summary>
    /// 实际模式的设置：exe 同目录的 live.json。没有这个文件就是演示模式；文件坏了会抛出，由 Program 记日志后转演示。
    /// </summary>
    sealed class LiveSettings
    {
        public string ClientDir;
        public string DataDir;
        public string Region;                 // null：按界面语言选下载地区
        public string PublicKey;
        public List<string> ConfigUrls = new List<string>();

        public static LiveSettings Load()
        {
            string file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "live.json");
            if (!File.Exists(file)) return null;
            var d = (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(File.ReadAllText(file));
            object v;
            var s = new LiveSettings
            {
                ClientDir = (string)d["client_dir"],
                DataDir = d.TryGetValue("data_dir", out v) && v is string ? (string)v : Log.Dir,
                Region = d.TryGetValue("region", out v) ? v as string : null,
                PublicKey = (string)d["public_key"],
            };
            // config_urls must deserialize to an object array. Any element that is not a string
            // makes the cast throw.
            foreach (object u in (object[])d["config_urls"]) s.ConfigUrls.Add((string)u);
            return s;
        }
    }
}
