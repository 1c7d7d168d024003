/*
 * The audio callback of MixerEngine. Once per device period it pulls the decks under _deckLock,
 * moves Music on to the preloaded Next deck (crossfade or cut), runs the microphone chain (gain,
 * EQ, gate, compressor, auto-talk detection), ducks the music, sums the program mix and limits
 * it, tees the mix into the encoder, highlight and video rings, and fills the device buffer with
 * what the presenter hears: the cue plus the monitored program. It works only in the scratch
 * buffers the constructor allocated, so it never allocates.
 */
using System;

namespace RadioEncoder.Core.Audio;

public sealed partial class MixerEngine
{
    // Time constants of the mic chain and the limiter, in milliseconds.
    private const float MicFadeMs = 10f;                     // mode / PTT on-off ramp
    private const float GateEnvAttackMs = 1f, GateEnvReleaseMs = 120f;
    private const float GateOpenMs = 3f, GateCloseMs = 60f;  // gate gain smoothing
    private const float CompAttackMs = 5f, CompReleaseMs = 120f;
    private const float VadAttackMs = 5f, VadReleaseMs = 150f;
    private const float LimiterReleaseMs = 150f;

    /// <summary>
    /// Fills buffer with the device output for buffer.Length / channels frames and feeds the
    /// program mix to the rings on the way. A buffer longer than the scratch buffers is mixed in
    /// several blocks. Always returns buffer.Length, so the device never sees an end.
    /// </summary>
    public int Read(Span<float> buffer)
    {
        int blockFloats = _mixBuf.Length / _ch * _ch;
        int total = buffer.Length / _ch * _ch;
        for (int done = 0; done < total;)
        {
            int n = Math.Min(blockFloats, total - done);
            MixBlock(buffer.Slice(done, n), n / _ch);
            done += n;
        }
        // A trailing partial frame, if any, is silence.
        buffer.Slice(total).Clear();
        return buffer.Length;
    }

    /// <summary>One-pole smoothing coefficient for a time constant in ms at the engine rate.</summary>
    private float Coef(float ms) => 1f - MathF.Exp(-1000f / (Math.Max(ms, 0.01f) * _sr));

