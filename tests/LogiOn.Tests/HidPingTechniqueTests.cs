/*
 * Runs HidPingTechnique end to end against a simulated dialpad that UseDialpad describes. One
 * dialpad answers with an HID++ 1.0 error, and the other is asleep and closes its interface. Each
 * case runs one tick and disposes the technique, then checks success, summary, details and the
 * Searching flag.
 */
using LogiOn.Hardware;

namespace LogiOn.Tests;

public sealed class HidPingTechniqueTests : TempFolderTest
{
    [Theory]
    [InlineData("1.0", false, false, "The dialpad rejected the HID++ ping.", "HID++ 1.0 error 0x01")]
    [InlineData("4.5", true, false, "HID++ ping unavailable.", "The dialpad's HID interface closed")]
    public async Task Pings_the_dialpad_and_reads_its_reply_error_or_closed_interface(string protocol, bool asleep, bool success, string summary, string details)
    {
        UseDialpad(protocol, asleep);
        var technique = new HidPingTechnique();

        // A read under Mono cannot be cancelled, so a ping left unanswered would wait for ever.
        var tick = technique.TickAsync(CancellationToken.None);
        // The ten-second race turns a hang into a failed assertion. Awaiting tick afterwards is
        // then immediate.
        Assert.Same(tick, await Task.WhenAny(tick, Task.Delay(TimeSpan.FromSeconds(10))));
        var result = await tick;
        await technique.DisposeAsync();

        Assert.Equal((success, summary), (result.Success, result.Summary));
        Assert.StartsWith(details, result.Details);
        Assert.Equal(asleep, result.Searching);
    }
}
