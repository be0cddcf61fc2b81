namespace BeastTuner
{
    // The app's voice cues follow the VR hotkeys: one switch for hands-free use (dashboard, Settings), so a
    // config that Setup just wrote gets its voice setting lined up with its hotkeys.
    public static class Sounds
    {
        public static void Apply(Engine engine)
        {
            AppSettings s = engine.Cfg.Settings;
            if (s.VoiceFeedback == s.VrHotkeys) return;
            s.VoiceFeedback = s.VrHotkeys;
            Store.SaveConfig(engine.Cfg);
            engine.Log("Voice cues " + (s.VoiceFeedback ? "on" : "off") + " - they go with the VR hotkeys.");
        }
    }
}
