/*
 * Works out which product, MelraTec or ClipWise, is installed and which version it has, then asks
 * the update server whether a newer release is available. Many aliases are collapsed into the two
 * keys by NormalizeProductKey, which most of the mapping methods go through. The local version
 * comes first from version.json beside the executable and otherwise from the file version of the
 * product's assembly; inside a development tree a placeholder version.json is written.
 * PluginByProductKey queries the server through geturl and compares the server version with the
 * local one. It returns an UpdateConfiguration only when an update is available, and records
 * failures in the static UpdateCheckError property.
 */
using Miravik.Update;
using Miravik.Update.Common;
using LogHelper = Miravik.Common.LogHelper;
using UpdateConfiguration = Miravik.Common.UpdateConfiguration;
using Newtonsoft.Json.Linq;
using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using Miravik.Update.Update;
using Microsoft.Win32;

public class LocaleConfigurationFile
{
    public const string ProductKeyMelraTec = "MelraTec";
    public const string ProductKeyClipWise = "ClipWise";
    /// <summary>
    /// Written into generated debug manifests and returned after a key rewrite; a server version
    /// then counts as newer only if its major part exceeds 9999.
    /// </summary>
    private const string LocalDebugSuiteVersion = "9999.0.0.0";

    public static string VersionName(string productName = ProductKeyMelraTec)
    {
        try
        {
            FileVersionInfo fileVersionInfo = FileVersionInfo.GetVersionInfo(AppDomain.CurrentDomain.BaseDirectory + "\\" + productName + ".dll");
            return string.IsNullOrWhiteSpace(fileVersionInfo.FileVersion) ? "0.0.0.0" : fileVersionInfo.FileVersion;
        }
        catch (Exception ex)
        {
            Console.WriteLine("获取版本号失败：" + ex.Message);
            return "0.0.0.0";
        }
    }

    /// <summary>
    /// version.json wins over the assembly version; for key "ClipWise" the fallback reads
    /// IxmeZo.dll, and any other key reads MelraTec.dll.
    /// </summary>
    public static string LocalVersionName(string productKey)
    {
        string versionFromJson = VersionNameFromJson(productKey);
        if (!string.IsNullOrWhiteSpace(versionFromJson))
            return versionFromJson;

        return VersionName(ProductKeyToVersionAssemblyName(productKey));
    }

