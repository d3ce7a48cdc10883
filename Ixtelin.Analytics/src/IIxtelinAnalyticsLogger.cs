/*
 * Log output with two levels: messages, and warnings carrying their exception.
 */
using System;

namespace Ixtelin.Analytics
{
    /// <summary>
    /// 分析信息客户端的日志输出
    /// </summary>
    public interface IIxtelinAnalyticsLogger
    {
        void Info(string message);

        void Warn(Exception ex, string message);
    }
}
