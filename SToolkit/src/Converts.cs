/*
 * Copies an object's unmanaged layout into a new byte array by marshaling it into a temporary
 * unmanaged buffer, copying that out, then freeing it.
 */
using System;
using System.Runtime.InteropServices;

namespace SToolkit
{
	public sealed class Converts
	{
		/// <summary>
		/// MarshalObject to byte[]
		/// </summary>
		public static byte[] ObjectToByte(object obj)
		{
			int objsize = Marshal.SizeOf(obj);
			byte[] ret = new byte[objsize];
			IntPtr buff = Marshal.AllocHGlobal(objsize);
			Marshal.StructureToPtr(obj, buff, false);
			Marshal.Copy(buff, ret, 0, objsize);
			Marshal.FreeHGlobal(buff);
			return ret;
		}
	}
}
