/*
 * Works out the installed product's version and asks the update service whether a newer one is
 * published. VersionName prefers a version.json in the base directory whose productKey fits the
 * requested product, and otherwise falls back to the assembly version of the product's dll. In a
 * development checkout it writes a debug version.json itself. Plugin picks the product key from
 * version.json, then from the HKCU registry value, then from the id argument, and queries
 * SoftwareUpdate through geturl. It returns an UpdateConfiguration only when the server's version
 * is newer and Available is "2". Separate lookup helpers map Chinese product names to ids and ids
 * to English names.
 */
using Miravik.Common;
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Reflection;


namespace Miravik.License
{
    /// <summary>
    /// 选择FileName入口 API
    /// </summary>
    public class LocaleConfigurationFile
    {
        private const string ProductKeyMelraTec = "MelraTec";
        private const string ProductKeyClipWise = "ClipWise";
        /// <summary>
        /// Returned whenever software updates are disabled, and written into every generated debug
        /// version.json.
        /// </summary>
        private const string LocalDebugSuiteVersion = "7.1.0.1";

        /// <summary>
        /// get file version
        /// </summary>
		public static string VersionName(string productName = "MelraTec")
        {
            // With updates disabled, no file or assembly is read.
            if (!MiravikInfo.SoftwareUpdatesEnabled) return LocalDebugSuiteVersion;
            try
            {
                string currentPath = AppDomain.CurrentDomain.BaseDirectory;
                // A parsable version from version.json wins. Otherwise the dll named after
                // productName is loaded from the base directory with Assembly.LoadFile. A missing
                // or unloadable dll ends in the catch.
                string jsonVersion = VersionNameFromJson(currentPath, productName);
                if (!string.IsNullOrWhiteSpace(jsonVersion)) return jsonVersion;
                // 获取版本号（从程序集版本中获取）
                var assembly = Assembly.LoadFile(currentPath + "\\" + productName + ".dll");

                var version = assembly.GetName().Version;
                return version.ToString();
            }
            catch (Exception ex)
            {
                Console.WriteLine("获取版本号失败：" + ex.Message);
                // Failure returns null here, unlike VersionNameFromJson, which returns empty.
                return null;
            }

        }

        /// <summary>
        /// ClipWise maps to the "IxmeZo" assembly, and any other key maps to "MelraTec".
        /// </summary>
        private static string LocalVersionName(string productKey)
        {
            // The key is first mapped to an assembly name, for example ClipWise to IxmeZo. When
            // the JSON gives nothing, VersionName repeats the JSON check before trying the
            // assembly.
            var jsonVersion = VersionNameFromJson(AppDomain.CurrentDomain.BaseDirectory, ProductKeyToVersionAssemblyName(productKey));
            if (!string.IsNullOrWhiteSpace(jsonVersion)) return jsonVersion;
            return VersionName(ProductKeyToVersionAssemblyName(productKey));
        }

        private static string VersionNameFromJson(string currentPath, string productName)
        {
            try
            {
                var versionPath = Path.Combine(currentPath, "version.json");
                var expectedProductKey = ProductNameToProductKey(productName);
                // In a development checkout, a missing version.json is created with
                // LocalDebugSuiteVersion, so local runs report that version.
                if (!File.Exists(versionPath) && IsLocalDevelopmentPath(currentPath))
                    WriteLocalDebugVersionJson(versionPath, expectedProductKey);
                if (!File.Exists(versionPath)) return string.Empty;
                var version = JObject.Parse(File.ReadAllText(versionPath));
                // An unknown or missing productKey normalizes to empty, and an empty key skips the
                // product check. A file without a recognised key is therefore accepted for any
                // product.
                var productKey = NormalizeProductKey((string)version["productKey"]);
                var expected = NormalizeProductKey(expectedProductKey);
                if (!string.IsNullOrWhiteSpace(productKey) && !string.IsNullOrWhiteSpace(expected) &&
                    !string.Equals(productKey, expected, StringComparison.OrdinalIgnoreCase))
                {
                    // A mismatched file is overwritten with the requested product's debug file
                    // only in a development checkout. Elsewhere the file is left alone and empty
                    // is returned.
                    if (IsLocalDevelopmentPath(currentPath))
                    {
                        WriteLocalDebugVersionJson(versionPath, expectedProductKey);
                        return LocalDebugSuiteVersion;
                    }
                    return string.Empty;
                }
                // suiteVersion takes precedence over version. The value is trimmed and normalized
                // through Version, so " 7.1.0 " gives "7.1.0", while a one-part value such as "7"
                // fails to parse and gives empty.
                var suiteVersion = ((string)version["suiteVersion"] ?? (string)version["version"] ?? string.Empty).Trim();
                return Version.TryParse(suiteVersion, out var parsedVersion) ? parsedVersion.ToString() : string.Empty;
            }
            catch (Exception ex)
            {
                Console.WriteLine("读取version.json失败：" + ex.Message);
                return string.Empty;
            }
        }

