using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace CyvoBex.Tests;

/// <summary>
/// Runs the streamer as MainWindow joins it, against the real FFmpeg and the Icecast of
/// tests/icecast.xml that .ci/run starts.
/// </summary>
public class AacIcecastStreamerTests
{
    /// <summary>
    /// Host, port and source password have to match the running Icecast server; the wrong-password
    /// test depends on every other password being refused.
    /// </summary>
    private const string Host = "127.0.0.1";
    private const int Port = 18000;
    private const string SourcePassword = "cyvobex-test-source";

    [Fact]
    public async Task StreamsProcessedAudioToIcecastAsAdtsAacLc()
    {
        // A GUID in "N" format gives each run its own mount, so the listener only reads what this
        // run sends.
        string mount = "/test-" + Guid.NewGuid().ToString("N");
        var errors = new ConcurrentQueue<string>();
        var processor = new AudioDynamicsProcessor(48000, DynamicsMode.Medium);
        using var streamer = new AacIcecastStreamer();
        // Errors are collected into a concurrent queue because the event may be raised off the
        // test thread.
        streamer.ErrorMessage += errors.Enqueue;

        await streamer.StartAsync(Host, Port, mount, "source", SourcePassword);

        // Feeding lasts 5 s against a 3 s listen, which leaves time for the mount to appear before
        // the listen window starts.
        Task feed = Task.Run(() => FeedSineAsync(processor, streamer, TimeSpan.FromSeconds(5)));
        byte[] received = await ReadMountAsync(mount, TimeSpan.FromSeconds(3));
        await feed;

        // Checked after feeding, so a session that ended mid-stream fails here as well as through
        // the error queue.
        Assert.True(streamer.IsRunning);
        await streamer.StopAsync();

        Assert.False(streamer.IsRunning);
        Assert.Empty(errors);
        // An AAC frame holds 1024 samples, about 21.3 ms at 48 kHz, so 3 s of listening is roughly
        // 140 frames; 20 chained frames shows a continuous, correctly framed stream.
        Assert.True(CountChainedAdtsFrames(received) >= 20, $"no AAC-LC 48 kHz stereo ADTS stream in {received.Length} bytes");

        string log = File.ReadAllText(AacDiagnosticLog.FilePath);
        // The space after the mount stops a longer mount that merely starts with this one from
        // matching.
        Assert.Contains(log.Split('\n'), line => line.Contains("START_REQUEST") && line.Contains($"mount={mount} "));
        Assert.DoesNotContain(SourcePassword, log);
    }

    [Fact]
    public async Task WrongSourcePasswordRaisesErrorWithExitCode()
    {
        // RunContinuationsAsynchronously keeps the test's continuation from running inline inside
        // the streamer's ErrorMessage handler.
        var error = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        using var streamer = new AacIcecastStreamer();
        streamer.ErrorMessage += message => error.TrySetResult(message);

        await streamer.StartAsync(Host, Port, "/wrong-password", "source", "not-the-password");

        // If no error arrives within 15 s, WaitAsync throws TimeoutException and the test fails.
        string message = await error.Task.WaitAsync(TimeSpan.FromSeconds(15));
        Assert.Contains("FFmpeg AAC terminó con código 1.", message);
        Assert.False(streamer.IsRunning);
        // StopAsync is called on a session that has already ended and is expected to complete
        // without throwing.
        await streamer.StopAsync();
    }

    [Fact]
    public async Task StartArgumentErrorsThrowBeforeFfmpegStarts()
    {
        var log = new ConcurrentQueue<string>();
        using var streamer = new AacIcecastStreamer();
        streamer.LogMessage += log.Enqueue;

        // A whitespace host, port 0 (what MainWindow passes for an unparsable port) and an empty
        // password each have to throw.
        await Assert.ThrowsAsync<ArgumentException>(() => streamer.StartAsync(" ", Port, "/m", "source", SourcePassword));
        await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => streamer.StartAsync(Host, 0, "/m", "source", SourcePassword));
        await Assert.ThrowsAsync<ArgumentException>(() => streamer.StartAsync(Host, Port, "/m", "source", ""));

