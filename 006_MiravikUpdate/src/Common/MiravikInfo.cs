/*
 * Process-wide static values for the running product; Domain comes from an environment variable
 * when it is set and otherwise uses a built-in default.
 */
using System;
using System.Drawing;
using System.IO;

namespace Miravik.Update.Common
{
    public class MiravikInfo
    {
        public static string CurrentPath = AppDomain.CurrentDomain.BaseDirectory;
        public static string Domain = Environment.GetEnvironmentVariable("MIRAVIK_UPDATE_BASE_URL") ?? "https://www.product.example/app";
        public static string ProductName;
        public static string ProductKey;
        public static string Version = string.Empty;
        public static Icon logo = null;

        /// <summary>
        /// Resolves a relative path against the application's base directory and returns it as a
        /// file URI.
        /// </summary>
        public static string GetLocalUrl(string url) => new Uri(Path.Combine(CurrentPath, url)).AbsoluteUri;
    }
}
