namespace FENDANIX.Tests;

using Xunit;

public class GameSettingsTests
{
    [Fact]
    public void ChoicesAreReadBackAfterLoad()
    {
        GreenEffect.Set("off"); VoiceTalk.Set("open"); VoiceVolume.Set(150);
        VoiceKeys.SetMuteKey("F8"); VoiceKeys.SetTalkerKey("F9"); VoiceMic.Set("{0.0.1.00000000}.{abc}", "Microphone (USB)");
        Config.Load();
        Assert.Equal("off", GreenEffect.Get()); Assert.Equal("open", VoiceTalk.Get()); Assert.Equal(150, VoiceVolume.Get());
        Assert.Equal("F8", VoiceKeys.MuteKey()); Assert.Equal("F9", VoiceKeys.TalkerKey());
        Assert.Equal("{0.0.1.00000000}.{abc}", VoiceMic.Get()); Assert.Equal("Microphone (USB)", VoiceMic.Name());
        Assert.NotNull(VoiceMic.Devices());   // none where Windows can't be asked, never a throw
    }

    [Fact]
    public void UnknownStoredValuesReadAsTheFirst()
    {
        foreach (var key in new[] { GreenEffect.Key, VoiceTalk.Key, VoiceKeys.MuteKeyName, VoiceKeys.TalkerKeyName })
            Config.Set(key, "bogus");
        Config.Set(VoiceVolume.Key, "201");   // past the 0-200 % the slider gives
        Config.Load();
        Assert.Equal("game", GreenEffect.Get()); Assert.Equal("push", VoiceTalk.Get());
        Assert.Equal("none", VoiceKeys.MuteKey()); Assert.Equal("none", VoiceKeys.TalkerKey());
        Assert.Equal(100, VoiceVolume.Get());
    }
}
