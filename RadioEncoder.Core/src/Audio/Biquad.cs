/*
 * Second-order IIR filter that is configured by one of the Set* methods and then run sample by
 * sample through Process. The five coefficients live in the struct and are shared by every
 * channel. Each channel keeps its own two past inputs and two past outputs in a ChannelState
 * passed by reference, so one filter serves all channels of an interleaved stream. A Set* call
 * replaces all coefficients at once and leaves the channel histories untouched. A default struct
 * has every coefficient at zero and outputs silence, so a Set* call must come before Process.
 */
using System;

namespace RadioEncoder.Core.Audio;

/// <summary>
/// RBJ-style biquad filter. Direct-form I, per-channel state passed by ref.
/// Coefficients derived from sample rate + frequency + Q.
/// </summary>
public struct Biquad
{
    /// <summary>
    /// Feed-forward b and feedback a coefficients, already divided by a0, which is why Process has
    /// no a0 term.
    /// </summary>
    private float _b0, _b1, _b2, _a1, _a2;

    /// <summary>Struct-based state (zero-alloc per channel).</summary>
    public struct ChannelState
    {
        public float X1, X2, Y1, Y2;
    }

    /// <summary>Process a single sample with per-channel state.</summary>
    public readonly float Process(float x, ref ChannelState s)
    {
        // The feedback terms are subtracted, so _a1 and _a2 keep the sign they had in the
        // denominator.
        float y = _b0 * x + _b1 * s.X1 + _b2 * s.X2 - _a1 * s.Y1 - _a2 * s.Y2;
        // Histories shift oldest first; writing X1 before copying it into X2 would lose the
        // previous input.
        s.X2 = s.X1;
        s.X1 = x;
        s.Y2 = s.Y1;
        s.Y1 = y;
        return y;
    }

    /// <summary>High-pass (cut lows below corner Hz). Q≈0.707 (Butterworth).</summary>
    public void SetHighPass(float sr, float hz, float q = 0.7071f)
    {
        // A corner at or below 1 Hz becomes a pass-through instead of a filter with an almost-zero
        // w0.
        if (hz <= 1) { SetBypass(); return; }

        // Example: at 48000 Hz with an 80 Hz corner, w0 ≈ 0.01047 rad and alpha ≈ 0.0074 with the
        // default q.
        float w0 = 2f * MathF.PI * hz / sr;
        float alpha = MathF.Sin(w0) / (2f * q);
        float cosW = MathF.Cos(w0);

        float b0 = (1f + cosW) / 2f;
        float b1 = -(1f + cosW);
        float b2 = (1f + cosW) / 2f;
        float a0 = 1f + alpha;
        float a1 = -2f * cosW;
        float a2 = 1f - alpha;

        Normalize(b0, b1, b2, a0, a1, a2);
    }

    /// <summary>Low shelf: boost/cut below corner. Q≈0.707.</summary>
    public void SetLowShelf(float sr, float hz, float gainDb, float q = 0.7071f)
    {
        // Gains within ±0.01 dB count as flat, and the band passes audio unchanged.
        if (MathF.Abs(gainDb) < 0.01f) { SetBypass(); return; }

        // a is the square root of the linear gain: +6 dB gives a ≈ 1.413, so the shelf reaches a²
        // ≈ 2.0.
        float a = MathF.Pow(10f, gainDb / 40f);
        float w0 = 2f * MathF.PI * hz / sr;
        float cosW = MathF.Cos(w0);
        float alpha = MathF.Sin(w0) / (2f * q);
        float twoSqrtAAlpha = 2f * MathF.Sqrt(a) * alpha;

        float b0 = a * (a + 1f - (a - 1f) * cosW + twoSqrtAAlpha);
        float b1 = 2f * a * (a - 1f - (a + 1f) * cosW);
        float b2 = a * (a + 1f - (a - 1f) * cosW - twoSqrtAAlpha);
        float a0 = a + 1f + (a - 1f) * cosW + twoSqrtAAlpha;
        float a1 = -2f * (a - 1f + (a + 1f) * cosW);
        float a2 = a + 1f + (a - 1f) * cosW - twoSqrtAAlpha;

        Normalize(b0, b1, b2, a0, a1, a2);
    }

    /// <summary>High shelf: boost/cut above corner. Q≈0.707.</summary>
    public void SetHighShelf(float sr, float hz, float gainDb, float q = 0.7071f)
    {
        if (MathF.Abs(gainDb) < 0.01f) { SetBypass(); return; }

        float a = MathF.Pow(10f, gainDb / 40f);
        float w0 = 2f * MathF.PI * hz / sr;
        float cosW = MathF.Cos(w0);
        float alpha = MathF.Sin(w0) / (2f * q);
        float twoSqrtAAlpha = 2f * MathF.Sqrt(a) * alpha;

        float b0 = a * (a + 1f + (a - 1f) * cosW + twoSqrtAAlpha);
        float b1 = -2f * a * (a - 1f + (a + 1f) * cosW);
        float b2 = a * (a + 1f + (a - 1f) * cosW - twoSqrtAAlpha);
        float a0 = a + 1f - (a - 1f) * cosW + twoSqrtAAlpha;
        float a1 = 2f * (a - 1f - (a + 1f) * cosW);
        float a2 = a + 1f - (a - 1f) * cosW - twoSqrtAAlpha;

        Normalize(b0, b1, b2, a0, a1, a2);
    }

    /// <summary>Peaking / bell at a mid frequency. Q≈1.0.</summary>
    public void SetPeaking(float sr, float hz, float gainDb, float q = 1.0f)
    {
        // At a = 1 the numerator and denominator terms would be equal, so the bypass shortcut
        // gives the same response.
        if (MathF.Abs(gainDb) < 0.01f) { SetBypass(); return; }

        float a = MathF.Pow(10f, gainDb / 40f);
        float w0 = 2f * MathF.PI * hz / sr;
        float cosW = MathF.Cos(w0);
        float alpha = MathF.Sin(w0) / (2f * q);

        float b0 = 1f + alpha * a;
        float b1 = -2f * cosW;
        float b2 = 1f - alpha * a;
        float a0 = 1f + alpha / a;
        float a1 = -2f * cosW;
        float a2 = 1f - alpha / a;

        Normalize(b0, b1, b2, a0, a1, a2);
    }

    private void SetBypass()
    {
        // Identity coefficients give y = x; Process still updates the histories, so a later retune
        // starts from real samples.
        _b0 = 1f;
        _b1 = 0f;
        _b2 = 0f;
        _a1 = 0f;
        _a2 = 0f;
    }

    private void Normalize(float b0, float b1, float b2, float a0, float a1, float a2)
    {
        // Scaling every term by 1/a0 makes the leading output coefficient 1, which is the form
        // Process assumes.
        float inv = 1f / a0;
        _b0 = b0 * inv;
        _b1 = b1 * inv;
        _b2 = b2 * inv;
        _a1 = a1 * inv;
        _a2 = a2 * inv;
    }
}
