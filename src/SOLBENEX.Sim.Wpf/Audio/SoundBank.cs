/*
 * Synthesises six short mono 16-bit PCM clips at construction, writes each one as a WAV file in a
 * folder under the temp path, and opens one MediaPlayer per clip. The cue methods rewind their
 * player and play it at a level relative to MasterVolume. UpdateHum is called repeatedly; it
 * scales the looping hum with shaft speed and starts or pauses it only when the speed crosses its
 * threshold. Any failure during setup leaves _ok false, and every playback method then returns
 * without doing anything.
 */
using System.IO;
using System.Text;
using System.Windows.Media;

namespace SOLBENEX.Sim.Wpf.Audio;

/// <summary>
/// Panel sound set — procedural WAV cues generated in code at startup
/// (toggle, breaker thunk, synchro lock, alarm beep, trip alarm) plus a
/// machinery hum whose volume tracks the shaft speed.
/// </summary>
public sealed class SoundBank
{
    /// <summary>
    /// All clips share this rate: Render uses it for the sample count and time step, and Generate
    /// writes it into the WAV header, so the two must agree.
    /// </summary>
    private const int SampleRate = 44100;

    private readonly MediaPlayer _click = new();
    private readonly MediaPlayer _breaker = new();
    private readonly MediaPlayer _lock = new();
    private readonly MediaPlayer _warn = new();
    private readonly MediaPlayer _trip = new();
    private readonly MediaPlayer _hum = new();
    /// <summary>
    /// True while the hum has been started and not paused, so Play and Pause are issued only when
    /// the on/off condition changes, not on every tick.
    /// </summary>
    private bool _humStarted;
    /// <summary>
    /// Set only after every file has been written and opened; while false, Fire and UpdateHum
    /// return at once.
    /// </summary>
    private bool _ok;

    public double MasterVolume { get; set; } = 0.45;
    public bool Muted { get; set; }

    public SoundBank()
    {
        try
        {
            // The clips go into a fixed folder under the temp path, and CreateDirectory does
            // nothing if the folder already exists.
            var dir = Path.Combine(Path.GetTempPath(), "tsgbsim-audio");
            Directory.CreateDirectory(dir);
            Generate(dir, "click.wav", MakeClick());
            Generate(dir, "breaker.wav", MakeBreaker());
            Generate(dir, "lock.wav", MakeLock());
            Generate(dir, "warn.wav", MakeWarn());
            Generate(dir, "trip.wav", MakeTrip());
            Generate(dir, "hum.wav", MakeHum());
            Open(_click, dir, "click.wav");
            Open(_breaker, dir, "breaker.wav");
            Open(_lock, dir, "lock.wav");
            Open(_warn, dir, "warn.wav");
            Open(_trip, dir, "trip.wav");
            Open(_hum, dir, "hum.wav");
            // The hum clip is one second long, and restarting it on MediaEnded makes it loop for
            // as long as it runs.
            _hum.MediaEnded += (_, _) => { _hum.Position = TimeSpan.Zero; _hum.Play(); };
            _ok = true;
        }
        catch
        {
            // No audio device / codec — run silent rather than crash the panel.
            _ok = false;
        }
    }

    // ---- cue triggers ----------------------------------------------------

    public void Click() => Fire(_click, 0.6);
    public void BreakerThunk() => Fire(_breaker, 0.9);
    public void Lock() => Fire(_lock, 0.7);
    public void Warn() => Fire(_warn, 0.7);
    public void Trip() => Fire(_trip, 1.0);

    /// <summary>Machinery hum while the shaft is turning: loudness follows speed.</summary>
    public void UpdateHum(double shaftRpm, double syncRpm)
    {
        if (!_ok) return;
        try
        {
            // This is the fraction of synchronous speed, clamped to 0..1, and a syncRpm of 1 or
            // less gives 0, which avoids dividing by zero. Example: 750 of 1500 rpm with
            // MasterVolume 0.45 gives a volume of 0.5 × 0.45 × 0.5 = 0.1125.
            var frac = syncRpm > 1 ? Math.Clamp(shaftRpm / syncRpm, 0, 1) : 0;
            var vol = Muted ? 0 : frac * MasterVolume * 0.5;
            _hum.Volume = vol;
            // The hum plays only above 30 rpm while unmuted; otherwise the player is paused, not
            // just silenced.
            if (shaftRpm > 30 && !Muted)
            {
                if (!_humStarted) { _hum.Position = TimeSpan.Zero; _hum.Play(); _humStarted = true; }
            }
            else if (_humStarted)
            {
                _hum.Pause();
                _humStarted = false;
            }
        }
        catch
        {
            // Audio is best-effort; never throw into the UI tick.
        }
    }

    private void Fire(MediaPlayer p, double rel)
    {
        if (!_ok || Muted) return;
        try
        {
            // rel sets each cue's loudness relative to the others, and the clamp keeps a
            // MasterVolume above 1 inside the player's 0..1 range.
            p.Volume = Math.Clamp(MasterVolume * rel, 0, 1);
            // Rewinding first lets a cue that is still playing restart from the top when it is
            // triggered again.
            p.Position = TimeSpan.Zero;
            p.Play();
        }
        catch { }
    }

    private static void Open(MediaPlayer p, string dir, string file)
    {
        p.Open(new Uri(Path.Combine(dir, file)));
        // Players start silent; only Fire and UpdateHum give them an audible volume.
        p.Volume = 0;
    }

