namespace Ixtelin.Analytics
{
    /// <summary>
    /// Launch 报告的类型, 以整数值发送
    /// </summary>
    public enum LaunchEventTypes
    {
        Launch = 1,
    }

    /// <summary>
    /// 诊断报告的类型, 以小写名称发送
    /// </summary>
    public enum DiagnosticsReportTypes
    {
        Critical,
    }
}
