using System;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace Galnevan
{
    /// <summary>How a stick is connected: the "Connection" fact.</summary>
    public class Link
    {
        public string Why;          // why nothing is known; null once read
        public int Speed = -1;      // USB_DEVICE_SPEED: 0 low, 1 full, 2 high (USB 2), 3 SuperSpeed, 4 SuperSpeed+; -1 unknown
        public bool Capable3;       // the device itself can do USB 3

        public bool Known { get { return Why == null && Speed >= 0; } }

        public string Text
        {
            get
            {
                if (!Known) return Why ?? "Unknown";
                switch (Speed)
                {
                    case 0: return "USB 1.0 (1.5 Mbit/s)";
                    case 1: return "USB 1.1 (12 Mbit/s)";
                    case 2: return "USB 2.0 (480 Mbit/s)";
                    case 3: return "USB 3 (5 Gbit/s)";
                    default: return "USB 3 (10 Gbit/s or more)";
                }
            }
        }

        /// <summary>What to do about the connection, and how much it matters (3 red, 2 warning, 1 green, 0 plain).</summary>
        public (string, int) Advice()
        {
            if (!Known) return ("", 0);
            if (Speed <= 1) return ("It runs at USB 1 speed: long checks and erases take many times longer. Try another port, or leave out the hub or extension cable.", 2);
            if (Speed == 2 && Capable3) return ("The stick can do USB 3 but runs at USB 2 here. Plug it into a USB 3 port (often blue) for faster writes.", 2);
            if (Speed == 2) return ("The stick is a USB 2 device: it cannot go faster in any port.", 0);
            return ("A fast connection.", 1);
        }
    }

    /// <summary>Reads a stick's USB connection from the hub port it is plugged into.</summary>
    public static class Usb
    {
        private const uint IOCTL_USB_GET_NODE_CONNECTION_INFORMATION_EX = 0x220448;
        private const uint IOCTL_USB_GET_NODE_CONNECTION_INFORMATION_EX_V2 = 0x22045C;
        private const uint CM_DRP_ADDRESS = 0x1D;
        private static Guid HubInterface = new Guid("f18a0e88-c30c-11d0-8815-00a0c906bed8");   // GUID_DEVINTERFACE_USB_HUB

        [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode)]
        private static extern int CM_Get_DevNode_Registry_PropertyW(uint devInst, uint property, out uint type, byte[] buffer, ref uint length, uint flags);

        [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode)]
        private static extern int CM_Get_Device_Interface_List_SizeW(out uint length, ref Guid iface, string deviceId, uint flags);

        [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode)]
        private static extern int CM_Get_Device_Interface_ListW(ref Guid iface, string deviceId, char[] buffer, uint length, uint flags);

        public static Link Read(Disk d)
        {
            if (d.BusType == 12 || d.BusType == 13) return new Link { Why = "Built-in card reader (not USB)" };
            if (d.BusType != 7) return new Link { Why = "Not on USB" };
            if (d.UsbId == "") return new Link { Why = "Windows did not name the USB device" };

            uint node, hub, type;
            if (Native.CM_Locate_DevNodeW(out node, d.UsbId, 0) != 0) throw new SwError("the USB device is gone");
            // A USB device's address is the number of the hub port it is plugged into.
            var addr = new byte[4];
            uint len = 4;
            if (CM_Get_DevNode_Registry_PropertyW(node, CM_DRP_ADDRESS, out type, addr, ref len, 0) != 0) throw new SwError("no port number");
            uint port = BitConverter.ToUInt32(addr, 0);
            if (Native.CM_Get_Parent(out hub, node, 0) != 0) throw new SwError("no hub");
            string hubPath = HubPath(Native.DeviceId(hub));
            if (hubPath == null) throw new SwError("the hub cannot be opened");

            using (SafeFileHandle h = Native.CreateFile(hubPath, Native.GENERIC_WRITE, Native.FILE_SHARE_WRITE, IntPtr.Zero, Native.OPEN_EXISTING, 0, IntPtr.Zero))
            {
                if (h.IsInvalid) throw new SwError("the hub cannot be opened: " + Native.LastError());
                // USB_NODE_CONNECTION_INFORMATION_EX: the port, the device descriptor (bcdUSB at 6), Speed at 23.
                var ex = new byte[512];
                BitConverter.GetBytes(port).CopyTo(ex, 0);
                uint got;
                if (!Native.Ioctl(h, IOCTL_USB_GET_NODE_CONNECTION_INFORMATION_EX, ex, (uint)ex.Length, ex, (uint)ex.Length, out got, IntPtr.Zero) || got < 24)
                    throw new SwError("the hub did not answer: " + Native.LastError());
                var link = new Link { Speed = ex[23], Capable3 = BitConverter.ToUInt16(ex, 6) >= 0x300 };
                // The V2 question (Windows 8 and later) tells SuperSpeed apart, which the first answer reports as
                // high speed: the port, the length, the protocols asked about (1.1, 2.0, 3.0), then the flags.
                var v2 = new byte[16];
                BitConverter.GetBytes(port).CopyTo(v2, 0);
                BitConverter.GetBytes(16u).CopyTo(v2, 4);
                BitConverter.GetBytes(7u).CopyTo(v2, 8);
                if (Native.Ioctl(h, IOCTL_USB_GET_NODE_CONNECTION_INFORMATION_EX_V2, v2, 16, v2, 16, out got, IntPtr.Zero) && got >= 16)
                {
                    uint flags = BitConverter.ToUInt32(v2, 12);
                    if ((flags & 4) != 0) link.Speed = 4;
                    else if ((flags & 1) != 0) link.Speed = 3;
                    link.Capable3 = (flags & 0xA) != 0;
                }
                return link;
            }
        }

        // The device path of the hub's interface, which takes the connection questions.
        private static string HubPath(string hubId)
        {
            uint len;
            if (hubId == null || CM_Get_Device_Interface_List_SizeW(out len, ref HubInterface, hubId, 0) != 0 || len <= 1) return null;
            var buf = new char[len];
            if (CM_Get_Device_Interface_ListW(ref HubInterface, hubId, buf, len, 0) != 0) return null;
            string s = new string(buf);
            int z = s.IndexOf('\0');
            s = z < 0 ? s : s.Substring(0, z);
            return s == "" ? null : s;
        }
    }
}