    private void MixBlock(Span<float> output, int frames)
    {
        int n = frames * _ch;
        var mic = _micBuf.AsSpan(0, n);
        var music = _musicBuf.AsSpan(0, n);
        var sys = _sysBuf.AsSpan(0, n);
        var cue = _cueBuf.AsSpan(0, n);
        var jingle = _jingleBuf.AsSpan(0, n);
        var mix = _mixBuf.AsSpan(0, n);

        // The mic ring is drained even while the mic is off, so switching it on never plays
        // stale speech.
        MicRing.Read(mic, frames);
        if (SystemEnabled) SystemRing.Read(sys, frames);
        else sys.Clear();

        bool jinglePlaying;
        lock (_deckLock)
        {
            jinglePlaying = Jingle.State == DeckState.Playing;
            PullMusic(music, frames);
            Cue.Read(cue);
            Jingle.Read(jingle);
        }

        // Per-block constants.
        float gateEnvAtk = Coef(GateEnvAttackMs), gateEnvRel = Coef(GateEnvReleaseMs);
        float gateOpenK = Coef(GateOpenMs), gateCloseK = Coef(GateCloseMs);
        float compAtk = Coef(CompAttackMs), compRel = Coef(CompReleaseMs);
        float vadAtk = Coef(VadAttackMs), vadRel = Coef(VadReleaseMs);
        float limRel = Coef(LimiterReleaseMs);
        float micFadeStep = 1000f / (MicFadeMs * _sr);
        // The mic reaches the program when always on, or in tap-to-talk while PTT is held.
        bool micLive = Mode == MicMode.Always || (Mode == MicMode.TapToTalk && Ptt);
        float micTarget = micLive ? 1f : 0f;
        // The duck ramps cover the distance between unity and the target in the set times.
        float duckRange = MathF.Max(MathF.Abs(1f - DuckGainTarget), 0.001f);
        float duckAtkStep = duckRange / MathF.Max(1f, DuckAttackMs * _sr / 1000f);
        float duckRelStep = duckRange / MathF.Max(1f, DuckReleaseMs * _sr / 1000f);
        float vadHoldFrames = AutoTalkHoldMs * _sr / 1000f;
        if (!AutoTalkOn) _vadHoldRemaining = 0;
        float jingleGain = JingleGainValue * _activeJingleGain;
        float ceiling = _limiterCeilingLinear;

        float pkMic = 0, pkSys = 0, pkMusic = 0, pkMaster = 0, pkJingle = 0, pkCue = 0;
        bool gateOpen = true;

        for (int f = 0; f < frames; f++)
        {
            int i0 = f * _ch;

            // Mic: gain, then EQ, per channel; the frame's level drives the dynamics.
            float lvl = 0;
            for (int c = 0; c < _ch; c++)
            {
                float x = mic[i0 + c] * MicGainValue;
                if (EqOn)
                {
                    x = _eqHp.Process(x, ref _eqHpState[c]);
                    x = _eqLow.Process(x, ref _eqLowState[c]);
                    x = _eqMid.Process(x, ref _eqMidState[c]);
                    x = _eqHigh.Process(x, ref _eqHighState[c]);
                }
                mic[i0 + c] = x;
                lvl = MathF.Max(lvl, MathF.Abs(x));
            }

            // Gate: envelope against the threshold, with a smoothed gain so it never clicks.
            if (GateOn)
            {
                _gateEnv += (lvl - _gateEnv) * (lvl > _gateEnv ? gateEnvAtk : gateEnvRel);
                gateOpen = _gateEnv >= _gateThresholdLinear;
                _gateGain += ((gateOpen ? 1f : 0f) - _gateGain) * (gateOpen ? gateOpenK : gateCloseK);
            }
            else
            {
                _gateGain = 1f;
                gateOpen = true;
            }
            float g = _gateGain;

            // Compressor: a dB envelope over the threshold is reduced by the ratio, then makeup.
            if (CompOn)
            {
                float lvlDb = 20f * MathF.Log10(MathF.Max(lvl * g, 1e-5f));
                _compEnvDb += (lvlDb - _compEnvDb) * (lvlDb > _compEnvDb ? compAtk : compRel);
                float over = _compEnvDb - CompThresholdDb;
                _compGrDb = over > 0 ? over * (1f - 1f / MathF.Max(CompRatio, 1f)) : 0f;
                g *= DbToLin(-_compGrDb) * _compMakeupLinear;
            }
            float micLvl = lvl * g;
            pkMic = MathF.Max(pkMic, micLvl);

            // Auto talk: a voice-activity envelope of the processed mic, held after it drops.
            if (AutoTalkOn)
            {
                _vadEnv += (micLvl - _vadEnv) * (micLvl > _vadEnv ? vadAtk : vadRel);
                if (_vadEnv >= _autoTalkThresholdLinear) _vadHoldRemaining = vadHoldFrames;
                else if (_vadHoldRemaining > 0) _vadHoldRemaining--;
            }
            bool voice = AutoTalkOn && _vadHoldRemaining > 0;

            // Mode / PTT: a short ramp toward on or off.
            _micSmooth = _micSmooth < micTarget
                ? MathF.Min(micTarget, _micSmooth + micFadeStep)
                : MathF.Max(micTarget, _micSmooth - micFadeStep);
            float micOut = g * _micSmooth;

            // Ducking: the presenter talking (tap-to-talk held, or voice with auto talk on an
            // always-on mic) or a ducking jingle playing pulls the music toward the target.
            bool talking = Mode == MicMode.TapToTalk ? Ptt : Mode == MicMode.Always && voice;
            float duckTarget = talking || (jinglePlaying && _activeJingleDuck) ? DuckGainTarget : 1f;
            _duckCur = _duckCur > duckTarget
                ? MathF.Max(duckTarget, _duckCur - duckAtkStep)
                : MathF.Min(duckTarget, _duckCur + duckRelStep);
            float musicGain = MusicGain * _duckCur;

            // Program mix of the four buses, and its peak for the limiter.
            float pk = 0;
            for (int c = 0; c < _ch; c++)
            {
                int i = i0 + c;
                float m = mic[i] *= micOut;
                float mu = music[i] *= musicGain;
                float j = jingle[i] *= jingleGain;
                float s = sys[i] *= SystemGainValue;
                float sum = m + mu + j + s;
                mix[i] = sum;
                pk = MathF.Max(pk, MathF.Abs(sum));
                pkMusic = MathF.Max(pkMusic, MathF.Abs(mu));
                pkJingle = MathF.Max(pkJingle, MathF.Abs(j));
                pkSys = MathF.Max(pkSys, MathF.Abs(s));
                pkCue = MathF.Max(pkCue, MathF.Abs(cue[i]));
            }

            // Limiter: instant attack to the gain that keeps this frame at the ceiling, smooth
            // release back to unity.
            float lg = 1f;
            if (LimiterOn)
            {
                float need = pk > ceiling ? ceiling / pk : 1f;
                _limiterEnv = need < _limiterEnv ? need : _limiterEnv + (1f - _limiterEnv) * limRel;
                _limiterGain = MathF.Min(_limiterEnv, need);
                lg = _limiterGain;
            }

            // Device output: the cue, plus the program at monitor volume (mic only if asked).
            float mon = MonitorOn ? MonitorVolume * lg : 0f;
            for (int c = 0; c < _ch; c++)
            {
                int i = i0 + c;
                float sum = mix[i];
                output[i] = cue[i] + mon * (MonitorMic ? sum : sum - mic[i]);
                mix[i] = sum * lg;
                pkMaster = MathF.Max(pkMaster, MathF.Abs(mix[i]));
            }
        }

        // The program mix: to the encoder while it runs, always to the highlight pre-roll, and to
        // the video audio while video streams.
        if (EncoderActive) EncoderRing.Write(mix);
        HighlightRing.Write(mix);
        if (VideoActive) VideoAudioRing.Write(mix);

        // Meters, in Mic, System, Music, Master, Jingle, Cue order.
        var peak = Meters.Peak;
        peak[0] = pkMic;
        peak[1] = pkSys;
        peak[2] = pkMusic;
        peak[3] = pkMaster;
        peak[4] = pkJingle;
        peak[5] = pkCue;
        Meters.DuckRaw = _duckCur;
        Meters.GateOpenRaw = gateOpen;
        Meters.VoiceActiveRaw = AutoTalkOn && _vadHoldRemaining > 0;
    }