        private static void WriteLocalDebugVersionJson(string versionPath, string productKey)
        {
            // The JSON is built by concatenation without escaping. Callers pass only the constant
            // keys from ProductNameToProductKey.
            var content = "{" + Environment.NewLine +
                          "  \"productKey\": \"" + productKey + "\"," + Environment.NewLine +
                          "  \"suiteVersion\": \"" + LocalDebugSuiteVersion + "\"" + Environment.NewLine +
                          "}";
            File.WriteAllText(versionPath, content);
        }

        /// <summary>
        /// Walks from the given directory up to the root, looking in each ancestor for the solution
        /// file or an .svn folder. Any access error ends the walk with false.
        /// </summary>
        private static bool IsLocalDevelopmentPath(string currentPath)
        {
            try
            {
                var directory = new DirectoryInfo(currentPath);
                while (directory != null)
                {
                    if (File.Exists(Path.Combine(directory.FullName, "MiravikSolution.sln")) ||
                        Directory.Exists(Path.Combine(directory.FullName, ".svn")))
                        return true;
                    directory = directory.Parent;
                }
            }
            catch
            {
            }
            return false;
        }

        /// <summary>
        /// Uses the same names as NormalizeProductKey, but unknown names default to MelraTec
        /// instead of empty.
        /// </summary>
        private static string ProductNameToProductKey(string productName)
        {
            // Unlike NormalizeProductKey, null, blank or unknown names give MelraTec, so
            // VersionNameFromJson always has a non-empty expected key.
            switch ((productName ?? string.Empty).Trim().ToLowerInvariant())
            {
                case "clipwise":
                case "大眼夹ppt助手":
                case "ixmezo":
                case "braneren":
                case "prirevex":
                case "大眼夹":
                case "大眼夹excel助手":
                case "大眼夹word助手":
                    return ProductKeyClipWise;
                case "易造价":
                case "melratec":
                case "cost":
                default:
                    return ProductKeyMelraTec;
            }
        }

        private static string ProductKeyToVersionAssemblyName(string productKey)
        {
            // Any key that does not normalize to ClipWise, including empty, gives MelraTec.
            return NormalizeProductKey(productKey) == ProductKeyClipWise
                ? "IxmeZo"
                : ProductKeyMelraTec;
        }

        private static string NormalizeProductKey(string productKey)
        {
            switch ((productKey ?? string.Empty).Trim().ToLowerInvariant())
            {
                case "clipwise":
                case "大眼夹ppt助手":
                case "ixmezo":
                case "braneren":
                case "prirevex":
                case "大眼夹":
                case "大眼夹excel助手":
                case "大眼夹word助手":
                    return ProductKeyClipWise;
                case "易造价":
                case "melratec":
                case "cost":
                    return ProductKeyMelraTec;
                default:
                    return string.Empty;
            }
        }

        private static string ReadInstalledProductKey()
        {
            try
            {
                // Reads the Product value under HKCU. A missing key, a missing value or an unknown
                // name gives empty through NormalizeProductKey, and so does any exception.
                using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey("Software\\Microsoft\\Miravik"))
                {
                    return NormalizeProductKey(key?.GetValue("Product")?.ToString());
                }
            }
            catch
            {
                return string.Empty;
            }
        }

