/*
 * Contract of an analytics client: it takes a user id, a keep-alive setting and a header flag, and
 * sends launch events and diagnostics reports as tasks.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Ixtelin.Analytics
{
    /// <summary>
    /// 分析信息客户端接口
    /// </summary>
    public interface IIxtelinAnalytics
    {
        /// <summary>
        /// 发送Active报告后发出
        /// </summary>
        event EventHandler<UserActiveSendedArgs> UserActiveSended;

        void SetUser(string uuid);

        void SetKeepAlive(bool isKeepAlive);

        void SetHeaderFlag(string flag);

        Task SendLaunchEventAsync(LaunchEventTypes type);

        Task SendDiagnosticsReportAsync(Exception ex, DiagnosticsReportTypes reportType);

        /// <summary>
        /// Adds a throwEx switch, a timeout and a cancellation token to the two-argument form.
        /// </summary>
        Task SendDiagnosticsReportAsync(Exception ex, DiagnosticsReportTypes reportType, bool throwEx, TimeSpan timeout, CancellationToken ct);

        /// <summary>
        /// Same options as above, but takes prepared DiagnosticsInfo in place of an exception.
        /// </summary>
        Task SendDiagnosticsReportAsync(DiagnosticsInfo diagnosticsInfo, DiagnosticsReportTypes reportType, bool throwEx, TimeSpan timeout, CancellationToken ct);
    }
}
