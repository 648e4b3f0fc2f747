using EltaTro.GameLauncher;
using Xunit;

public class PauseGateTests
{
    [Fact]
    public async Task PausedGateHoldsEveryWorkerUntilOneResume()
    {
        var gate = new PauseGate();
        gate.Pause();
        var a = gate.WaitAsync(CancellationToken.None);
        var b = gate.WaitAsync(CancellationToken.None);
        await Task.Delay(50);
        Assert.False(a.IsCompleted || b.IsCompleted);
        gate.Resume();
        await Task.WhenAll(a, b).WaitAsync(TimeSpan.FromSeconds(5));
        Assert.True(gate.WaitAsync(CancellationToken.None).IsCompleted);
    }
}
