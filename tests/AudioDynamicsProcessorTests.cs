/*
 * Drives the dynamics processor through byte buffers of interleaved stereo samples, converting
 * float or short arrays in and out with Buffer.BlockCopy. The tests cover the limiter ceiling, the
 * order of strength between modes, a trailing partial frame, non-finite input, and the reset on a
 * mode change.
 */
using System;
using System.Linq;
using Xunit;

namespace CyvoBex.Tests;

public class AudioDynamicsProcessorTests
{
    /// <summary>
    /// -1 dBFS as a linear gain: 10^(-1/20) ≈ 0.891.
    /// </summary>
    private static readonly float Ceiling = MathF.Pow(10f, -1f / 20f);

    [Fact]
    public void OffPassesQuietAudioAndLimitsPeaksToCeiling()
    {
        var processor = new AudioDynamicsProcessor(48000);

        float[] quiet = Process(processor, new[] { 0.25f, -0.5f, 0.1f, 0.0f });
        Assert.Equal(new[] { 0.25f, -0.5f, 0.1f, 0.0f }, quiet);

        // An input of 1.5 is about +3.5 dBFS and is expected to come out at the ceiling on its
        // very first sample.
        float[] loud = Process(processor, new[] { 1.5f, -0.2f });
        Assert.Equal(Ceiling, loud[0], 4);
        Assert.True(processor.LimiterGainReductionDb > 0f);
    }

    [Fact]
    public void LoudSignalIsReducedMoreWithEachMode()
    {
        float OutputPeak(DynamicsMode mode)
        {
            var processor = new AudioDynamicsProcessor(48000, mode);
            float[] output = Process(processor, Sine(0.5f, 48000));
            // The last 4800 samples are 2400 stereo frames (50 ms), measured after the compressor
            // has had most of a second to settle.
            return output.Skip(output.Length - 4800).Max(MathF.Abs);
        }

        float soft = OutputPeak(DynamicsMode.Soft);
        float medium = OutputPeak(DynamicsMode.Medium);
        float high = OutputPeak(DynamicsMode.High);

        Assert.True(soft < 0.5f, $"soft {soft}");
        Assert.True(medium < soft, $"medium {medium}, soft {soft}");
        Assert.True(high < medium, $"high {high}, medium {medium}");
    }

    [Fact]
    public void Pcm16LeavesTrailingPartialFrameUntouched()
    {
        var processor = new AudioDynamicsProcessor(48000);
        // Three shorts make one full stereo frame plus a lone sample; the frame is limited to
        // round(0.891 × 32767) ≈ 29204, and the lone sample must stay untouched.
        short[] samples = { short.MaxValue, short.MaxValue, short.MaxValue };
        var buffer = new byte[6];
        Buffer.BlockCopy(samples, 0, buffer, 0, buffer.Length);

        processor.ProcessPcm16Stereo(buffer, 0, buffer.Length);

        Buffer.BlockCopy(buffer, 0, samples, 0, buffer.Length);
        Assert.Equal(MathF.Round(Ceiling * short.MaxValue), samples[0], 0);
        Assert.Equal(short.MaxValue, samples[2]);
    }

    [Fact]
    public void NanBecomesSilence()
    {
        var processor = new AudioDynamicsProcessor(48000, DynamicsMode.High);

        float[] output = Process(processor, new[] { float.NaN, 0.3f, 0.3f, float.PositiveInfinity });

        Assert.Equal(0f, output[0]);
        Assert.Equal(0f, output[3]);
    }

    [Fact]
    public void SetModeClearsGainReduction()
    {
        var processor = new AudioDynamicsProcessor(48000, DynamicsMode.High);
        // An amplitude of 1.2 is above the ceiling, so both the compressor and the limiter
        // register reduction.
        Process(processor, Sine(1.2f, 4800));
        Assert.True(processor.CompressorGainReductionDb > 0f);
        Assert.True(processor.LimiterGainReductionDb > 0f);

        processor.SetMode(DynamicsMode.Soft);

        Assert.Equal(0f, processor.CompressorGainReductionDb);
        Assert.Equal(0f, processor.LimiterGainReductionDb);
    }

    /// <summary>
    /// The integer division i / 2 gives both channels of a frame the same 1 kHz phase.
    /// </summary>
    private static float[] Sine(float amplitude, int frames) =>
        Enumerable.Range(0, frames * 2)
            .Select(i => amplitude * MathF.Sin(2 * MathF.PI * 1000 * (i / 2) / 48000f))
            .ToArray();

    private static float[] Process(AudioDynamicsProcessor processor, float[] samples)
    {
        var buffer = new byte[samples.Length * sizeof(float)];
        Buffer.BlockCopy(samples, 0, buffer, 0, buffer.Length);
        processor.ProcessFloat32Stereo(buffer, 0, buffer.Length);
        var output = new float[samples.Length];
        Buffer.BlockCopy(buffer, 0, output, 0, buffer.Length);
        return output;
    }
}
