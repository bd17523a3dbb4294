/*
 * Talks to a remote license server over HTTP GET to check, activate and deactivate a license key,
 * and turns each JSON reply into a small result object. All three public methods follow the same
 * path. Each builds a query from an action name, the secret key and the license key, adding a
 * device identifier for activation and deactivation. Each sends the query through one shared
 * HttpClient and logs the raw reply. Each maps non-success status codes, JSON errors and
 * exceptions to failed results instead of throwing. LicenseApiResponse is the shared
 * deserialization target, and MaskLicenseKey and HideLicenseKey keep the full key out of the log
 * lines that mention it.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using System.Collections.Specialized;

namespace BatchPrinter.Services
{
    /// <summary>
    /// DigitalDownloads 授权验证服务
    /// </summary>
    public class LicenseService
    {
        /// <summary>
        /// One client per service instance is reused for every request. Its 20-second timeout
        /// surfaces as an exception, which the catch blocks turn into a network-error result.
        /// </summary>
        private readonly HttpClient _httpClient;
        private readonly string _apiBaseUrl;
        private readonly string _apiSecretKey;
        private readonly string _itemReference;

        public LicenseService(string apiBaseUrl, string apiSecretKey, string itemReference = "BatchPrinter Pro")
        {
            // Trailing slashes are trimmed so BuildUrl can append "/?" without doubling the slash:
            // a base ending in "/api/" becomes ".../api", and requests go to ".../api/?...".
            _apiBaseUrl = apiBaseUrl.TrimEnd('/');
            _apiSecretKey = apiSecretKey;
            _itemReference = itemReference;
            _httpClient = new HttpClient();
            _httpClient.Timeout = TimeSpan.FromSeconds(20);
        }

        /// <summary>
        /// 检查授权许可证
        /// </summary>
        public async Task<LicenseVerificationResult> CheckLicenseAsync(string licenseKey)
        {
            // IsValid is true only when the reply's result field is exactly "success". Otherwise
            // ErrorCode carries that result string, or NETWORK_ERROR or INVALID_RESPONSE for
            // transport and parsing problems.
            try
            {
                Logger.LogInfo($"Checking license: {MaskLicenseKey(licenseKey)}");

                var queryParams = new NameValueCollection
                {
                    { "slm_action", "slm_check" },
                    { "secret_key", _apiSecretKey },
                    { "license_key", licenseKey }
                };

                var url = BuildUrl(queryParams);
                // The license key is searched for in its escaped form because BuildUrl escaped it
                // when it placed the key in the query.
                Logger.LogInfo($"License check URL: {HideLicenseKey(url.Replace(_apiSecretKey, "***HIDDEN***"), licenseKey)}");

                var response = await _httpClient.GetAsync(url);
                var content = await response.Content.ReadAsStringAsync();

                Logger.LogInfo($"License API response: {content}");

                // Any non-2xx status becomes NETWORK_ERROR with the status name in Message, and
                // the body is not parsed.
                if (!response.IsSuccessStatusCode)
                {
                    Logger.LogError($"License API error: {response.StatusCode} - {content}");
                    return new LicenseVerificationResult
                    {
                        IsValid = false,
                        Message = $"Server error: {response.StatusCode}",
                        ErrorCode = "NETWORK_ERROR"
                    };
                }

                // Property names match case-insensitively, so a JSON field "result" fills Result.
                // Malformed JSON throws and ends in the catch block below.
                var apiResponse = JsonSerializer.Deserialize<LicenseApiResponse>(content, new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true
                });

                // Deserialize returns null here when the body is the JSON literal null. An empty
                // body throws instead.
                if (apiResponse == null)
                {
                    return new LicenseVerificationResult
                    {
                        IsValid = false,
                        Message = "Invalid server response",
                        ErrorCode = "INVALID_RESPONSE"
                    };
                }

                var isValid = apiResponse.Result == "success";
                DateTime? expiryDate = null;
                // The expiry text is parsed with DateTime.TryParse under the current culture. An
                // empty or unparseable value leaves ExpiryDate null rather than failing the check.
                if (!string.IsNullOrEmpty(apiResponse.DateExpiry) && DateTime.TryParse(apiResponse.DateExpiry, out var parsedDate))
                {
                    expiryDate = parsedDate;
                }

                // A server-supplied message takes precedence over the generated one. For a reply
                // whose result is "error", IsValid is false and ErrorCode is "error". The
                // activation counts pass through as null when the server omits them.
                return new LicenseVerificationResult
                {
                    IsValid = isValid,
                    Message = apiResponse.Message ?? (isValid ? "License is valid" : "License check failed"),
                    ErrorCode = isValid ? null : apiResponse.Result,
                    ExpiryDate = expiryDate,
                    MaxActivations = apiResponse.MaxAllowedDomains,
                    ActivationsUsed = apiResponse.RegisteredDomains
                };
            }
            catch (Exception ex)
            {
                // Timeouts, connection failures and JSON exceptions all end here as NETWORK_ERROR,
                // with the exception text appended to Message.
                Logger.LogException("LicenseService.CheckLicenseAsync", ex);
                return new LicenseVerificationResult
                {
                    IsValid = false,
                    Message = "Network error: " + ex.Message,
                    ErrorCode = "NETWORK_ERROR"
                };
            }
        }

        /// <summary>
        /// 激活许可证
        /// </summary>
        public async Task<LicenseActivationResult> ActivateLicenseAsync(string licenseKey)
        {
            // Sends GetDeviceId as registered_domain. A null parsed reply counts as failure
            // through the null-conditional below, and no error code is returned.
            try
            {
                Logger.LogInfo($"Activating license: {MaskLicenseKey(licenseKey)}");

                // 生成设备唯一标识
                var deviceId = GetDeviceId();

                var queryParams = new NameValueCollection
                {
                    { "slm_action", "slm_activate" },
                    { "secret_key", _apiSecretKey },
                    { "license_key", licenseKey },
                    { "registered_domain", deviceId }
                };

                var url = BuildUrl(queryParams);
                Logger.LogInfo($"License activation URL: {HideLicenseKey(url.Replace(_apiSecretKey, "***HIDDEN***"), licenseKey)}");

                var response = await _httpClient.GetAsync(url);
                var content = await response.Content.ReadAsStringAsync();

                Logger.LogInfo($"Activation API response: {content}");

                if (!response.IsSuccessStatusCode)
                {
                    return new LicenseActivationResult
                    {
                        Success = false,
                        Message = $"Server error: {response.StatusCode}"
                    };
                }

                var apiResponse = JsonSerializer.Deserialize<LicenseApiResponse>(content, new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true
                });

                // With a null reply, apiResponse?.Result is null, which is not equal to "success",
                // so the result is a failure with the generic message.
                var success = apiResponse?.Result == "success";

                return new LicenseActivationResult
                {
                    Success = success,
                    Message = apiResponse?.Message ?? (success ? "License activated successfully" : "Activation failed")
                };
            }
            catch (Exception ex)
            {
                Logger.LogException("LicenseService.ActivateLicenseAsync", ex);
                return new LicenseActivationResult
                {
                    Success = false,
                    Message = "Network error: " + ex.Message
                };
            }
        }

        /// <summary>
        /// 停用许可证
        /// </summary>
        public async Task<LicenseActivationResult> DeactivateLicenseAsync(string licenseKey)
        {
            // Uses the deactivate action with the same device identifier that activation sends.
            // Unlike the other two methods, it does not log the request URL.
            try
            {
                Logger.LogInfo($"Deactivating license: {MaskLicenseKey(licenseKey)}");

                var deviceId = GetDeviceId();

                var queryParams = new NameValueCollection
                {
                    { "slm_action", "slm_deactivate" },
                    { "secret_key", _apiSecretKey },
                    { "license_key", licenseKey },
                    { "registered_domain", deviceId }
                };

                var url = BuildUrl(queryParams);
                var response = await _httpClient.GetAsync(url);
                var content = await response.Content.ReadAsStringAsync();

                Logger.LogInfo($"Deactivation API response: {content}");

                if (!response.IsSuccessStatusCode)
                {
                    return new LicenseActivationResult
                    {
                        Success = false,
                        Message = $"Server error: {response.StatusCode}"
                    };
                }

                var apiResponse = JsonSerializer.Deserialize<LicenseApiResponse>(content, new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true
                });

                var success = apiResponse?.Result == "success";

                return new LicenseActivationResult
                {
                    Success = success,
                    Message = apiResponse?.Message ?? (success ? "License deactivated successfully" : "Deactivation failed")
                };
            }
            catch (Exception ex)
            {
                Logger.LogException("LicenseService.DeactivateLicenseAsync", ex);
                return new LicenseActivationResult
                {
                    Success = false,
                    Message = "Network error: " + ex.Message
                };
            }
        }

        /// <summary>
        /// Joins every key and value, each percent-escaped, as key=value pairs in insertion order.
        /// For example, slm_check with the key "AB CD" gives
        /// ".../?slm_action=slm_check&amp;secret_key=...&amp;license_key=AB%20CD". Null keys or
        /// values become empty text.
        /// </summary>
        private string BuildUrl(NameValueCollection queryParams)
        {
            var queryString = string.Join("&", Array.ConvertAll(queryParams.AllKeys, key =>
                $"{Uri.EscapeDataString(key ?? "")}={Uri.EscapeDataString(queryParams[key] ?? "")}"));
            return $"{_apiBaseUrl}/?{queryString}";
        }

        /// <summary>
        /// Shows only the last four characters, so "ABCD-1234-WXYZ" logs as "****WXYZ". Null, empty
        /// and keys of four characters or fewer log as just "****".
        /// </summary>
        private static string MaskLicenseKey(string? licenseKey)
        {
            if (string.IsNullOrEmpty(licenseKey) || licenseKey.Length <= 4)
            {
                return "****";
            }
            return "****" + licenseKey.Substring(licenseKey.Length - 4);
        }

        /// <summary>
        /// Replaces the escaped form of the key, matching how it appears inside a URL built by
        /// BuildUrl. A null or empty key returns the text unchanged.
        /// </summary>
        private static string HideLicenseKey(string text, string? licenseKey)
        {
            if (string.IsNullOrEmpty(licenseKey))
            {
                return text;
            }
            return text.Replace(Uri.EscapeDataString(licenseKey), "***HIDDEN***");
        }

        /// <summary>
        /// Joins machine name and user name with an underscore, for example "PC01_user1", so the
        /// same machine gives a different identifier for each Windows user. If reading either name
        /// throws, a new random GUID is returned, which differs on every call.
        /// </summary>
        private string GetDeviceId()
        {
            try
            {
                var machineName = Environment.MachineName;
                var userName = Environment.UserName;
                return $"{machineName}_{userName}";
            }
            catch
            {
                return Guid.NewGuid().ToString();
            }
        }
    }

    /// <summary>
    /// 授权验证结果
    /// </summary>
    public class LicenseVerificationResult
    {
        /// <summary>
        /// CheckLicenseAsync always sets Message. The nullable fields stay null when the server
        /// omits them, and ExpiryDate also stays null when the date cannot be parsed.
        /// </summary>
        public bool IsValid { get; set; }
        public string Message { get; set; } = string.Empty;
        public string? ErrorCode { get; set; }
        public DateTime? ExpiryDate { get; set; }
        public int? MaxActivations { get; set; }
        public int? ActivationsUsed { get; set; }
    }

    /// <summary>
    /// 激活结果
    /// </summary>
    public class LicenseActivationResult
    {
        /// <summary>
        /// Shared by activation and deactivation, this result carries only a success flag and a
        /// message, with no error code.
        /// </summary>
        public bool Success { get; set; }
        public string Message { get; set; } = string.Empty;
    }

    /// <summary>
    /// API 响应内部类
    /// </summary>
    internal class LicenseApiResponse
    {
        /// <summary>
        /// Key and Status are filled when present in the reply, but LicenseService does not read
        /// them.
        /// </summary>
        public string? Result { get; set; }
        public string? Message { get; set; }
        public string? Key { get; set; }
        public string? DateExpiry { get; set; }
        public int? MaxAllowedDomains { get; set; }
        public int? RegisteredDomains { get; set; }
        public string? Status { get; set; }
    }
}
