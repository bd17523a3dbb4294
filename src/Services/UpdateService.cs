/*
 * Asks a fixed web endpoint for the latest version, parses the JSON reply into UpdateInfo, and
 * returns it only when that version is newer than the caller's. Every failure path is logged and
 * turned into null: a non-success status, a timeout, unparseable JSON or unparseable version text.
 * Callers therefore get null both when no update exists and when the check failed.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;

namespace BatchPrinter.Services;

public class UpdateService
{
    private readonly HttpClient _httpClient;
    private const string VERSION_CHECK_URL = "https://updates.example/api/version.php";
    private const int TIMEOUT_SECONDS = 10;
    
    public UpdateService()
    {
        _httpClient = new HttpClient();
        // Requests longer than TIMEOUT_SECONDS are cancelled, which surfaces as the
        // TaskCanceledException handled in CheckForUpdatesAsync.
        _httpClient.Timeout = TimeSpan.FromSeconds(TIMEOUT_SECONDS);
    }
    
    /// <summary>
    /// 检查更新
    /// </summary>
    /// <param name="currentVersion">当前版本</param>
    /// <returns>如果有更新返回UpdateInfo，否则返回null</returns>
    public async Task<UpdateInfo?> CheckForUpdatesAsync(string currentVersion)
    {
        try
        {
            Logger.LogInfo("Checking for updates. Current version: " + currentVersion);
            
            var response = await _httpClient.GetAsync(VERSION_CHECK_URL);
            
            if (!response.IsSuccessStatusCode)
            {
                Logger.LogWarning($"Update check failed: {response.StatusCode}");
                return null;
            }
            
            var jsonContent = await response.Content.ReadAsStringAsync();
            Logger.LogInfo("Update API response: " + jsonContent);
            
            // Case-insensitive matching lets a field named version or Version bind to the
            // property; a JSON literal null yields null, which is handled below.
            var updateInfo = JsonSerializer.Deserialize<UpdateInfo>(jsonContent, new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            });
            
            if (updateInfo == null)
            {
                Logger.LogWarning("Failed to parse update info");
                return null;
            }
            
            // 比较版本号
            if (IsNewerVersion(updateInfo.Version, currentVersion))
            {
                Logger.LogInfo($"New version available: {updateInfo.Version} (current: {currentVersion})");
                return updateInfo;
            }
            
            Logger.LogInfo("No update available");
            return null;
        }
        catch (TaskCanceledException)
        {
            Logger.LogWarning("Update check timeout");
            return null;
        }
        catch (Exception ex)
        {
            Logger.LogException("UpdateService.CheckForUpdatesAsync", ex);
            return null;
        }
    }
    
    /// <summary>
    /// 比较版本号
    /// </summary>
    private bool IsNewerVersion(string newVersion, string currentVersion)
    {
        try
        {
            // Shorter versions are padded with zeros and only the first three parts are compared.
            // For example, 1.10 against 1.9.5 becomes 1.10.0 against 1.9.5 and returns true at the
            // second part.
            var newParts = newVersion.Split('.');
            var currentParts = currentVersion.Split('.');
            
            // 确保版本号至少有3位
            while (newParts.Length < 3) newParts = newParts.Append("0").ToArray();
            while (currentParts.Length < 3) currentParts = currentParts.Append("0").ToArray();
            
            for (int i = 0; i < 3; i++)
            {
                // A non-numeric part such as 3-beta makes int.Parse throw, and so does an empty
                // Version left by a reply without that field; the catch then returns false.
                var newNum = int.Parse(newParts[i]);
                var currentNum = int.Parse(currentParts[i]);
                
                if (newNum > currentNum) return true;
                if (newNum < currentNum) return false;
            }
            
            return false; // 版本相同
        }
        catch (Exception ex)
        {
            Logger.LogException("UpdateService.IsNewerVersion", ex);
            return false;
        }
    }
}

/// <summary>
/// Shape of the update endpoint's JSON reply; Version stays empty when the field is absent.
/// </summary>
public class UpdateInfo
{
    public string Version { get; set; } = string.Empty;
    public string DownloadUrl { get; set; } = string.Empty;
    public string? ReleaseNotes { get; set; }
    public string? ReleaseDate { get; set; }
}