        private static string ReadLocalVersionProductKey()
        {
            try
            {
                // Unlike VersionNameFromJson, this never creates the file, and a parse error gives
                // empty.
                var versionPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "version.json");
                if (!File.Exists(versionPath)) return string.Empty;
                var version = JObject.Parse(File.ReadAllText(versionPath));
                return NormalizeProductKey((string)version["productKey"]);
            }
            catch
            {
                return string.Empty;
            }
        }

        private static string IdToProductKey(string id)
        {
            var normalizedId = (id ?? string.Empty).Trim();
            // Ids "2" to "4" map to ClipWise; null, blank or any other id maps to MelraTec.
            return normalizedId == "2" || normalizedId == "3" || normalizedId == "4"
                ? ProductKeyClipWise
                : ProductKeyMelraTec;
        }

        public static JObject geturl(string strUrl, string formData)
        {
            JObject result = null;
            // A blank reply or "0" gives null. Any other text goes to JObject.Parse, so non-JSON
            // text throws to the caller.
            var cloudResult = CloundUrlMethod.SetClound(strUrl, formData);
            if (!string.IsNullOrWhiteSpace(cloudResult) && cloudResult != "0")
            {
                result = JObject.Parse(cloudResult);
            }
            return result;
        }



        /// <summary>
        /// For example, "大眼夹Excel助手" gives 2, which gives "IxmeZo".
        /// </summary>
        public static string ChProductNameToEnName(string productName)
        {
            return IdToEnProductName(ChProductNameToId(productName).ToString());
        }

        public static int ChProductNameToId(string productName)
        {
            int id;
            // Matching ignores case, so "大眼夹Excel助手" matches. Unknown names map to 1, the same as
            // 易造价, and a null name throws NullReferenceException.
            switch (productName.ToLowerInvariant())
            {
                case "易造价": id = 1; break;
                case "大眼夹excel助手": id = 2; break;
                case "大眼夹word助手": id = 3; break;
                case "大眼夹ppt助手": id = 4; break;
                default: id = 1; break;
            }
            return id;
        }

        public static string IdToEnProductName(string id)
        {
            string productName;
            // Unknown ids fall back to MelraTec, and a null id throws NullReferenceException.
            switch (id.ToLowerInvariant())
            {
                case "1": productName = "MelraTec"; break;
                case "2": productName = "IxmeZo"; break;
                case "3": productName = "PrireVex"; break;
                case "4": productName = "BraneRen"; break;
                default: productName = "MelraTec"; break;
            }
            return productName;
        }

        /// <summary>
        /// 插件方式更新
        /// </summary>
        /// <param name="productId">1：易造价shell升级 2：cwexcel升级 3：cword升级 4：cppt升级</param>
        public static UpdateConfiguration Plugin(string productId = "1")
        {
            // Returns null rather than an empty configuration when updates are disabled or no
            // newer update qualifies.
            if (!MiravikInfo.SoftwareUpdatesEnabled) return null;
            var result = new UpdateConfiguration();
            // The key from version.json overrides the registry, which overrides the id. For
            // example, id "3" gives ClipWise, but a version.json with productKey "MelraTec"
            // replaces it.
            var productKey = IdToProductKey(productId);
            var localProductKey = ReadLocalVersionProductKey();
            if (!string.IsNullOrWhiteSpace(localProductKey))
                productKey = localProductKey;
            else
            {
                var installedProductKey = ReadInstalledProductKey();
                if (!string.IsNullOrWhiteSpace(installedProductKey))
                    productKey = installedProductKey;
            }

            // The product key is URI-escaped into the query, and an empty form body is sent.
            var obj = geturl("/serve/FunctionAPI.ashx?action=SoftwareUpdate&productKey=" + Uri.EscapeDataString(productKey), "");
            // A missing StatusCode or one other than "200", missing or empty data, or a first
            // element that is not an object each give null. Only the first element of data is
            // examined.
            if (obj == null || obj["StatusCode"] == null || obj["StatusCode"].ToString() != "200")
                return null;
            if (!(obj["data"] is JArray arr) || arr.Count == 0)
                return null;
            if (!(arr[0] is JObject updateInfo))
                return null;
            if (!Version.TryParse((string)updateInfo["Version"], out var latestVersion))
                return null;
            if (!Version.TryParse(LocalVersionName(productKey), out var localVersion))
                localVersion = new Version(0, 0, 0, 0);

            var available = (string)updateInfo["Available"];
            if (latestVersion.CompareTo(localVersion) > 0 && available == "2")
            {
                // A missing Id becomes 0, and missing string fields become empty.
                result.Id = updateInfo["Id"] == null ? 0 : (int)updateInfo["Id"];
                result.Version = (string)updateInfo["Version"] ?? "";
                result.UpdateDescription = (string)updateInfo["UpdateDescription"] ?? "";
                // UpdateTime is local time truncated to whole seconds by the format round trip. It
                // is not taken from the server.
                result.UpdateTime = DateTime.Parse(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                result.UpdateFiles = (string)updateInfo["UpdateFiles"] ?? "";
                result.Available = (string)updateInfo["Available"] ?? "";
                result.Publisher = (string)updateInfo["Publisher"] ?? "";
                result.FileType = (string)updateInfo["FileType"] ?? "";
                return result;
            }

            return null;
        }

    }
}
