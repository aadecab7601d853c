/*
 * Wraps the native kernel exports in typed results. Each call's returned pointer is copied to a
 * managed string and freed by MarshalPtrToString. That string is parsed as a JSON envelope holding
 * a success flag plus either a data or an error object, and becomes a KernelResult or one of its
 * subclasses. Parse failures are caught and returned as PARSE_ERROR instead of thrown. Connect and
 * Disconnect share one lock, while Status and Events run without it.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text.Json;
using WinCore.Kernel.Internal;

namespace WinCore.Kernel;

/// <summary>
/// 内核通用返回结果。
/// </summary>
public class KernelResult
{
    /// <summary>
    /// True only when the envelope's success field is true. Otherwise the error properties hold the
    /// native code and message, or PARSE_ERROR with the exception text.
    /// </summary>
    public bool Success { get; init; }
    public string? ErrorCode { get; init; }
    public string? ErrorMessage { get; init; }
    /// <summary>
    /// Comes from error.message_full and stays null when that field is absent.
    /// </summary>
    public string? ErrorFull { get; init; }
}

/// <summary>
/// 获取内核版本/状态的返回结果。
/// </summary>
public sealed class KernelStatus : KernelResult
{
    public string Status { get; init; } = "";
    /// <summary>
    /// Null when the data object has no uptime field.
    /// </summary>
    public long? Uptime { get; init; }
}

/// <summary>
/// 事件条目。
/// </summary>
public sealed class KernelEvent
{
    public string Type { get; init; } = "";
    public long Timestamp { get; init; }
    public Dictionary<string, object>? Data { get; init; }
}

/// <summary>
/// 拉取事件的返回结果。
/// </summary>
public sealed class KernelEventsResult : KernelResult
{
    public KernelEvent[] Events { get; init; } = Array.Empty<KernelEvent>();
    /// <summary>
    /// Read from data.count as reported by the kernel, not computed from the length of Events.
    /// </summary>
    public int Count { get; init; }
}

/// <summary>
/// wincore 内核 .NET 绑定。
/// 通过 P/Invoke 调用 wincore-kernel.dll 暴露的 C ABI。
/// </summary>
public sealed class WinCoreKernel : IDisposable
{
    /// <summary>
    /// Taken only by Connect and Disconnect, so through one instance those two native calls never
    /// overlap.
    /// </summary>
    private readonly object _lock = new();
    private bool _disposed;

    /// <summary>
    /// 查询内核状态。
    /// </summary>
    public KernelStatus Status()
    {
        // The native buffer is copied and freed before parsing, so the catch path has nothing left
        // to release.
        var json = MarshalPtrToString(NativeMethods.wincore_status());
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            if (!root.GetProperty("success").GetBoolean())
            {
                return ParseError<KernelStatus>(root);
            }

            var data = root.GetProperty("data");
            return new KernelStatus
            {
                Success = true,
                Status = data.GetProperty("status").GetString()!,
                Uptime = data.TryGetProperty("uptime", out var u) ? u.GetInt64() : null,
            };
        }
        catch (Exception ex)
        {
            // Catches a missing property, a wrong value kind or malformed JSON.
            return new KernelStatus { Success = false, ErrorCode = "PARSE_ERROR", ErrorMessage = ex.Message };
        }
    }

    /// <summary>
    /// 传入配置建立连接。
    /// </summary>
    public KernelResult Connect(string jsonConfig)
    {
        lock (_lock)
        {
            // Copies the config into unmanaged memory as a null-terminated ANSI string owned by
            // this method.
            var cfgPtr = Marshal.StringToHGlobalAnsi(jsonConfig);
            try
            {
                return ParseResult(NativeMethods.wincore_connect(cfgPtr));
            }
            finally
            {
                // Runs after wincore_connect returns, even if parsing throws, so the native side
                // cannot use this pointer after the call.
                Marshal.FreeHGlobal(cfgPtr);
            }
        }
    }

    /// <summary>
    /// 断开连接。
    /// </summary>
    public KernelResult Disconnect()
    {
        lock (_lock)
        {
            return ParseResult(NativeMethods.wincore_disconnect());
        }
    }

    /// <summary>
    /// 从后端抽取积压的事件。
    /// </summary>
    public KernelEventsResult Events()
    {
        var json = MarshalPtrToString(NativeMethods.wincore_events());
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            if (!root.GetProperty("success").GetBoolean())
            {
                return ParseError<KernelEventsResult>(root);
            }

            var data = root.GetProperty("data");
            var eventsArray = data.GetProperty("events");
            var eventsList = new List<KernelEvent>();
            foreach (var e in eventsArray.EnumerateArray())
            {
                Dictionary<string, object>? dataDict = null;
                // If data is present but not an object, EnumerateObject throws and the whole
                // result becomes PARSE_ERROR.
                if (e.TryGetProperty("data", out var dataProp))
                {
                    dataDict = new Dictionary<string, object>();
                    foreach (var prop in dataProp.EnumerateObject())
                    {
                        // For example, 42 is stored as a long and 1.5 fails TryGetInt64 and is
                        // stored as a double. Null, arrays and nested objects are stored as the
                        // text from ToString.
                        dataDict[prop.Name] = prop.Value.ValueKind switch
                        {
                            JsonValueKind.String => prop.Value.GetString()!,
                            JsonValueKind.Number => prop.Value.TryGetInt64(out var l) ? (object)l : prop.Value.GetDouble(),
                            JsonValueKind.True => true,
                            JsonValueKind.False => false,
                            _ => prop.Value.ToString(),
                        };
                    }
                }

                // A missing type or timestamp throws, and so does a non-integer timestamp. A JSON
                // null type becomes an empty string.
                eventsList.Add(new KernelEvent
                {
                    Type = e.GetProperty("type").GetString() ?? "",
                    Timestamp = e.GetProperty("timestamp").GetInt64(),
                    Data = dataDict,
                });
            }

            return new KernelEventsResult
            {
                Success = true,
                Events = eventsList.ToArray(),
                Count = data.GetProperty("count").GetInt32(),
            };
        }
        catch (Exception ex)
        {
            return new KernelEventsResult { Success = false, ErrorCode = "PARSE_ERROR", ErrorMessage = ex.Message };
        }
    }

    /// <summary>
    /// 释放本进程资源。
    /// </summary>
    public void Dispose()
    {
        // Only sets the flag. No native call is made here.
        if (_disposed) return;
        _disposed = true;
    }

    // ---- 内部解析 ----

    private static string MarshalPtrToString(IntPtr ptr)
    {
        // Builds an error envelope with code NULL_RESPONSE, so callers parse a null pointer like
        // any native failure.
        if (ptr == IntPtr.Zero)
        {
            return "{\"success\":false,\"error\":{\"code\":\"NULL_RESPONSE\",\"message\":\"DLL 返回空指针\"}}";
        }

        try
        {
            return Marshal.PtrToStringAnsi(ptr) ?? "";
        }
        finally
        {
            // The finally releases the native buffer even if the copy throws. The null case
            // returns earlier, so IntPtr.Zero never reaches wincore_free.
            NativeMethods.wincore_free(ptr);
        }
    }

    /// <summary>
    /// Used by Connect and Disconnect. Only the success flag and the error object are read, and any
    /// data payload is ignored.
    /// </summary>
    private static KernelResult ParseResult(IntPtr jsonPtr)
    {
        var json = MarshalPtrToString(jsonPtr);
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            if (root.GetProperty("success").GetBoolean())
            {
                return new KernelResult { Success = true };
            }

            return ParseError<KernelResult>(root);
        }
        catch (Exception ex)
        {
            return new KernelResult { Success = false, ErrorCode = "PARSE_ERROR", ErrorMessage = ex.Message };
        }
    }

    /// <summary>
    /// Requires an error object with code and message. If either is missing, GetProperty throws and
    /// the caller's catch reports PARSE_ERROR instead.
    /// </summary>
    private static T ParseError<T>(JsonElement root) where T : KernelResult, new()
    {
        var error = root.GetProperty("error");
        return new T
        {
            Success = false,
            ErrorCode = error.GetProperty("code").GetString(),
            ErrorMessage = error.GetProperty("message").GetString(),
            ErrorFull = error.TryGetProperty("message_full", out var full) ? full.GetString() : null,
        };
    }
}
