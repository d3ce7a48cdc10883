/*
 * Event data for IIxtelinAnalytics.UserActiveSended.
 */
using System;

namespace Ixtelin.Analytics
{
    /// <summary>
    /// Active报告发送后的事件参数
    /// </summary>
    public class UserActiveSendedArgs : EventArgs
    {
        public UserActiveSendedArgs(bool isSended)
        {
        }
    }
}