    private static string VersionNameFromJson(string productKey)
    {
        try
        {
            string versionPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "version.json");
            // With no manifest in a development checkout, a placeholder is created so the check
            // below finds it and the debug version is reported.
            if (!File.Exists(versionPath) && IsLocalDevelopmentPath(AppDomain.CurrentDomain.BaseDirectory))
                WriteLocalDebugVersionJson(versionPath, NormalizeProductKey(productKey));
            if (!File.Exists(versionPath))
                return string.Empty;

            JObject manifest = JObject.Parse(File.ReadAllText(versionPath));
            string jsonProductKey = NormalizeProductKey((string)manifest["productKey"]);
            string expectedProductKey = NormalizeProductKey(productKey);
            // Only a definite mismatch is rejected; if either key is unknown, the manifest is
            // accepted as it stands.
            if (!string.IsNullOrWhiteSpace(jsonProductKey) && !string.IsNullOrWhiteSpace(expectedProductKey)
                && !string.Equals(jsonProductKey, expectedProductKey, StringComparison.OrdinalIgnoreCase))
            {
                // In development the manifest is rewritten for the requested product and the
                // placeholder version is returned directly, without parsing the file again.
                if (IsLocalDevelopmentPath(AppDomain.CurrentDomain.BaseDirectory))
                {
                    WriteLocalDebugVersionJson(versionPath, expectedProductKey);
                    return LocalDebugSuiteVersion;
                }
                return string.Empty;
            }

            // suiteVersion takes precedence over version; the value is trimmed and re-rendered by
            // Version, so " 1.2.3 " becomes "1.2.3", while a non-numeric value yields empty.
            return Version.TryParse(((string)manifest["suiteVersion"] ?? (string)manifest["version"] ?? string.Empty).Trim(), out Version parsedVersion)
                ? parsedVersion.ToString()
                : string.Empty;
        }
        catch (Exception ex)
        {
            Console.WriteLine("读取version.json失败：" + ex.Message);
            return string.Empty;
        }
    }

    private static void WriteLocalDebugVersionJson(string versionPath, string productKey)
    {
        // An empty key falls back to MelraTec, so the manifest always names a product.
        string localProductKey = string.IsNullOrWhiteSpace(productKey) ? ProductKeyMelraTec : productKey;
        string json = "{" + Environment.NewLine +
                      "  \"productKey\": \"" + localProductKey + "\"," + Environment.NewLine +
                      "  \"suiteVersion\": \"" + LocalDebugSuiteVersion + "\"" + Environment.NewLine +
                      "}";
        File.WriteAllText(versionPath, json);
    }

    /// <summary>
    /// Walks from the given directory up to the root, looking for the solution file or an .svn
    /// folder; any path or IO error is swallowed and counts as not a development path.
    /// </summary>
    private static bool IsLocalDevelopmentPath(string currentPath)
    {
        try
        {
            DirectoryInfo directory = new DirectoryInfo(currentPath);
            while (directory != null)
            {
                if (File.Exists(Path.Combine(directory.FullName, "MiravikSolution.sln"))
                    || Directory.Exists(Path.Combine(directory.FullName, ".svn")))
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
    /// Returns null when the response is blank or the literal "0"; otherwise the body must be a
    /// JSON object, or JObject.Parse throws to the caller.
    /// </summary>
    public static JObject geturl(string strUrl, String formData)
    {
        JObject jo = null;
        String returnResult = CloundUrlMethod.SetClound(strUrl, formData);
        if (!string.IsNullOrWhiteSpace(returnResult) && returnResult != "0")
            jo = JObject.Parse(returnResult);
        return jo;
    }

    /// <summary>
    /// Goes through the numeric id, so unknown names end up as MelraTec; for example "大眼夹Word助手"
    /// lowercases to a match, gives 3 and then "PrireVex".
    /// </summary>
    public static string ChProductNameToEnName(string productName)
    {
        var num = ChProductNameToId(productName);
        return IdToEnProductName(num.ToString());
    }

    /// <summary>
    /// Matching is trimmed and case-insensitive. Unrecognised input returns empty rather than a
    /// default, so each caller picks its own fallback.
    /// </summary>
    public static string NormalizeProductKey(string productKey)
    {
        if (string.IsNullOrWhiteSpace(productKey))
            return string.Empty;

        switch (productKey.Trim().ToLowerInvariant())
        {
            case "melratec":
            case "cost":
            case "易造价":
                return ProductKeyMelraTec;
            case "大眼夹excel助手":
            case "大眼夹":
            case "clipwise":
            case "大眼夹ppt助手":
            case "ixmezo":
            case "braneren":
            case "prirevex":
            case "大眼夹word助手":
                return ProductKeyClipWise;
            default:
                return string.Empty;
        }
    }

    /// <summary>
    /// A missing registry key or value normalises to empty, and registry errors also return empty.
    /// </summary>
    public static string ReadInstalledProductKey()
    {
        try
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Miravik"))
                return NormalizeProductKey(key?.GetValue("Product")?.ToString());
        }
        catch
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Unlike VersionNameFromJson, this only reads the manifest and never creates one.
    /// </summary>
    private static string ReadLocalVersionProductKey()
    {
        try
        {
            string versionPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "version.json");
            if (!File.Exists(versionPath))
                return string.Empty;

            JObject manifest = JObject.Parse(File.ReadAllText(versionPath));
            return NormalizeProductKey((string)manifest["productKey"]);
        }
        catch
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Resolution order is the local version.json, then the requested name, then the registry, then
    /// MelraTec files in the base directory, and finally ClipWise, so the result is never empty.
    /// </summary>
    public static string ResolveInstalledProductKey(string productName)
    {
        string localProductKey = ReadLocalVersionProductKey();
        if (!string.IsNullOrWhiteSpace(localProductKey))
            return localProductKey;

        string requested = NormalizeProductKey(productName);
        if (!string.IsNullOrWhiteSpace(requested))
            return requested;

        string registered = ReadInstalledProductKey();
        if (!string.IsNullOrWhiteSpace(registered))
            return registered;

        string directory = AppDomain.CurrentDomain.BaseDirectory;
        if (File.Exists(Path.Combine(directory, "MelraTec.vsto")) || File.Exists(Path.Combine(directory, "MelraTec.dll")))
            return ProductKeyMelraTec;

        return ProductKeyClipWise;
    }

    /// <summary>
    /// Any key that does not normalise to ClipWise, including empty, is treated as MelraTec.
    /// </summary>
    public static string ProductKeyToDisplayName(string productKey)
    {
        return NormalizeProductKey(productKey) == ProductKeyClipWise ? "大眼夹" : "易造价";
    }

    public static string ProductKeyToVersionAssemblyName(string productKey)
    {
        return NormalizeProductKey(productKey) == ProductKeyClipWise ? "IxmeZo" : ProductKeyMelraTec;
    }

    public static int ProductKeyToId(string productKey)
    {
        // MelraTec maps to 1 and every ClipWise alias to 2; unknown keys also give 1.
        return NormalizeProductKey(productKey) == ProductKeyClipWise ? 2 : 1;
    }

    public static int ChProductNameToId(string productName)
    {
        // No trimming is done here, a null name throws, and unknown names map to 1.
        switch (productName.ToLowerInvariant())
        {
            case "易造价":
                return 1;
            case "大眼夹excel助手":
                return 2;
            case "大眼夹word助手":
                return 3;
            case "大眼夹ppt助手":
                return 4;
            default:
                return 1;
        }
    }

    public static string IdToEnProductName(string id)
    {
        // A null id throws; unknown ids fall back to MelraTec.
        switch (id.ToLowerInvariant())
        {
            case "1":
                return ProductKeyMelraTec;
            case "2":
                return "IxmeZo";
            case "3":
                return "PrireVex";
            case "4":
                return "BraneRen";
            default:
                return "MelraTec";
        }
    }

    /// <summary>
    /// Ids 2 to 4 are the three ClipWise variants and share one update channel; every other id,
    /// including null, means MelraTec.
    /// </summary>
    public static string IdToProductKey(string id)
    {
        string trimmed = (id ?? string.Empty).Trim();
        if (trimmed == "2" || trimmed == "3" || trimmed == "4")
            return ProductKeyClipWise;
        return ProductKeyMelraTec;
    }

    public static UpdateConfiguration Plugin(string productId = "1")
    {
        // The default "1" selects MelraTec; for example "3" becomes ClipWise.
        return PluginByProductKey(IdToProductKey(productId));
    }

    public static UpdateConfiguration PluginByProductKey(string productKey)
    {
        // Cleared first so the property reflects only this call; it stays null when there is
        // simply no version record or no newer version.
        UpdateCheckError = null;
        try
        {
            UpdateConfiguration updateConfiguration = new UpdateConfiguration();
            string normalizedProductKey = NormalizeProductKey(productKey);
            if (string.IsNullOrWhiteSpace(normalizedProductKey))
                normalizedProductKey = ProductKeyMelraTec;

            // The product key is escaped into the query string and the form body is empty.
            JObject json = geturl("/serve/FunctionAPI.ashx?action=SoftwareUpdate&productKey=" + Uri.EscapeDataString(normalizedProductKey), "");
            if (json == null || json["StatusCode"] == null || json["StatusCode"].ToString() != "200")
            {
                LogHelper.Info("软件更新检查无有效响应：productKey=" + normalizedProductKey);
                UpdateCheckError = "更新服务器未返回有效的版本信息，请检查 HTTPS 更新服务。";
                return null;
            }

            JArray jsonArray = json["data"] as JArray;
            if (jsonArray == null || jsonArray.Count == 0)
            {
                LogHelper.Info("软件更新检查无版本记录：productKey=" + normalizedProductKey);
                return null;
            }

            // Only the first record is considered.
            JObject item = jsonArray[0] as JObject;
            if (item == null)
            {
                LogHelper.Info("软件更新检查版本记录格式异常：productKey=" + normalizedProductKey);
                UpdateCheckError = "更新服务器返回的版本记录格式无效。";
                return null;
            }

            if (!Version.TryParse((string)item["Version"], out Version serverVersionInfo))
            {
                LogHelper.Info("软件更新服务端版本号无效：productKey=" + normalizedProductKey + ", version=" + (string)item["Version"]);
                UpdateCheckError = "更新服务器返回的版本号无效。";
                return null;
            }

            if (!Version.TryParse(LocalVersionName(normalizedProductKey), out Version localVersionInfo))
                localVersionInfo = new Version(0, 0, 0, 0);

            string available = (string)item["Available"];

            if (serverVersionInfo.CompareTo(localVersionInfo) > 0 && available == "2")
            {
                // A non-integer Id makes the cast throw, which ends in the catch below.
                updateConfiguration.Id = item["Id"] == null ? 0 : (int)item["Id"];
                updateConfiguration.Version = (string)item["Version"] ?? "";
                updateConfiguration.UpdateDescription = (string)item["UpdateDescription"] ?? "";
                // UpdateTime is the local current time truncated to whole seconds through format
                // and parse, not a value from the server.
                updateConfiguration.UpdateTime = DateTime.Parse(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                updateConfiguration.UpdateFiles = (string)item["UpdateFiles"] ?? "";
                updateConfiguration.Available = (string)item["Available"] ?? "";
                updateConfiguration.Publisher = (string)item["Publisher"] ?? "";
                updateConfiguration.FileType = (string)item["FileType"] ?? "";
                return updateConfiguration;
            }

            LogHelper.Info($"软件更新检查无需更新：productKey={normalizedProductKey}, server={serverVersionInfo}, local={localVersionInfo}, available={available}");
            return null;
        }
        catch (Exception ex)
        {
            // Network, parse and cast failures all become a null result, with the message kept in
            // UpdateCheckError.
            LogHelper.Info("软件更新检查异常：" + ex.Message);
            LogHelper.Info(ex.StackTrace);
            UpdateCheckError = "更新检查失败：" + ex.Message;
            return null;
        }
    }

    /// <summary>
    /// A null value after a call means no error; a null result from PluginByProductKey can still
    /// mean no update is needed.
    /// </summary>
    public static string UpdateCheckError { get; private set; }
}
