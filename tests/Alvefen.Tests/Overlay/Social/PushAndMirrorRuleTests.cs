using Alvefen.Overlay;
using Alvefen.Overlay.Services.Voice;
using Xunit;

namespace Alvefen.Tests.Overlay.Social;

public sealed class PushAndMirrorRuleTests
{
    [Fact]
    public void MouseHook_MapsOnlyTheBindableButtonsToTheirKeys()
    {
        Assert.Equal((VoiceRules.VkMButton, true), PushToTalkMouseHook.Transition(PushToTalkMouseHook.WmMButtonDown, 0));
        Assert.Equal((VoiceRules.VkMButton, false), PushToTalkMouseHook.Transition(PushToTalkMouseHook.WmMButtonUp, 0));
        Assert.Equal((VoiceRules.VkXButton1, true), PushToTalkMouseHook.Transition(PushToTalkMouseHook.WmXButtonDown, 1u << 16));
        Assert.Equal((VoiceRules.VkXButton2, false), PushToTalkMouseHook.Transition(PushToTalkMouseHook.WmXButtonUp, 2u << 16));
        Assert.Null(PushToTalkMouseHook.Transition(PushToTalkMouseHook.WmXButtonDown, 3u << 16));
        Assert.Null(PushToTalkMouseHook.Transition(0x0201, 0)); // left button: never a binding
    }

    [Fact]
    public void ExtrasMirror_PushesAChangeAtOnce_TheSameOnlyAfterTheResendTime()
    {
        var server = Guid.NewGuid();
        var at = new DateTimeOffset(2026, 5, 14, 12, 0, 0, TimeSpan.Zero);

        Assert.True(ExtrasMirrorSync.ShouldPush(server, "a", at));
        Assert.False(ExtrasMirrorSync.ShouldPush(server, "a", at + ExtrasMirrorSync.Resend - TimeSpan.FromSeconds(1)));
        Assert.True(ExtrasMirrorSync.ShouldPush(Guid.NewGuid(), "a", at));
        Assert.True(ExtrasMirrorSync.ShouldPush(server, "b", at.AddMinutes(1)));
        Assert.True(ExtrasMirrorSync.ShouldPush(server, "b", at.AddMinutes(1) + ExtrasMirrorSync.Resend));

        ExtrasMirrorSync.Forget(server); // a rejected push is tried again on the next pass
        Assert.True(ExtrasMirrorSync.ShouldPush(server, "b", at.AddMinutes(2) + ExtrasMirrorSync.Resend));
    }
}
