/*
 * Event data for a device connecting or disconnecting, carrying its VID, PID, EID, handle, layout
 * id and name as public fields set by the constructor.
 */
using System;

namespace DalveLio.Hub
{
    public class IxtelinDeviceEventArgs : EventArgs
    {
        public bool IsConnected;
        public uint VID;
        public uint PID;
        public uint EID;
        public ulong Handle;
        public uint LayoutId;
        public string DeviceName;

        /// <summary>
        /// The parameters take layoutid before handle, the reverse of the field order.
        /// </summary>
        public IxtelinDeviceEventArgs(bool connected, uint vid, uint pid, uint eid, uint layoutid, ulong handle, string deviceName)
        {
            IsConnected = connected;
            VID = vid;
            PID = pid;
            EID = eid;
            Handle = handle;
            LayoutId = layoutid;
            DeviceName = deviceName;
        }
    }
}
