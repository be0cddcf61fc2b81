using System;
using System.Threading;

namespace BeastTuner
{
    // Spoken cues through the Windows speech engine, with a two-tone beep when no speech engine is available.
    public static class Voice
    {
        static object synth;
        static bool synthTried;

        // The speech engine is loaded by name, so the app still runs where System.Speech is missing.
        // Its output is sent to the default audio device.
        static object Synth()
        {
            // The load is tried once only. After a failure synth stays null and every later call
            // goes straight to the beep.
            if (synthTried) return synth;
            synthTried = true;
            try
            {
                Type type = Type.GetType("System.Speech.Synthesis.SpeechSynthesizer, System.Speech, Version=4.0.0.0, Culture=neutral, PublicKeyToken=31bf3856ad364e35");
                if (type != null)
                {
                    synth = Activator.CreateInstance(type);
                    // Rate and output device are set separately, so a failure in either still
                    // leaves a working synthesizer.
                    try { type.GetProperty("Rate").SetValue(synth, 1, null); } catch { }
                    try { type.GetMethod("SetOutputToDefaultAudioDevice").Invoke(synth, null); } catch { }
                }
            }
            catch { synth = null; }
            return synth;
        }

        // Speaks on a background thread, so the caller never waits for the sentence. One line is spoken at a time.
        static readonly object SpeakLock = new object();
        public static void Say(string text, bool up)
        {
            new Thread(() =>
            {
                // The lock makes cues play one after another even though each runs on its own
                // thread.
                lock (SpeakLock)
                {
                    try
                    {
                        object voice = Synth();
                        if (voice != null)
                        {
                            // Anything still queued on the synthesizer is cancelled before the new
                            // line is spoken.
                            try { voice.GetType().GetMethod("SpeakAsyncCancelAll").Invoke(voice, null); } catch { }
                            voice.GetType().GetMethod("Speak", new Type[] { typeof(string) }).Invoke(voice, new object[] { text });
                            // Returning skips the beep; it only plays when no engine exists or
                            // speaking threw.
                            return;
                        }
                    }
                    catch { }
                    // Rising tones (880 then 1320 Hz) for up, falling for down. Console.Beep can
                    // throw where no beep device exists, so errors are ignored.
                    try { if (up) { Console.Beep(880, 120); Console.Beep(1320, 160); } else { Console.Beep(1320, 120); Console.Beep(880, 160); } } catch { }
                }
            }) { IsBackground = true }.Start();
        }
    }
}
