/*
 * Checks PrintQueueService's reordering and removal by reading the order of Ids that GetQueue
 * returns.
 */
using BatchPrinter.Models;
using BatchPrinter.Services;
using Xunit;

namespace BatchPrinter.Tests;

public class PrintQueueServiceTests
{
    [Fact]
    public void MovesRemovesAndHandsBackACopy()
    {
        var queue = new PrintQueueService();
        var jobs = new[] { "a", "b", "c" }.Select(id => new PrintJob { Id = id }).ToList();
        jobs.ForEach(queue.AddJob);
        string Order() => string.Concat(queue.GetQueue().Select(j => j.Id));

        // Moving the first job up or the last job down must leave the order unchanged.
        queue.MoveJobUp("a");
        queue.MoveJobDown("c");
        Assert.Equal("abc", Order());

        queue.MoveJobUp("b");
        Assert.Equal("bac", Order());
        queue.MoveJobDown("b");
        Assert.Equal("abc", Order());

        // Reversing the returned list leaves the queue as it was, so GetQueue hands back a copy.
        queue.GetQueue().Reverse();
        Assert.Equal("abc", Order());

        queue.RemoveJob("b");
        Assert.Equal("ac", Order());
    }
}
