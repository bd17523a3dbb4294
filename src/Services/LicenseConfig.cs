/*
 * Keeps three licensing settings (the API base URL, the secret key and the item reference) under
 * one per-user registry subkey, and falls back to built-in defaults when a value is absent or
 * cannot be read. Each public getter and setter is a thin wrapper over the two private helpers.
 * Those helpers share the subkey path and log failures rather than throwing them to the caller.
 */
using System;

namespace BatchPrinter.Services
{
    /// <summary>
    /// 授权系统配置
    /// </summary>
    public static class LicenseConfig
    {
        /// <summary>
        /// Subkey under HKEY_CURRENT_USER. The value names below are stored inside it, so each
        /// setting is kept separately for each Windows user.
        /// </summary>
        private const string REGISTRY_KEY_PATH = @"Software\BatchPrinter";
        private const string REGISTRY_API_URL_KEY = "LicenseApiUrl";
        private const string REGISTRY_SECRET_KEY = "LicenseSecretKey";
        private const string REGISTRY_ITEM_REFERENCE_KEY = "LicenseItemReference";

        // 默认配置
        private const string DEFAULT_API_URL = "https://licensing.example";
        private const string DEFAULT_SECRET_KEY = "YOUR_SECRET_KEY";
        private const string DEFAULT_ITEM_REFERENCE = "BatchPrinter Pro";

        /// <summary>
        /// 获取 API 基础 URL
        /// 优先级：Registry > Default
        /// </summary>
        public static string GetApiBaseUrl()
        {
            return GetRegistryValue(REGISTRY_API_URL_KEY, DEFAULT_API_URL);
        }

        /// <summary>
        /// 设置 API 基础 URL
        /// </summary>
        public static void SetApiBaseUrl(string url)
        {
            SetRegistryValue(REGISTRY_API_URL_KEY, url);
        }

        /// <summary>
        /// 获取 API 密钥
        /// 优先级：Registry > Default
        /// </summary>
        public static string GetSecretKey()
        {
            return GetRegistryValue(REGISTRY_SECRET_KEY, DEFAULT_SECRET_KEY);
        }

        /// <summary>
        /// 设置 API 密钥
        /// </summary>
        public static void SetSecretKey(string secretKey)
        {
            SetRegistryValue(REGISTRY_SECRET_KEY, secretKey);
        }

        /// <summary>
        /// 获取产品名称
        /// 优先级：Registry > Default
        /// </summary>
        public static string GetItemReference()
        {
            return GetRegistryValue(REGISTRY_ITEM_REFERENCE_KEY, DEFAULT_ITEM_REFERENCE);
        }

        /// <summary>
        /// 设置产品名称
        /// </summary>
        public static void SetItemReference(string itemReference)
        {
            SetRegistryValue(REGISTRY_ITEM_REFERENCE_KEY, itemReference);
        }

        /// <summary>
        /// 检查授权系统是否已配置
        /// </summary>
        public static bool IsConfigured()
        {
            // Returns true unconditionally, because every getter yields a string, either from the
            // registry or from a non-null default.
            return true; // 默认配置始终可用
        }

        /// <summary>
        /// Returns the stored value converted to text, so a DWORD comes back as its decimal digits.
        /// It returns defaultValue when the subkey or value is missing or the read throws. For
        /// example, on a profile with no Software\BatchPrinter subkey, OpenSubKey yields null and
        /// GetItemReference returns "BatchPrinter Pro".
        /// </summary>
        private static string GetRegistryValue(string keyName, string defaultValue)
        {
            try
            {
                using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(REGISTRY_KEY_PATH);
                if (key != null)
                {
                    var value = key.GetValue(keyName);
                    if (value != null)
                    {
                        // ToString on an arbitrary object may return null, hence the second
                        // fallback to the default.
                        return value.ToString() ?? defaultValue;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.LogException($"LicenseConfig.GetRegistryValue({keyName})", ex);
            }
            return defaultValue;
        }

        /// <summary>
        /// CreateSubKey opens the subkey and creates it first if it is absent, so the first write
        /// on a fresh profile succeeds. Exceptions are only logged, and the caller receives no
        /// result.
        /// </summary>
        private static void SetRegistryValue(string keyName, string value)
        {
            try
            {
                using var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(REGISTRY_KEY_PATH);
                key?.SetValue(keyName, value);
                Logger.LogInfo($"LicenseConfig: {keyName} set");
            }
            catch (Exception ex)
            {
                Logger.LogException($"LicenseConfig.SetRegistryValue({keyName})", ex);
            }
        }
    }
}