    /// <summary>
    /// Pulls the Music deck into music, blending in the Next deck during a crossfade. A preload
    /// takes over on a skip request, when Music comes within CrossfadeSeconds of its end, or (with
    /// no crossfade) when Music runs out. Called under _deckLock.
    /// </summary>
    private void PullMusic(Span<float> music, int frames)
    {
        // A preload closed during the blend (a new track loaded, music stopped) ends the blend.
        if (_xfading && !Next.HasFile) _xfading = false;
        long xfFrames = (long)(CrossfadeSeconds * _sr);

        if (_skipRequest)
        {
            _skipRequest = false;
            // A skip during a running crossfade lets that crossfade finish.
            if (Next.HasFile && !_xfading)
            {
                if (xfFrames > 0 && Music.State == DeckState.Playing) StartCrossfade(xfFrames);
                else AdoptNext();
            }
        }
        else if (!_xfading && xfFrames > 0 && Next.HasFile && Music.State == DeckState.Playing
                 && Music.LengthFrames > 0)
        {
            long left = Music.LengthFrames - Music.CursorFrames;
            if (left <= xfFrames) StartCrossfade(Math.Max(left, 1));
        }

        Music.Read(music);
        if (_xfading && Music.State != DeckState.Paused)
        {
            var next = _nextBuf.AsSpan(0, music.Length);
            Next.Read(next);
            // Equal-power blend: Music out along a cosine, Next in along a sine.
            for (int f = 0; f < frames; f++)
            {
                float t = MathF.Min(1f, (float)(_xfPos + f) / _xfLen) * (MathF.PI / 2f);
                float gOut = MathF.Cos(t), gIn = MathF.Sin(t);
                for (int c = 0; c < _ch; c++)
                {
                    int i = f * _ch + c;
                    music[i] = music[i] * gOut + next[i] * gIn;
                }
            }
            _xfPos += frames;
            // Next is playing, so Music carries straight on with it.
            if (_xfPos >= _xfLen) AdoptNext();
        }
        else if (!_xfading && Music.State == DeckState.Ended && Next.HasFile)
        {
            // Cut: Music ran out with a preload waiting; the preload fills this same block.
            AdoptNext();
            Music.Read(music);
        }
    }

    private void StartCrossfade(long frames)
    {
        Next.Play();
        _xfading = true;
        _xfPos = 0;
        _xfLen = frames;
    }

    /// <summary>Music takes over the Next deck; Engine.Poll sees Advanced change.</summary>
    private void AdoptNext()
    {
        Music.AdoptFrom(Next);
        Music.Play();
        _xfading = false;
        _advanced++;
    }
}
