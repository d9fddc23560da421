/*
 * Declares the P/Invoke entry points for the nisearch library and libc allocation. All use Cdecl
 * except Sleep, which is StdCall, and SetLastError lets callers read the native error through
 * Marshal.GetLastWin32Error.
 */
using System.Runtime.InteropServices;
using System.Security;

internal static unsafe class NativeMethods
{
	[DllImport("nisearch", EntryPoint="NISearch_Release", SetLastError=true, CallingConvention=CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern int NISearch_Release(ushort* reply);


	/// <summary>
	/// Maps to malloc, so memory from it must be released with delete.
	/// </summary>
	[DllImport("libc", EntryPoint="malloc", SetLastError=true, CallingConvention=CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern void* @new(uint size);


	[DllImport("nisearch", EntryPoint="AbortAsyncSearch", SetLastError=true, CallingConvention=CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern int AbortAsyncSearch(void* search);


	/// <summary>
	/// Maps to libc free; CloseClientSession uses it to release the session ID memory.
	/// </summary>
	[DllImport("libc", EntryPoint="free", SetLastError=true, CallingConvention=CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern void delete(void* memory);


	[SuppressUnmanagedCodeSecurity]
	[DllImport("nisearch", EntryPoint="NISearch_CloseSession", SetLastError=true, CallingConvention=CallingConvention.Cdecl)]
	internal static extern int NISearch_CloseSession(uint sessionID);


	/// <summary>
	/// Takes a session ID and a native callback pointer and returns a search handle.
	/// </summary>
	[DllImport("nisearch", EntryPoint="InitSearchWithContext", SetLastError=true, CallingConvention=CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern void* InitSearchWithContext(uint sessionID, void* callback);


	/// <summary>
	/// CloseClientSession calls this under _AsyncLock, after AbortAsyncSearch.
	/// </summary>
	[DllImport("nisearch", EntryPoint="FinishSearch", SetLastError=true, CallingConvention=CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern int FinishSearch(void* search);


	/// <summary>
	/// Takes a UTF-16 query and returns the reply through an out pointer.
	/// </summary>
	[DllImport("nisearch", EntryPoint="SyncSearch", SetLastError=true, CallingConvention=CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern int SyncSearch(void* search, ushort* query, ushort** reply, uint p3);


	[SuppressUnmanagedCodeSecurity]
	[DllImport("nisearch", EntryPoint="NISearch_OpenSession", SetLastError=true, CallingConvention=CallingConvention.Cdecl)]
	internal static extern int NISearch_OpenSession(ushort* name, uint* sessionID);


	[SuppressUnmanagedCodeSecurity]
	[DllImport("nisearch", EntryPoint="Sleep", SetLastError=true, CallingConvention=CallingConvention.StdCall)]
	internal static extern void Sleep(uint milliseconds);
}
