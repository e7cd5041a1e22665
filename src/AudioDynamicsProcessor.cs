/*
 * Applies a gentle compressor followed by an always-on peak limiter to interleaved stereo audio,
 * rewriting the caller's byte buffer in place. The two public Process methods read the bytes as
 * float or 16-bit samples and pass each left/right pair through ProcessStereoFrame, which derives
 * one gain from the louder channel so both channels move together. Compressor and limiter gain
 * carry over from frame to frame in instance fields, so one instance follows one continuous
 * stream, and Reset or SetMode clears that history. Presets are immutable objects swapped as a
 * whole reference, so SetMode replaces every setting at once.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace CyvoBex;

/// <summary>
/// Subtle low-latency dynamics processor for the encoder audio path.
/// Processes normalized encoder audio without intersong fades or adaptive gating.
/// </summary>
public sealed class AudioDynamicsProcessor
{
    /// <summary>
    /// The limiter output ceiling: -1 dB is about 0.891 linear, so even full-scale input leaves at
    /// no more than 0.891, or about 29 204 as 16-bit PCM.
    /// </summary>
    private const float LimiterCeilingDb = -1.0f;
    private const float LimiterReleaseMs = 80.0f;

    private readonly int _sampleRate;
    private DynamicsPreset _preset;
    private float _compressorGainDb;
    /// <summary>
    /// Per-frame smoothing factor for limiter recovery, exp(-1 / (0.08 s × sampleRate)); at 48 000
    /// Hz that is exp(-1/3840) ≈ 0.99974, so the gain closes about 63% of its gap to unity every 80
    /// ms.
    /// </summary>
    private readonly float _limiterReleaseCoefficient;
    /// <summary>
    /// Current limiter multiplier, where 1 means no reduction; it drops at once to any lower
    /// required gain and recovers through the release coefficient.
    /// </summary>
    private float _limiterGain = 1.0f;

    public AudioDynamicsProcessor(int sampleRate, DynamicsMode mode = DynamicsMode.Off)
    {
        if (sampleRate <= 0)
            throw new ArgumentOutOfRangeException(nameof(sampleRate));

        _sampleRate = sampleRate;
        _limiterReleaseCoefficient = CalculateTimeCoefficient(LimiterReleaseMs, _sampleRate);
        _preset = DynamicsPreset.FromMode(mode);
        Reset();
    }

    public DynamicsMode Mode => Volatile.Read(ref _preset).Mode;

    /// <summary>
    /// Reports reduction as a positive dB figure; makeup gain is not added back, so this shows only
    /// what the compressor took away.
    /// </summary>
    public float CompressorGainReductionDb => MathF.Max(0.0f, -_compressorGainDb);

    public float LimiterGainReductionDb
    {
        get
        {
            // A gain within about 1e-6 of unity counts as no reduction, so the tail of the
            // exponential release does not show as a tiny nonzero value.
            if (_limiterGain >= 0.999999f)
                return 0.0f;

            return MathF.Max(0.0f, -LinearToDb(_limiterGain));
        }
    }

    public void SetMode(DynamicsMode mode)
    {
        // The preset reference is written with a volatile write, so a frame on another thread sees
        // either the old or the new immutable preset as a whole; Reset then drops gain state built
        // under the previous settings.
        Volatile.Write(ref _preset, DynamicsPreset.FromMode(mode));
        Reset();
    }

    public void Reset()
    {
        _compressorGainDb = 0.0f;
        _limiterGain = 1.0f;
    }

    public void ProcessFloat32Stereo(byte[] buffer, int offset, int count)
    {
        ValidateBuffer(buffer, offset, count);
        // Only whole stereo frames of 8 bytes are processed: for count 20, usableBytes is 16, two
        // frames are changed and the last 4 bytes stay as they were.
        var usableBytes = count - (count % (sizeof(float) * 2));
        if (usableBytes <= 0)
            return;

        // The span views the caller's array directly in native byte order, so the writes below
        // land in buffer itself.
        var samples = MemoryMarshal.Cast<byte, float>(buffer.AsSpan(offset, usableBytes));

        for (var i = 0; i + 1 < samples.Length; i += 2)
        {
            var left = samples[i];
            var right = samples[i + 1];

            ProcessStereoFrame(ref left, ref right);

            samples[i] = left;
            samples[i + 1] = right;
        }
    }

    public void ProcessPcm16Stereo(byte[] buffer, int offset, int count)
    {
        ValidateBuffer(buffer, offset, count);
        var usableBytes = count - (count % (sizeof(short) * 2));
        if (usableBytes <= 0)
            return;

        var samples = MemoryMarshal.Cast<byte, short>(buffer.AsSpan(offset, usableBytes));

        for (var i = 0; i + 1 < samples.Length; i += 2)
        {
            // Input is divided by 32768, which maps -32768 to exactly -1.0; FloatToPcm16 scales
            // back by 32767, so results always fit in a short.
            var left = samples[i] / 32768.0f;
            var right = samples[i + 1] / 32768.0f;

            ProcessStereoFrame(ref left, ref right);

            samples[i] = FloatToPcm16(left);
            samples[i + 1] = FloatToPcm16(right);
        }
    }

    private void ProcessStereoFrame(ref float left, ref float right)
    {
        // Read once per frame, so a SetMode call takes effect from the next frame even in the
        // middle of a buffer.
        var preset = Volatile.Read(ref _preset);
        var inputPeak = MathF.Max(MathF.Abs(left), MathF.Abs(right));
        var gain = 1.0f;

        // Off bypasses the compressor but not the limiter below; peaks at or below 1e-7 (-140 dB)
        // also skip the gain computer, where LinearToDb would floor them anyway.
        if (preset.Mode != DynamicsMode.Off && inputPeak > 0.0000001f)
        {
            var inputDb = LinearToDb(inputPeak);
            var targetGainDb = CalculateCompressorGainDb(inputDb, preset);

            // A target below the current gain means more reduction is needed, so the faster attack
            // coefficient is used; otherwise the gain recovers with the release coefficient.
            var coefficient = targetGainDb < _compressorGainDb
                ? preset.AttackCoefficient
                : preset.ReleaseCoefficient;

            // One-pole smoothing keeps the effect subtle and avoids zipper noise.
            _compressorGainDb = coefficient * _compressorGainDb
                + (1.0f - coefficient) * targetGainDb;

            // Makeup gain is added in dB after smoothing; for Medium, a smoothed gain of -3 dB
            // becomes -1 dB, a linear factor of about 0.891.
            gain = DbToLinear(_compressorGainDb + preset.MakeupGainDb);
        }
        else
        {
            // Maintain stable state when bypassed or receiving silence.
            _compressorGainDb *= 0.9995f;
            // Each bypassed or silent frame multiplies the gain by 0.9995, halving it about every
            // 1 386 frames; values under 0.0001 dB snap to exactly zero so the decay does not run
            // on through ever smaller floats.
            if (MathF.Abs(_compressorGainDb) < 0.0001f)
                _compressorGainDb = 0.0f;
        }

        left *= gain;
        right *= gain;

        // The limiter runs in every mode, after compressor and makeup gain.
        ApplySafetyLimiter(ref left, ref right);
    }

    private void ApplySafetyLimiter(ref float left, ref float right)
    {
        var ceiling = DbToLinear(LimiterCeilingDb);
        var peak = MathF.Max(MathF.Abs(left), MathF.Abs(right));
        var requiredGain = 1.0f;

        // The required gain brings this frame's peak down to the ceiling: a peak of 1.2 needs
        // 0.891 / 1.2 ≈ 0.743.
        if (peak > ceiling && peak > 0.0000001f)
            requiredGain = ceiling / peak;

        // Attack is instant: a lower requirement is taken at once, so when reduction increases,
        // the current frame is already held at the ceiling.
        if (requiredGain < _limiterGain)
        {
            _limiterGain = requiredGain;
        }
        else
        {
            // Otherwise the gain moves toward 1 by the release coefficient; that step can
            // overshoot a requirement just above the current gain, which the clamp in
            // SanitizeSample catches.
            _limiterGain = _limiterReleaseCoefficient * _limiterGain
                + (1.0f - _limiterReleaseCoefficient);
        }

        left *= _limiterGain;
        right *= _limiterGain;

        // Final protection against pathological input samples.
        left = SanitizeSample(left, ceiling);
        right = SanitizeSample(right, ceiling);
    }

    /// <summary>
    /// Returns the static compressor gain in dB, which is never positive for ratios of at least 1:
    /// zero below the knee, the ratio line above it, and a quadratic blend across the knee. For
    /// Soft (threshold -10, ratio 1.8, knee 6) the knee spans -13 to -7 dB, and an input of -4 dB
    /// gives -10 + 6/1.8 + 4 ≈ -2.67 dB.
    /// </summary>
    private static float CalculateCompressorGainDb(float inputDb, DynamicsPreset preset)
    {
        var thresholdDb = preset.ThresholdDb;
        var ratio = preset.Ratio;
        var kneeDb = preset.KneeDb;

        if (kneeDb <= 0.0f)
        {
            return inputDb <= thresholdDb
                ? 0.0f
                : thresholdDb + ((inputDb - thresholdDb) / ratio) - inputDb;
        }

        var kneeStart = thresholdDb - kneeDb / 2.0f;
        var kneeEnd = thresholdDb + kneeDb / 2.0f;

        if (inputDb <= kneeStart)
            return 0.0f;

        if (inputDb >= kneeEnd)
        {
            return thresholdDb + ((inputDb - thresholdDb) / ratio) - inputDb;
        }

        // Inside the knee, difference runs from 0 at kneeStart to kneeDb at kneeEnd, and the
        // inputDb terms cancel, leaving only the quadratic; for Soft at -10 dB, difference is 3
        // and the gain is (1/1.8 - 1) × 9 / 12 ≈ -0.33 dB, reaching -1.33 dB at -7, where the
        // ratio line gives the same value.
        var difference = inputDb - thresholdDb + kneeDb / 2.0f;
        return inputDb
            + ((1.0f / ratio - 1.0f) * difference * difference / (2.0f * kneeDb))
            - inputDb;
    }

    private static float SanitizeSample(float sample, float ceilingLinear)
    {
        // NaN or infinite samples become silence instead of being passed to the clamp.
        if (float.IsNaN(sample) || float.IsInfinity(sample))
            return 0.0f;

        return Math.Clamp(sample, -ceilingLinear, ceilingLinear);
    }

    private static short FloatToPcm16(float sample)
    {
        // Clamping before scaling keeps the int cast in range; 1.0 becomes 32767 and -1.0 becomes
        // -32767.
        sample = Math.Clamp(sample, -1.0f, 1.0f);
        var rounded = MathF.Round(sample * 32767.0f);
        return (short)Math.Clamp((int)rounded, short.MinValue, short.MaxValue);
    }

    private static float CalculateTimeCoefficient(float milliseconds, int sampleRate)
    {
        // A zero or negative time gives coefficient 0, which makes the one-pole smoother jump
        // straight to its target.
        if (milliseconds <= 0.0f)
            return 0.0f;

        var seconds = milliseconds / 1000.0f;
        return MathF.Exp(-1.0f / (seconds * sampleRate));
    }

    private static float DbToLinear(float db) => MathF.Pow(10.0f, db / 20.0f);

    private static float LinearToDb(float linear)
    {
        // Values at or below 1e-7, including zero and negatives, map to -140 dB, which is exactly
        // 20·log10(1e-7), so the floor joins the curve without a step.
        if (linear <= 0.0000001f)
            return -140.0f;

        return 20.0f * MathF.Log10(linear);
    }

    private static void ValidateBuffer(byte[] buffer, int offset, int count)
    {
        if (buffer is null)
            throw new ArgumentNullException(nameof(buffer));

        // An offset equal to buffer.Length is accepted, so an empty range at the end of the array
        // is valid.
        if (offset < 0 || offset > buffer.Length)
            throw new ArgumentOutOfRangeException(nameof(offset));

        if (count < 0 || offset + count > buffer.Length)
            throw new ArgumentOutOfRangeException(nameof(count));
    }

    /// <summary>
    /// Immutable parameter set; attack and release times are converted to per-frame coefficients
    /// once at construction, so the per-frame path only multiplies.
    /// </summary>
    private sealed class DynamicsPreset
    {
        private DynamicsPreset(
            DynamicsMode mode,
            float thresholdDb,
            float ratio,
            float kneeDb,
            float attackMs,
            float releaseMs,
            float makeupGainDb,
            int sampleRate)
        {
            Mode = mode;
            ThresholdDb = thresholdDb;
            Ratio = ratio;
            KneeDb = kneeDb;
            MakeupGainDb = makeupGainDb;
            AttackCoefficient = CalculateTimeCoefficient(attackMs, sampleRate);
            ReleaseCoefficient = CalculateTimeCoefficient(releaseMs, sampleRate);
        }

        public DynamicsMode Mode { get; }
        public float ThresholdDb { get; }
        public float Ratio { get; }
        public float KneeDb { get; }
        public float MakeupGainDb { get; }
        public float AttackCoefficient { get; }
        public float ReleaseCoefficient { get; }

        /// <summary>
        /// Maps each mode to fixed settings; Off still gets a neutral preset (ratio 1, no makeup)
        /// because ProcessStereoFrame reads Mode from it, and an undefined enum value throws.
        /// </summary>
        public static DynamicsPreset FromMode(DynamicsMode mode)
        {
            return mode switch
            {
                DynamicsMode.Off => new DynamicsPreset(
                    mode,
                    thresholdDb: 0.0f,
                    ratio: 1.0f,
                    kneeDb: 0.0f,
                    attackMs: 25.0f,
                    releaseMs: 200.0f,
                    makeupGainDb: 0.0f,
                    sampleRate: 48_000),

                DynamicsMode.Soft => new DynamicsPreset(
                    mode,
                    thresholdDb: -10.0f,
                    ratio: 1.8f,
                    kneeDb: 6.0f,
                    attackMs: 25.0f,
                    releaseMs: 200.0f,
                    makeupGainDb: 1.0f,
                    sampleRate: 48_000),

                DynamicsMode.Medium => new DynamicsPreset(
                    mode,
                    thresholdDb: -14.0f,
                    ratio: 2.8f,
                    kneeDb: 6.0f,
                    attackMs: 15.0f,
                    releaseMs: 140.0f,
                    makeupGainDb: 2.0f,
                    sampleRate: 48_000),

                DynamicsMode.High => new DynamicsPreset(
                    mode,
                    thresholdDb: -16.0f,
                    ratio: 4.0f,
                    kneeDb: 8.0f,
                    attackMs: 12.0f,
                    releaseMs: 130.0f,
                    makeupGainDb: 2.0f,
                    sampleRate: 48_000),

                _ => throw new ArgumentOutOfRangeException(nameof(mode))
            };
        }
    }
}
