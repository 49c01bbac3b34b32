using Torvero.App.Models;
using Xunit;

namespace Torvero.Tests;

public sealed class ClientConnectionStateTests
{
    [Fact]
    public void TransitionsFollowTheTableAndTheWindowsNamesAreTheSameStates()
    {
        var machine = new ConnectionStateMachine();
        Assert.Equal(ConnectionState.Disconnected, machine.Current);
        foreach (var next in new[] { ConnectionState.Connecting, ConnectionState.Connected, ConnectionState.Switching, ConnectionState.Connected })
            machine.Transition(next);
        Assert.Throws<InvalidOperationException>(() => machine.Transition(ConnectionState.Idle));
        machine.Transition(ConnectionState.Stopping);
        // The window's disconnect ends in Disconnected, which Disconnecting must allow.
        machine.Transition(ConnectionState.Disconnected);
        Assert.Equal(ConnectionState.Idle, machine.Current);
        Assert.Throws<InvalidOperationException>(() => machine.Transition(ConnectionState.Connected));
    }

    [Theory]
    [InlineData(1, "b", null, "b")] // the last connected node leads on attempts 1-2: [b, a, c]
    [InlineData(3, "a", null, "b")] // from attempt 3 it goes last: [b, c, a]
    [InlineData(4, "a", null, "c")]
    [InlineData(2, null, "a~x", "b")] // a failed node goes last whatever the attempt
    [InlineData(3, null, "a~x", "c")]
    public void SelectAutomaticNodeRotatesAwayFromTheLastOrFailedNode(int attempt, string? last, string? failed, string expected)
        => Assert.Equal(expected, ConnectionStateMachine.SelectAutomaticNode(["a", "b", "c"], last, attempt, failed));
}
