/*
 * Checks the two frame pools: FrameCache skips a frame whose isUsing flag is set, and FrameList
 * hands out its eight buffers in turn, enlarging one that is too small.
 */
using Backend.Network.ProtocolSdk;
using Xunit;

namespace Lib.FrameReceiveEngine.Tests;

public class FrameBufferTests
{
    [Fact]
    public void FrameCache_PassesOverAFrameInUse()
    {
        var cache = new FrameCache(3, (CnlID)7);
        var inUse = cache.GetFrame();
        inUse.isUsing = 1;

        var frames = Enumerable.Range(0, 4).Select(_ => cache.GetFrame()).ToList();
        Assert.DoesNotContain(inUse, frames);
        Assert.All(frames, frame => Assert.Equal((CnlID)7, frame.cnlid));
    }

    [Fact]
    public void FrameList_GrowsATooSmallBufferAndGoesRoundItsEight()
    {
        var list = new FrameList();
        var first = list.GetBufferData(100);
        Assert.Equal(100, first.Buffer.Length);

        // These seven calls take the other slots, so the ninth call wraps back to the first buffer
        // and grows it from 100 to 200 bytes.
        var others = Enumerable.Range(0, 7).Select(_ => list.GetBufferData(10)).ToList();
        Assert.DoesNotContain(first, others);
        Assert.Same(first, list.GetBufferData(200));
        Assert.Equal(200, first.Buffer.Length);
    }
}
