using GreenPDF.Services;

namespace GreenPDF.Tests;

public class SingleInstanceServiceTests
{
    [Fact]
    public void ASecondInstanceIsNotPrimaryAndItsPathsReachTheFirst()
    {
        using var first = new SingleInstanceService();
        Assert.True(first.TryBecomePrimary());

        var received = new TaskCompletionSource<string[]>(TaskCreationOptions.RunContinuationsAsynchronously);
        first.FilesReceived += paths => received.TrySetResult(paths);
        first.StartListening();

        var second = new SingleInstanceService();
        Assert.False(second.TryBecomePrimary());
        Assert.True(SingleInstanceService.ForwardToPrimary([@"C:\docs\a.pdf", "/home/me/b c.pdf"]));

        // The test waits on its own thread, since Dispose must release the mutex on the thread
        // that took it.
#pragma warning disable xUnit1031
        Assert.True(received.Task.Wait(TimeSpan.FromSeconds(10)));
        Assert.Equal([@"C:\docs\a.pdf", "/home/me/b c.pdf"], received.Task.Result);
#pragma warning restore xUnit1031
    }
}