    // ---- PCM builders ----------------------------------------------------

    private static short[] MakeClick()
        => Render(0.035, t => Math.Sin(2 * Math.PI * 1800 * t), Decay(40), 0.25);

    // Breaker thunk: a fast noise transient over a low tone, distinctly
    // different from the clean toggle click so the main panel sounds mechanical.
    private static short[] MakeBreaker()
    {
        var rng = new Random(1);
        return Render(0.13, t =>
        {
            var chirp = Math.Sin(2 * Math.PI * 95 * t) + 0.5 * Math.Sin(2 * Math.PI * 150 * t);
            // White noise during only the first 12 ms gives the sharp onset, and after that only
            // the two low tones remain, fading under Decay(18).
            var noise = t < 0.012 ? (rng.NextDouble() - 0.5) * 2 : 0.0;
            return chirp * 0.6 + noise * 0.5;
        }, Decay(18), 0.5);
    }

    // Synchroscope lock: a bright two-tone ding on "all green".
    private static short[] MakeLock()
        => Render(0.38, t => Math.Sin(2 * Math.PI * 784 * t) + 0.7 * Math.Sin(2 * Math.PI * 1175 * t),
            x => Math.Min(1, x * 12) * Math.Exp(-x * 3.2), 0.28);

    // Alarm beep: a short 720 Hz tone burst.
    private static short[] MakeWarn()
        => Render(0.16, t => Math.Sin(2 * Math.PI * 720 * t),
            x => (x < 0.7 ? 1 : (1 - x) / 0.3) * Math.Min(1, x * 20), 0.28);

    /// <summary>
    /// The trip alarm alternates 660 and 495 Hz every 0.15 s. (int)(t/0.15) is 0 below 0.15 s,
    /// giving 660, and 1 at t = 0.2, giving 495, so the 0.6 s clip holds four segments. The
    /// envelope rises over the first 5% of the clip and fades over the last sixth.
    /// </summary>
    private static short[] MakeTrip()
        => Render(0.6, t => Math.Sin(2 * Math.PI * ((int)(t / 0.15) % 2 == 0 ? 660 : 495) * t),
            x => Math.Min(1, x * 20) * Math.Min(1, (1 - x) * 6), 0.4);

    /// <summary>
    /// The hum is one second of 50 Hz plus its second and third harmonics and a little seeded
    /// noise. Every tone fits a whole number of cycles and the envelope is flat, so the clip can
    /// loop.
    /// </summary>
    private static short[] MakeHum()
    {
        var rng = new Random(7);
        return Render(1.0, t => 0.6 * Math.Sin(2 * Math.PI * 50 * t)
                              + 0.3 * Math.Sin(2 * Math.PI * 100 * t)
                              + 0.15 * Math.Sin(2 * Math.PI * 150 * t)
                              + 0.04 * (rng.NextDouble() - 0.5),
            _ => 1.0, 0.5);
    }

    /// <summary>
    /// This is an exponential envelope over normalised time x from 0 to 1; Decay(40) leaves e^-40
    /// of the starting level at the end of the clip.
    /// </summary>
    private static Func<double, double> Decay(double k) => x => Math.Exp(-x * k);

    /// <summary>
    /// wave is sampled at absolute time in seconds and env at t/dur, so every envelope sees 0..1
    /// across the clip whatever its length. amp scales the product, which is then clamped to ±1 and
    /// mapped to ±32767.
    /// </summary>
    private static short[] Render(double dur, Func<double, double> wave, Func<double, double> env, double amp)
    {
        // The cast truncates, so 0.035 s gives 1543 samples.
        var n = (int)(dur * SampleRate);
        var pcm = new short[n];
        for (var i = 0; i < n; i++)
        {
            var t = i / (double)SampleRate;
            var v = wave(t) * env(t / dur) * amp;
            pcm[i] = (short)(Math.Clamp(v, -1, 1) * 32767);
        }
        return pcm;
    }

    /// <summary>
    /// Writes the 44-byte RIFF/WAVE header for mono 16-bit PCM followed by the samples, each
    /// written little-endian by BinaryWriter. File.Create overwrites any existing file, so every
    /// construction rewrites the clips.
    /// </summary>
    private static void Generate(string dir, string file, short[] pcm)
    {
        using var w = new BinaryWriter(File.Create(Path.Combine(dir, file)));
        var dataLen = pcm.Length * 2;
        w.Write(Encoding.ASCII.GetBytes("RIFF"));
        // The RIFF size counts everything after this field: 36 header bytes plus the data. For
        // example, 1543 samples give 3086 data bytes and 3122 here.
        w.Write(36 + dataLen);
        w.Write(Encoding.ASCII.GetBytes("WAVE"));
        w.Write(Encoding.ASCII.GetBytes("fmt "));
        w.Write(16);
        w.Write((short)1);
        w.Write((short)1);
        w.Write(SampleRate);
        // The byte rate is the sample rate × 2 bytes per mono 16-bit sample, and the block align
        // of 2 follows it.
        w.Write(SampleRate * 2);
        w.Write((short)2);
        w.Write((short)16);
        w.Write(Encoding.ASCII.GetBytes("data"));
        w.Write(dataLen);
        foreach (var sample in pcm) w.Write(sample);
    }
}