        Assert.False(streamer.IsRunning);
        // The absence of an FFMPEG_STARTED log line shows that validation happened before any
        // process was launched.
        Assert.DoesNotContain(log, line => line.StartsWith("FFMPEG_STARTED"));
    }

    [Fact]
    public async Task DisposeOnAUiThreadWhileFfmpegRunsDoesNotHang()
    {
        var streamer = new AacIcecastStreamer();
        await streamer.StartAsync(Host, Port, "/dispose-" + Guid.NewGuid().ToString("N"), "source", SourcePassword);

        // The thread installs a context that drops posted work, so a continuation inside Dispose
        // that tries to resume on it would never run; Join with a 10 s limit detects that hang,
        // and IsBackground keeps a hung thread from holding the test process open.
        var uiThread = new Thread(() =>
        {
            SynchronizationContext.SetSynchronizationContext(new UiThreadContext());
            streamer.Dispose();
        }) { IsBackground = true };
        uiThread.Start();

        Assert.True(uiThread.Join(TimeSpan.FromSeconds(10)), "Dispose hung on a thread with a synchronization context");
        Assert.False(streamer.IsRunning);
    }

    /// <summary>
    /// Like a blocked UI thread's context: what is posted would wait for the thread's own loop, so
    /// it never runs.
    /// </summary>
    private sealed class UiThreadContext : SynchronizationContext
    {
        /// <summary>
        /// Discards the callback without ever invoking it.
        /// </summary>
        public override void Post(SendOrPostCallback d, object? state)
        {
        }
    }

    /// <summary>
    /// Feeds a -6 dBFS 440 Hz sine in 1024-frame blocks at about real time.
    /// </summary>
    private static async Task FeedSineAsync(AudioDynamicsProcessor processor, AacIcecastStreamer streamer, TimeSpan duration)
    {
        // Each block is 1024 interleaved stereo frames: 2048 floats, 8192 bytes.
        const int Frames = 1024;
        var samples = new float[Frames * 2];
        var buffer = new byte[samples.Length * sizeof(float)];
        var clock = Stopwatch.StartNew();
        long frameIndex = 0;

        while (clock.Elapsed < duration)
        {
            for (int i = 0; i < Frames; i++, frameIndex++)
            {
                // Amplitude 0.5 is -6 dBFS, written to both channels; frameIndex carries over
                // between blocks, so the phase stays continuous.
                samples[2 * i] = samples[2 * i + 1] = 0.5f * MathF.Sin(2 * MathF.PI * 440 * frameIndex / 48000f);
            }

            Buffer.BlockCopy(samples, 0, buffer, 0, buffer.Length);
            processor.ProcessFloat32Stereo(buffer, 0, buffer.Length);
            // Awaited before the next iteration refills the shared buffer.
            await streamer.WritePcmAsync(buffer, 0, buffer.Length);

            // The target time comes from the total number of frames sent, so pacing does not
            // drift: after the first block, 1024/48000 ≈ 21.3 ms of audio is out, and if 2 ms have
            // passed the loop waits about 19.3 ms.
            var due = TimeSpan.FromSeconds(frameIndex / 48000.0) - clock.Elapsed;
            if (due > TimeSpan.Zero)
                await Task.Delay(due);
        }
    }

    /// <summary>
    /// Waits for the mount to appear, then reads it as a listener for the given time.
    /// </summary>
    private static async Task<byte[]> ReadMountAsync(string mount, TimeSpan listenFor)
    {
        using var http = new HttpClient();
        var url = $"http://{Host}:{Port}{mount}";
        var deadline = DateTime.UtcNow.AddSeconds(10);

        while (true)
        {
            // ResponseHeadersRead returns once the headers arrive; a live mount's body never ends,
            // so waiting for the full content would block.
            var response = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
            if (response.IsSuccessStatusCode)
            {
                using var stream = await response.Content.ReadAsStreamAsync();
                using var received = new MemoryStream();
                // Cancellation after the listen time is the normal way the read ends, which is why
                // OperationCanceledException is swallowed.
                using var stop = new CancellationTokenSource(listenFor);
                var chunk = new byte[4096];
                try
                {
                    int read;
                    while ((read = await stream.ReadAsync(chunk, stop.Token)) > 0)
                        received.Write(chunk, 0, read);
                }
                catch (OperationCanceledException)
                {
                }

                return received.ToArray();
            }

            // A non-success response means the mount is not up yet; the loop retries every 100 ms
            // until the 10 s deadline.
            Assert.True(DateTime.UtcNow < deadline, $"mount {mount} never appeared");
            await Task.Delay(100);
        }
    }

    /// <summary>
    /// Counts the ADTS headers (MPEG-4 AAC LC, 48 kHz, two channels) that follow each other by
    /// their own frame length, starting at the first one found.
    /// </summary>
    private static int CountChainedAdtsFrames(byte[] data)
    {
        // 0xF6 checks the last four sync bits, ID 0 (MPEG-4) and layer 00, and ignores
        // protection_absent. The next checks are profile 1 (AAC LC), sampling index 3 (48 kHz),
        // and the 3-bit channel configuration 2 (stereo), which spans bytes 2 and 3.
        bool IsHeader(int i) =>
            i + 7 <= data.Length &&
            data[i] == 0xFF && (data[i + 1] & 0xF6) == 0xF0 &&
            (data[i + 2] >> 6) == 1 &&
            ((data[i + 2] >> 2) & 0xF) == 3 &&
            (((data[i + 2] & 1) << 2) | (data[i + 3] >> 6)) == 2;

        // The FirstOrDefault overload with a default yields -1 when no header exists, so the count
        // stays 0.
        int position = Enumerable.Range(0, data.Length).FirstOrDefault(IsHeader, -1);
        int count = 0;
        while (position >= 0 && IsHeader(position))
        {
            count++;
            // The 13-bit frame length includes the header, so adding it lands on the next header;
            // for example, bytes 3 to 5 of 0x80, 0x2E, 0x20 give 0 + 368 + 1 = 369. The chain
            // stops at the first gap or at a header cut off at the end.
            position += ((data[position + 3] & 3) << 11) | (data[position + 4] << 3) | (data[position + 5] >> 5);
        }

        return count;
    }
}
