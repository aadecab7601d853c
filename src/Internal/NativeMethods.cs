/*
 * Declares the Cdecl exports of the wincore-kernel native library. Four of them return a pointer
 * to a native string that the managed side copies and then passes to wincore_free, and
 * wincore_connect takes an ANSI string that its caller allocates.
 */
using System;
using System.Runtime.InteropServices;

namespace WinCore.Kernel.Internal;

/// <summary>
/// wincore-kernel.dll 的原始 P/Invoke 声明。
/// 字符串参数以 IntPtr 传入（由调用方分配并释放），
/// 返回值类型为 IntPtr（调用方必须通过 wincore_free 释放）。
/// </summary>
internal static class NativeMethods
{
    private const string DllName = "wincore-kernel";

    // --- 导出函数 ---

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern IntPtr wincore_status();

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern IntPtr wincore_connect(IntPtr configJson);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern IntPtr wincore_disconnect();

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern IntPtr wincore_events();

    /// <summary>
    /// Takes only pointers returned by the other exports. MarshalPtrToString calls it once for each
    /// non-null pointer.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void wincore_free(IntPtr ptr);
}
