/*
 * Tracks a seven-day trial and a stored license key under the current user's registry key.
 * InitializeTrialIfNeeded writes the trial start once, and later calls read it back to compute
 * expiry and remaining days. A saved license key bypasses the trial checks in CanUseSoftware and
 * GetLicenseStatusText. Every registry access catches and logs its own exceptions, so reads fall
 * back to null and writes do nothing on failure.
 */
using Microsoft.Win32;
using System;

namespace BatchPrinter.Services;

public class TrialService
{
    // 注册表路径
    private const string REGISTRY_KEY_PATH = @"Software\BatchPrinter";
    /// <summary>
    /// Both values live side by side under REGISTRY_KEY_PATH in HKEY_CURRENT_USER, so each Windows
    /// user has a separate trial and license.
    /// </summary>
    private const string REGISTRY_TRIAL_START_KEY = "TrialStartDate";
    private const string REGISTRY_LICENSE_KEY = "LicenseKey";  // 存储授权密钥
    
    // 试用版天数
    private const int TRIAL_DAYS = 7;
    
    /// <summary>
    /// 获取试用期开始日期（从注册表）
    /// </summary>
    public DateTime? GetTrialStartDate()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(REGISTRY_KEY_PATH);
            if (key != null)
            {
                var value = key.GetValue(REGISTRY_TRIAL_START_KEY);
                // A missing or unparseable value yields null, which InitializeTrialIfNeeded treats
                // as no trial and replaces with the current time.
                if (value != null && DateTime.TryParse(value.ToString(), out var startDate))
                {
                    return startDate;
                }
            }
        }
        catch (Exception ex)
        {
            Logger.LogException("TrialService.GetTrialStartDate", ex);
        }
        
        return null;
    }
    
    /// <summary>
    /// 设置试用期开始日期（保存到注册表）
    /// </summary>
    public void SetTrialStartDate(DateTime startDate)
    {
        try
        {
            // CreateSubKey opens the key, or creates it if it is absent.
            using var key = Registry.CurrentUser.CreateSubKey(REGISTRY_KEY_PATH);
            // Stored as text in a fixed format and parsed back by GetTrialStartDate with
            // DateTime.TryParse.
            key?.SetValue(REGISTRY_TRIAL_START_KEY, startDate.ToString("yyyy-MM-dd HH:mm:ss"));
            Logger.LogInfo($"Trial start date set to: {startDate}");
        }
        catch (Exception ex)
        {
            Logger.LogException("TrialService.SetTrialStartDate", ex);
        }
    }
    
    /// <summary>
    /// 初始化试用期（首次运行时调用）
    /// </summary>
    public void InitializeTrialIfNeeded()
    {
        var existingDate = GetTrialStartDate();
        // Writes only when no readable date exists, so repeated calls keep the original start.
        if (existingDate == null)
        {
            SetTrialStartDate(DateTime.Now);
            Logger.LogInfo("Trial period started");
        }
    }
    
    /// <summary>
    /// 检查试用期是否已过期
    /// </summary>
    public bool IsTrialExpired()
    {
        var startDate = GetTrialStartDate();
        if (startDate == null)
        {
            // 没有记录，应该在程序启动时初始化
            return false;
        }
        
        var expiryDate = startDate.Value.AddDays(TRIAL_DAYS);
        // Expiry is exact to the time of day: a trial started at 10:00 on day 0 counts as expired
        // only after 10:00 on day 7.
        var isExpired = DateTime.Now > expiryDate;
        
        if (isExpired)
        {
            Logger.LogInfo($"Trial expired. Started: {startDate}, Expired: {expiryDate}");
        }
        else
        {
            var remainingDays = (expiryDate - DateTime.Now).Days;
            Logger.LogInfo($"Trial remaining days: {remainingDays}");
        }
        
        return isExpired;
    }
    
    /// <summary>
    /// 获取剩余试用天数
    /// </summary>
    public int GetRemainingTrialDays()
    {
        var startDate = GetTrialStartDate();
        if (startDate == null)
        {
            // With no recorded start, the full TRIAL_DAYS are reported.
            return TRIAL_DAYS;
        }
        
        var expiryDate = startDate.Value.AddDays(TRIAL_DAYS);
        // TimeSpan.Days truncates partial days, so 1 day 18 hours left gives 1.
        var remainingDays = (expiryDate - DateTime.Now).Days;
        // Clamps the negative result after expiry to 0.
        return Math.Max(0, remainingDays);
    }
    
    /// <summary>
    /// 检查是否有有效的授权密钥
    /// </summary>
    public bool HasValidLicense()
    {
        // Only presence is checked here: any non-empty stored value makes this true.
        return !string.IsNullOrEmpty(GetStoredLicenseKey());
    }
    
    /// <summary>
    /// 获取存储的授权密钥
    /// </summary>
    public string? GetStoredLicenseKey()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(REGISTRY_KEY_PATH);
            if (key != null)
            {
                return key.GetValue(REGISTRY_LICENSE_KEY)?.ToString();
            }
        }
        catch (Exception ex)
        {
            Logger.LogException("TrialService.GetStoredLicenseKey", ex);
        }
        
        return null;
    }
    
    /// <summary>
    /// 保存授权密钥
    /// </summary>
    public void SaveLicenseKey(string licenseKey)
    {
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(REGISTRY_KEY_PATH);
            key?.SetValue(REGISTRY_LICENSE_KEY, licenseKey);
            Logger.LogInfo("License key saved");
        }
        catch (Exception ex)
        {
            Logger.LogException("TrialService.SaveLicenseKey", ex);
        }
    }
    
    /// <summary>
    /// 清除授权密钥
    /// </summary>
    public void ClearLicenseKey()
    {
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(REGISTRY_KEY_PATH);
            // The false argument makes a missing value a no-op instead of an exception.
            key?.DeleteValue(REGISTRY_LICENSE_KEY, false);
            Logger.LogInfo("License key cleared");
        }
        catch (Exception ex)
        {
            Logger.LogException("TrialService.ClearLicenseKey", ex);
        }
    }
    
    /// <summary>
    /// 检查是否可以继续使用软件
    /// </summary>
    public bool CanUseSoftware()
    {
        // 如果有有效授权，直接允许使用
        if (HasValidLicense())
        {
            return true;
        }
        
        // 否则检查试用期
        InitializeTrialIfNeeded();
        // Initialization runs first, so on a first run the start is recorded now and the trial
        // counts as not expired.
        return !IsTrialExpired();
    }
    
    /// <summary>
    /// 获取授权状态描述
    /// </summary>
    public string GetLicenseStatusText()
    {
        if (HasValidLicense())
        {
            return "Licensed";
        }
        
        var remainingDays = GetRemainingTrialDays();
        if (remainingDays > 0)
        {
            return $"Trial: {remainingDays} days remaining";
        }
        
        return "Trial expired";
    }
}
