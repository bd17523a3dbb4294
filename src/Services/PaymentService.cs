/*
 * Declares an empty payment service class and two plain data holders, one for a payment attempt's
 * outcome and one for a license's key, validity and expiry date.
 */
using System;

namespace BatchPrinter.Services
{
    /// <summary>
    /// 支付服务接口（待实现）
    /// </summary>
    public class PaymentService
    {
    }

    /// <summary>
    /// 支付结果
    /// </summary>
    public class PaymentResult
    {
        public bool Success { get; set; }
        public string? PaymentUrl { get; set; }
        public string? OrderId { get; set; }
        public string? ErrorMessage { get; set; }
    }

    /// <summary>
    /// 许可证信息
    /// </summary>
    public class LicenseInfo
    {
        public DateTime ExpireDate { get; set; }
        public bool IsValid { get; set; }
        public string LicenseKey { get; set; } = string.Empty;
    }
}
