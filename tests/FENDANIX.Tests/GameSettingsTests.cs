namespace FENDANIX.Tests;

using System.IO;
using Xunit;

public class GameSettingsTests
{
    [Fact]
    public void ChoicesAreReadBackAfterLoad()
    {
        // 150 lies inside the 0-200 % range, so it must read back unchanged.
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
        // 201 is one past the top of the range, so the stored value must be rejected.
        Config.Set(VoiceVolume.Key, "201");   // past the 0-200 % the slider gives
        Config.Load();
        // Unknown stored values fall back to the first choice: "game", "push" and "none".
        Assert.Equal("game", GreenEffect.Get()); Assert.Equal("push", VoiceTalk.Get());
        Assert.Equal("none", VoiceKeys.MuteKey()); Assert.Equal("none", VoiceKeys.TalkerKey());
        // An out-of-range volume reads as 100, not clamped to 200.
        Assert.Equal(100, VoiceVolume.Get());
    }

    [Fact]
    public void TheGameGetsTheSettingsAtPlay()
    {
        GreenEffect.Set("off"); VoiceTalk.Set("open"); VoiceVolume.Set(40); VoiceKeys.SetMuteKey("F2");
        VoiceKeys.SetTalkerKey("F3"); VoiceMic.Set("{mic}", "Mic"); Config.Set("voice_corner_list", "0");
        string game = TestData.Folder("game");
        // The voice and green settings reach the game inside the ticket hand-off file, so
        // SetTicketFile must write them too.
        Assert.True(Installer.SetTicketFile(game, "t.txt", "Name", "relay", "token"));
        string text = File.ReadAllText(Path.Combine(game, Installer.TicketFileName));
        Assert.Equal("off", Ini.Get(text, "green_effect")); Assert.Equal("open", Ini.Get(text, "voice_talk"));
        Assert.Equal("40", Ini.Get(text, "voice_volume")); Assert.Equal("F2", Ini.Get(text, "voice_mute_key"));
        Assert.Equal("F3", Ini.Get(text, "voice_talker_key")); Assert.Equal("{mic}", Ini.Get(text, "voice_mic"));
        Assert.Equal("0", Ini.Get(text, "voice_corner_list"));
        // The game's display file goes borderless at play and keeps the player's other settings.
        string video = GameVideoSettings.PathForLaunch();
        Directory.CreateDirectory(Path.GetDirectoryName(video));
        File.WriteAllText(video, "{\"WINDOWMODE\":0,\"RESOLUTION\":\"1920x1080\"}");
        // Null means Prepare succeeded. Only WINDOWMODE changes, 0 to 2, and the file is rewritten
        // ending in "\r\n".
        Assert.Null(GameVideoSettings.Prepare(video));
        Assert.Equal("{\"WINDOWMODE\":2,\"RESOLUTION\":\"1920x1080\"}\r\n", File.ReadAllText(video));
    }
}
