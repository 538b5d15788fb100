/*
 * Checks that a created PIN verifies, that the fifth wrong try in a row locks the pad, and that
 * while locked even the right PIN is refused.
 */
using Thirai.Services;
using Xunit;

namespace Thirai.Tests;

public class PinTests
{
    [Fact]
    public void RightPinPassesAndFiveWrongOnesLockThePad()
    {
        var (hash, salt) = Pin.Create("2468");
        Assert.True(Pin.Verify("2468", hash, salt));

        for (var i = 0; i < 4; i++) Assert.False(Pin.Verify("1111", hash, salt));
        Assert.Equal(TimeSpan.Zero, Pin.LockedFor);
        Assert.False(Pin.Verify("1111", hash, salt));

        Assert.True(Pin.LockedFor > TimeSpan.Zero);
        Assert.False(Pin.Verify("2468", hash, salt));
    }
}
