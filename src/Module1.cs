using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security;

/// <summary>
/// Unmanaged entry points used by the palette search wrapper. Every import except Sleep uses the
/// cdecl convention, so changing the convention here would unbalance the native stack.
/// </summary>
internal static unsafe class Module1
{
	[DllImport("nisearch", EntryPoint="NISearch_Release", SetLastError=true, CallingConvention=CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern int NISearch_Release(ushort* p0);


	/// <summary>
	/// Native allocator paired with delete below; memory from it must be released only through
	/// delete, never through a managed allocator.
	/// </summary>
	[DllImport("libc", EntryPoint="malloc", SetLastError=true, CallingConvention=CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern void* @new(uint p0);


	[DllImport("nisearch", EntryPoint="AbortAsyncSearch", SetLastError=true, CallingConvention=CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern int AbortAsyncSearch(void* p0);


	[DllImport("libc", EntryPoint="free", SetLastError=true, CallingConvention=CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern void delete(void* p0);


	/// <summary>
	/// Takes the session id by value, so callers dereference their stored pointer before calling.
	/// </summary>
	[SuppressUnmanagedCodeSecurity]
	[DllImport("nisearch", EntryPoint="NISearch_CloseSession", SetLastError=true, CallingConvention=CallingConvention.Cdecl)]
	internal static extern int NISearch_CloseSession(uint p0);


	[DllImport("nisearch", EntryPoint="InitSearchWithContext", SetLastError=true, CallingConvention=CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern void* InitSearchWithContext(uint p0, void* p1);


	[DllImport("nisearch", EntryPoint="FinishSearch", SetLastError=true, CallingConvention=CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern int FinishSearch(void* p0);


	/// <summary>
	/// The reply arrives through the ushort** out parameter as a UTF-16 string allocated on the
	/// native side.
	/// </summary>
	[DllImport("nisearch", EntryPoint="SyncSearch", SetLastError=true, CallingConvention=CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern int SyncSearch(void* p0, ushort* p1, ushort** p2, uint p3);


	/// <summary>
	/// Writes the new session id through the uint* argument; that pointer must stay valid for the
	/// duration of the call.
	/// </summary>
	[SuppressUnmanagedCodeSecurity]
	[DllImport("nisearch", EntryPoint="NISearch_OpenSession", SetLastError=true, CallingConvention=CallingConvention.Cdecl)]
	internal static extern int NISearch_OpenSession(ushort* p0, uint* p1);


	/// <summary>
	/// Imported with stdcall, unlike the rest, matching the platform's own calling convention.
	/// </summary>
	[SuppressUnmanagedCodeSecurity]
	[DllImport("nisearch", EntryPoint="Sleep", SetLastError=true, CallingConvention=CallingConvention.StdCall)]
	internal static extern void Sleep(uint p0);
}
