/*
 * Wraps a native library through platform invoke to compile XML definition files into output
 * files, list the notifications and actions the library supports, and report script version
 * numbers. Compile hands the native call a zeroed unmanaged buffer, then copies bytes back into a
 * string up to the first zero byte and frees the buffer. The listing methods pass a pointer by
 * reference for the native side to fill, take the returned count, and convert the pointed-to
 * memory into managed arrays through Utils.StructArrayFromIntPtr. No state is kept between calls.
 */
using System;
using System.Linq;
using System.Text;
using System.Runtime.InteropServices;
using pclibCS;

namespace luaLibCS
{
    public static class External
    {
        private static class EntryPoints
        {
            public const string _dllName = "lua_lib.dll";

            [DllImport(_dllName, EntryPoint = "lua_lib_compile", CallingConvention= CallingConvention.Cdecl)]
            public static extern ELnRet Compile(
                [MarshalAs(UnmanagedType.LPStr)] string xml_def_io_filename,
                [MarshalAs(UnmanagedType.LPStr)] string output_io_filename,
                [MarshalAs(UnmanagedType.LPStr)] string xml_def_notification_filename,
                [MarshalAs(UnmanagedType.LPStr)] string output_notification_filename,
                IntPtr errbuf,
                int errbuf_size);

            [DllImport(_dllName, EntryPoint = "lua_lib_get_supported_notifications", CallingConvention = CallingConvention.Cdecl)]
            public static extern uint GetSupportedNotifications(ref IntPtr data);

            [DllImport(_dllName, EntryPoint = "lua_lib_get_supported_actions", CallingConvention = CallingConvention.Cdecl)]
            public static extern uint GetSupportedActions(ref IntPtr data);

            [DllImport(_dllName, EntryPoint = "lua_lib_get_script_version", CallingConvention = CallingConvention.Cdecl)]
            public static extern int GetScriptVersion();

            [DllImport(_dllName, EntryPoint = "lua_lib_get_script_base_version", CallingConvention = CallingConvention.Cdecl)]
            public static extern int GetScriptBaseVersion();
        }

        public static bool Compile(
           String xmlIoFileName, String outputIoFileName,
           String xmlNotificationFileName, String outputNotificationFileName,
           ref String errString, int errLen)
        {
            // Allocates errLen bytes of unmanaged memory for the native side to write its error
            // text into; it is released after the text is copied out.
            IntPtr errPtr = Marshal.AllocHGlobal(errLen);

            // Clear error buffer
            for (int i = 0; i < errLen; i++)
            {
                // Zeroing first means that if the native call writes no message, the copy loop
                // stops at once and errString comes back empty.
                Marshal.WriteByte(errPtr, i, 0);
            }

            var ret = EntryPoints.Compile(xmlIoFileName,
                outputIoFileName,
                xmlNotificationFileName,
                outputNotificationFileName, errPtr, errLen);

            StringBuilder err = new StringBuilder();
            for (int i = 0; i < errLen; i++)
            {
                // Each byte is cast straight to a char, so bytes map one-to-one onto code points 0
                // to 255 and are not decoded as UTF-8; byte 0x41 becomes 'A'.
                char c = (char)Marshal.ReadByte(errPtr, i);
                if (c == '\0') break;
                err.Append(c);
            }

            Marshal.FreeHGlobal(errPtr);

            errString = err.ToString();
            // Only LN_RET_OK counts as success; any other code gives false, and the detail is
            // available only through errString.
            return ret == ELnRet.LN_RET_OK;
        }

        public static NotifDef[] GetNotifications()
        {
            IntPtr ptr = IntPtr.Zero;
            // The native call stores the array address in ptr and returns the element count; if
            // ptr is still zero afterwards, the method returns null.
            uint num = EntryPoints.GetSupportedNotifications(ref ptr);
            if (ptr != IntPtr.Zero)
            {
                return Utils.StructArrayFromIntPtr<NotifDef>(ptr, num);
            }
            return null;
        }

        public static ActionDef[] GetActions()
        {
            IntPtr ptr = IntPtr.Zero;
            uint num = EntryPoints.GetSupportedActions(ref ptr);
            if (ptr != IntPtr.Zero)
            {
                return Utils.StructArrayFromIntPtr<ActionDef>(ptr, num);
            }
            return null;
        }

        public static ActionDef[] GetActions(int version)
        {
            // Keeps actions whose version is at most the given one; for version 2, actions with
            // versions 1 and 2 are kept and version 3 is dropped.
            return GetActions().Where(x => x.version <= version).ToArray();
        }

        public static int GetScriptVersion()
        {
            return EntryPoints.GetScriptVersion();
        }

        public static int GetScriptBaseVersion()
        {
            return EntryPoints.GetScriptBaseVersion();
        }

        /// <summary>
        /// Numeric values of the native return codes; only LN_RET_OK is tested in this class.
        /// </summary>
        public enum ELnRet
        {
            LN_RET_OK = 0,
            LN_RET_ERR = 1,
            LN_RET_NO_MEM = 2,
            LN_RET_INVAL = 3,
            LN_RET_NAVAIL = 4,
            LN_RET_EOF = 5,
            LN_RET_INPROGRESS = 6,
            LN_RET_CRC_FAILED = 7,
            LN_RET_TIMEOUT = 8,
            LN_RET_ERR_ACCEPT = 9,
            LN_RET_ERR_READ = 10,
            LN_RET_ERR_CONNECT = 11,
            LN_RET_ERR_QUEUE_FULL = 12,
            LN_RET_ERR_DECODING = 13
        }

        /// <summary>
        /// Sequential layout keeps the field order of the native struct: int code, then a string
        /// pointer, then int version.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public class NotifDef
        {
            public int code;
            [MarshalAs(UnmanagedType.LPStr)]
            public string name;
            public int version;
        }

        [StructLayout(LayoutKind.Sequential)]
        public class ActionDef
        {
            [MarshalAs(UnmanagedType.LPStr)]
            public string name;
            public int version;
        }
    }
}
