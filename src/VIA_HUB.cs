/*
 * Declares cdecl entry points into VIA_HUB.dll. Structs cross the boundary by value, and the
 * flashing calls take a bare IntPtr instead of Monitor_Handle.
 */
using System;
using System.Runtime.InteropServices;

/// <summary>
/// Binding to the hub maker's native library VIA_HUB.dll, which drives the hub and the monitor behind it.
/// </summary>
/// 
namespace UpdFW_MTK
{
    public static class VIA_HUB
    {
        #region struct
        /// <summary>
        /// A C# struct lays out its fields in declaration order by default, so this field order
        /// must match the native struct exactly.
        /// </summary>
        public struct Monitor_Handle
        {
            public int index;
            public IntPtr VIA;
            public IntPtr MTK;
            public int Realtek;
            public int Genesys;
        }

        /// <summary>
        /// Returned by value from AssignValues5051, so its layout must match the native return
        /// type.
        /// </summary>
        public struct UI_Value
        {
            public int CurrentFirmwareVer;
        }
        #endregion

        [DllImport("VIA_HUB.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int VIA_find_Device();

        [DllImport("VIA_HUB.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern unsafe IntPtr* Check_VIA_USB_Device(ushort VID, ushort PID);

        [DllImport("VIA_HUB.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern bool DLL_init();

        [DllImport("VIA_HUB.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void SetDASHOFF(Monitor_Handle handle);

        [DllImport("VIA_HUB.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void GetSocModel_MTK(Monitor_Handle handle, byte[] name);

        [DllImport("VIA_HUB.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void GetSocModel_VIA(Monitor_Handle handle, byte[] name);

        [DllImport("VIA_HUB.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern UI_Value AssignValues5051(Monitor_Handle handle);

        [DllImport("VIA_HUB.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int VIA_NovaFlash(IntPtr handle, string fw, int ispflash, int flashModel);

        [DllImport("VIA_HUB.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int MTKFlash(IntPtr handle, string fw, int size);
    }
}
