using System;
using System.Runtime.InteropServices;

namespace pclibCS
{
    public static class Utils
    {
        /// <summary>
        /// Reads count consecutive native structures of type T starting at ptr.
        /// </summary>
        public static T[] StructArrayFromIntPtr<T>(IntPtr ptr, uint count)
        {
            int size = Marshal.SizeOf(typeof(T));
            var ret = new T[count];
            for (int i = 0; i < count; i++)
                ret[i] = (T)Marshal.PtrToStructure(new IntPtr(ptr.ToInt64() + (long)i * size), typeof(T));
            return ret;
        }
    }
}
