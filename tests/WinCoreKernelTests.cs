/*
 * Exercises connect, status, events and disconnect end to end. It covers a status that follows the
 * connection, a backlog that each Events call empties, typed event data, and the error codes for a
 * bad config, calls made out of turn and event data that is not JSON.
 */
using System;
using Xunit;

namespace WinCore.Kernel.Tests;

/// <summary>
/// Runs against the stand-in in stubs/, whose state is one per process; the tests sit in one class,
/// so xunit runs them one after another, and each starts disconnected with an empty backlog.
/// </summary>
public sealed class WinCoreKernelTests : IDisposable
{
    private readonly WinCoreKernel _kernel = new();

    /// <summary>
    /// Clears what an earlier test left behind. The Disconnect result is ignored because
    /// NOT_CONNECTED is expected when nothing is connected, and Events throws away any queued
    /// backlog.
    /// </summary>
    public WinCoreKernelTests()
    {
        _kernel.Disconnect();
        _kernel.Events();
    }

    public void Dispose() => _kernel.Dispose();

    [Fact]
    public void ConnectThenStatusIsConnectedUntilDisconnect()
    {
        Assert.True(_kernel.Connect("{\"server\":\"localhost\"}").Success);
        var status = _kernel.Status();
        Assert.True(status.Success);
        Assert.Equal("connected", status.Status);
        Assert.NotNull(status.Uptime);

        Assert.True(_kernel.Disconnect().Success);
        status = _kernel.Status();
        Assert.Equal("disconnected", status.Status);
        Assert.Null(status.Uptime);
    }

    [Fact]
    public void EventsDrainTheBacklogWithTypedData()
    {
        var before = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // The spaces around the braces check that padded JSON is still accepted, since the
        // connected event follows.
        _kernel.Connect(" {\"server\":\"localhost\",\"port\":7890,\"ratio\":2.5,\"secure\":true,\"tags\":[\"a\",1]} ");

        var result = _kernel.Events();
        Assert.True(result.Success);
        Assert.Equal(1, result.Count);
        var connected = Assert.Single(result.Events);
        Assert.Equal("connected", connected.Type);
        Assert.InRange(connected.Timestamp, before, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        Assert.Equal("localhost", connected.Data!["server"]);
        // Whole numbers come back as long and fractions as double, so the expected values must
        // have those types for Assert.Equal to match. Arrays stay as raw JSON text.
        Assert.Equal(7890L, connected.Data["port"]);
        Assert.Equal(2.5, connected.Data["ratio"]);
        Assert.Equal(true, connected.Data["secure"]);
        Assert.Equal("[\"a\",1]", connected.Data["tags"]);

        // An immediate second drain is empty, which shows that Events removes what it returns.
        Assert.Empty(_kernel.Events().Events);

        _kernel.Disconnect();
        var disconnected = Assert.Single(_kernel.Events().Events);
        Assert.Equal("disconnected", disconnected.Type);
        Assert.IsType<long>(disconnected.Data!["uptime"]);
    }

    [Fact]
    public void ConnectAndDisconnectRefuseOutOfTurnOrBadConfig()
    {
        var invalid = _kernel.Connect("server=localhost");
        Assert.False(invalid.Success);
        Assert.Equal("INVALID_CONFIG", invalid.ErrorCode);
        Assert.False(string.IsNullOrEmpty(invalid.ErrorMessage));
        Assert.Contains("server=localhost", invalid.ErrorFull);

        Assert.True(_kernel.Connect("{}").Success);
        var again = _kernel.Connect("{}");
        Assert.Equal("ALREADY_CONNECTED", again.ErrorCode);
        // Out-of-turn errors carry no ErrorFull, while the config error above echoes the input.
        Assert.Null(again.ErrorFull);

        _kernel.Disconnect();
        Assert.Equal("NOT_CONNECTED", _kernel.Disconnect().ErrorCode);
    }

    [Fact]
    public void EventsReportAReplyThatIsNotJsonAsParseError()
    {
        // The stand-in only checks a config's outer braces and queues it as the event's data.
        _kernel.Connect("{not json}");
        // The bad JSON surfaces only when Events parses the queued data, so Connect itself
        // succeeded.
        var result = _kernel.Events();
        Assert.False(result.Success);
        Assert.Equal("PARSE_ERROR", result.ErrorCode);
    }
}
