/*
 * Streams a stereo Float32 48 kHz PCM feed to an Icecast mount by piping it into an ffmpeg child
 * process that encodes AAC-LC in ADTS. Callers push audio through WritePcmAsync into a locked ring
 * buffer. A pump task drains that buffer in fixed 1024-sample blocks on a monotonic Stopwatch
 * schedule, writing silence while it prebuffers and trimming stale backlog when writes stall or
 * the schedule falls far behind. A watchdog task ends the session when no pump write completes for
 * a while, and a stderr reader keeps the last ffmpeg lines for error reports. StartAsync must come
 * before writes, and StopAsync, Dispose, a pump failure or ffmpeg's exit tears the session down,
 * with at most one ErrorMessage per session.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace CyvoBex;

/// <summary>
/// Motor de distribución AAC-LC hacia Icecast mediante FFmpeg.
/// Este motor convierte el bus final en stereo Float32, lo emite como ADTS AAC
/// y mantiene la conexión PUT/fuente a Icecast.
/// </summary>
public sealed class AacIcecastStreamer : IDisposable
{
    private const int SampleRate = 48000;
    private const int Channels = 2;
    private const int BytesPerSample = sizeof(float);
    /// <summary>
    /// Each frame holds one float per channel, so 4 × 2 = 8 bytes. All buffer arithmetic rounds to
    /// this size so left and right samples never swap places.
    /// </summary>
    private const int BytesPerFrame = BytesPerSample * Channels;
    private const int AacFrameSamples = 1024;
    /// <summary>
    /// One pump write carries one AAC frame's worth of PCM: 1024 × 8 = 8192 bytes, about 21.33 ms
    /// at 48 kHz.
    /// </summary>
    private const int PumpBlockBytes = AacFrameSamples * BytesPerFrame;

    // Buffer PCM previo desde fuente. Es conservador: garantiza frames para
    // un buffer de FFmpeg, pero evita una latencia agresiva innecesaria.
    private const int PcmPrebufferFrames = 6;
    /// <summary>
    /// 6 × 8192 = 49152 bytes, about 128 ms. The pump sends silence until this much is queued, and
    /// backlog trims keep this much of the newest audio.
    /// </summary>
    private const int PcmPrebufferBytes = AacFrameSamples * BytesPerFrame * PcmPrebufferFrames;

    // Tope de cola PCM interna. En tiempo real no se acumulan varios segundos:
    // si el productor supera FFmpeg, se descarta audio antiguo y el productor sigue.
    private const int PcmBufferCapacityBytes = 384000;
    /// <summary>
    /// Stopwatch ticks in one 1024-sample frame. With a 10,000,000 Hz Stopwatch it is
    /// round(10,000,000 × 1024 / 48000) = 213333, and Math.Max keeps it at least 1 so the schedule
    /// always advances.
    /// </summary>
    private static readonly long PumpFrameStopwatchTicks = Math.Max(
        1L,
        (long)Math.Round(Stopwatch.Frequency * AacFrameSamples / (double)SampleRate));
    /// <summary>
    /// A single stdin write that takes this long counts as backpressure and trims the queue to the
    /// prebuffer size.
    /// </summary>
    private static readonly TimeSpan BackpressureTrimThreshold =
        TimeSpan.FromMilliseconds(250.0);
    /// <summary>
    /// When a completed write lands this far past its scheduled slot, the pump drops its schedule
    /// and restarts timing from that write.
    /// </summary>
    private static readonly TimeSpan HardPacingResyncThreshold =
        TimeSpan.FromMilliseconds(500.0);
    private static readonly TimeSpan PumpWatchdogInterval =
        TimeSpan.FromMilliseconds(250.0);
    /// <summary>
    /// Because the watchdog checks every 250 ms, a stall is detected between 2.2 and about 2.45 s
    /// after the last completed write.
    /// </summary>
    private static readonly TimeSpan PumpStallTimeout =
        TimeSpan.FromMilliseconds(2200.0);

    /// <summary>
    /// Session resources set by StartAsync and released by CleanupProcess. Readers copy them to
    /// locals first, since CleanupProcess may set them to null while other tasks are still running.
    /// </summary>
    private Process? _ffmpegProcess;
    private Stream? _ffmpegInput;
    private CancellationTokenSource? _cancellationTokenSource;
    private Task? _pcmPumpTask;
    private Task? _pumpWatchdogTask;
    private Task? _stderrTask;

    /// <summary>
    /// Guards the ring buffer and its three position fields below; every enqueue, dequeue, trim and
    /// count read takes it.
    /// </summary>
    private readonly object _pcmLock = new();
    /// <summary>
    /// 384000 bytes hold 48000 frames, one second of stereo audio. When it is full, EnqueuePcm
    /// drops the oldest bytes.
    /// </summary>
    private readonly byte[] _pcmRingBuffer = new byte[PcmBufferCapacityBytes];

    private readonly object _stderrLock = new();
    /// <summary>
    /// Keeps the last 10 non-blank ffmpeg stderr lines for the error text built when ffmpeg exits
    /// with a non-zero code.
    /// </summary>
    private readonly Queue<string> _stderrTail = new();

    /// <summary>
    /// Stopwatch timestamp of the last completed stdin write, read by the watchdog. StartAsync
    /// seeds it before the pump starts, so the watchdog never measures from zero and fires at once.
    /// </summary>
    private long _lastSuccessfulPumpWriteTimestamp;
    private long _lastHealthLogTimestamp;
    /// <summary>
    /// Session counters, updated with Interlocked and reported in the HEALTH and PCM_OVERFLOW
    /// traces.
    /// </summary>
    private long _pumpWriteCount;
    private long _pumpRealBytes;
    private long _pumpSilenceBytes;
    private long _pcmOverflowEvents;
    private long _pcmOverflowDiscardedBytes;
    private long _lastOverflowLogTimestamp;

    // Recuperación de backlog de productor. No descarta continuamente: solo
    // cuando hay prueba de retención (write stall o lag real del reloj monotónico).
    private long _pcmBacklogTrimEvents;
    private long _pcmBacklogTrimmedBytes;

    /// <summary>
    /// Queued data starts at _pcmReadPosition and runs for _pcmBufferedBytes bytes, wrapping at the
    /// array end. _pcmWritePosition stays equal to the read position plus the buffered count,
    /// modulo capacity, and every value is a multiple of 8.
    /// </summary>
    private int _pcmReadPosition;
    private int _pcmWritePosition;
    private int _pcmBufferedBytes;

    /// <summary>
    /// Set by StopAsync before teardown and cleared only by StartAsync. While it is true,
    /// exceptions, stalls and ffmpeg's exit raise no fatal error.
    /// </summary>
    private volatile bool _isStopping;
    /// <summary>
    /// Holds 0 or 1 and is switched with Interlocked.Exchange, so only the first fatal error of a
    /// session reaches ErrorMessage.
    /// </summary>
    private int _fatalErrorRaised;

    /// <summary>
    /// True only while an ffmpeg process exists and has not exited, and the pump has not finished
    /// on its own. A pump that finishes during StopAsync still counts as running, and a failing
    /// HasExited check counts as stopped.
    /// </summary>
    public bool IsRunning
    {
        get
        {
            Process? process = _ffmpegProcess;
            if (process is null)
            {
                return false;
            }

            try
            {
                if (process.HasExited)
                {
                    return false;
                }
            }
            catch
            {
                return false;
            }

            Task? pcmPumpTask = _pcmPumpTask;
            if (!_isStopping && pcmPumpTask is not null && pcmPumpTask.IsCompleted)
            {
                return false;
            }

            return true;
        }
    }

    /// <summary>
    /// LogMessage receives every Trace line, and exceptions from its handlers are swallowed.
    /// ErrorMessage receives at most one message per session. Both can be raised from pool threads
    /// rather than the caller's thread.
    /// </summary>
    public event Action<string>? LogMessage;
    public event Action<string>? ErrorMessage;

    public async Task StartAsync(
        string host,
        int port,
        string mountPoint,
        string username,
        string password,
        int bitrateKbps = 128)
    {
        if (IsRunning)
        {
            throw new InvalidOperationException("El motor AAC ya está transmitiendo.");
        }

        if (string.IsNullOrWhiteSpace(host))
        {
            throw new ArgumentException("El host no puede estar vacío.", nameof(host));
        }

        if (port <= 0 || port > 65535)
        {
            throw new ArgumentOutOfRangeException(nameof(port), "El puerto no es válido.");
        }

        if (string.IsNullOrWhiteSpace(mountPoint))
        {
            throw new ArgumentException("El punto de montaje no puede estar vacío.", nameof(mountPoint));
        }

        if (!mountPoint.StartsWith("/", StringComparison.Ordinal))
        {
            mountPoint = "/" + mountPoint;
        }

        if (string.IsNullOrWhiteSpace(username))
        {
            username = "source";
        }

        if (string.IsNullOrWhiteSpace(password))
        {
            throw new ArgumentException(
                "La contraseña de fuente no puede estar vacía.",
                nameof(password));
        }

        // Clears state left by a previous session before any task starts. Resetting the fatal flag
        // lets the new session report its own error.
        _isStopping = false;
        Interlocked.Exchange(ref _fatalErrorRaised, 0);
        ClearPcmBuffer();
        ClearStderrTail();

        // Reinicio explícito de métricas. Sin esto el reinicio tras una
        // desconexión arrastra las cifras de la sesión anterior y el reporte
        // aparece con código residual.
        Interlocked.Exchange(ref _pumpWriteCount, 0);
        Interlocked.Exchange(ref _pumpRealBytes, 0);
        Interlocked.Exchange(ref _pumpSilenceBytes, 0);
        Interlocked.Exchange(ref _pcmOverflowEvents, 0);
        Interlocked.Exchange(ref _pcmOverflowDiscardedBytes, 0);
        Interlocked.Exchange(ref _lastOverflowLogTimestamp, 0);
        Interlocked.Exchange(ref _pcmBacklogTrimEvents, 0);
        Interlocked.Exchange(ref _pcmBacklogTrimmedBytes, 0);
        // Seeding this with now, not 0, delays the first HEALTH trace by a full 60 s.
        Interlocked.Exchange(ref _lastHealthLogTimestamp, Stopwatch.GetTimestamp());

        Trace(
            $"START_REQUEST host={host} port={port} mount={mountPoint} " +
            $"bitrate={bitrateKbps}kbps format=Float32/48kHz/stereo " +
            $"engine=AAC_V5_RECOVERY frameSamples={AacFrameSamples} " +
            $"prebufferFrames={PcmPrebufferFrames} ffmpegReadrate=off " +
            $"log={AacDiagnosticLog.FilePath}");

        _cancellationTokenSource = new CancellationTokenSource();

        // The password is not part of this URL; it is passed to ffmpeg through its separate
        // -password option below.
        string destination = $"icecast://{username}@{host}:{port}{mountPoint}";

        // El usuario y la contraseña no se muestran en UI ni se registran.
        // Se pasan como argumentos independientes del ejecutable, no mediante
        // cadenas concatenadas manualmente ni intérprete de comandos.
        ProcessStartInfo processStartInfo = new()
        {
            FileName = "ffmpeg",
            UseShellExecute = false,
            RedirectStandardInput = true,
            RedirectStandardError = true,
            RedirectStandardOutput = false,
            CreateNoWindow = true
        };

        // With this log level, the stderr reader mostly sees warnings and errors.
        processStartInfo.ArgumentList.Add("-hide_banner");
        processStartInfo.ArgumentList.Add("-loglevel");
        processStartInfo.ArgumentList.Add("warning");

        // Entrada PCM Float32 intercalada: L,R,L,R...
        processStartInfo.ArgumentList.Add("-f");
        processStartInfo.ArgumentList.Add("f32le");

        processStartInfo.ArgumentList.Add("-ar");
        // These input options must match what WritePcmAsync receives, because raw f32le carries no
        // header for ffmpeg to detect them from.
        processStartInfo.ArgumentList.Add(SampleRate.ToString());

        processStartInfo.ArgumentList.Add("-ac");
        processStartInfo.ArgumentList.Add(Channels.ToString());

        processStartInfo.ArgumentList.Add("-i");
        processStartInfo.ArgumentList.Add("pipe:0");

        // AAC-LC es el objetivo principal de compatibilidad.
        processStartInfo.ArgumentList.Add("-c:a");
        processStartInfo.ArgumentList.Add("aac");

        processStartInfo.ArgumentList.Add("-profile:a");
        processStartInfo.ArgumentList.Add("aac_low");

        processStartInfo.ArgumentList.Add("-b:a");
        processStartInfo.ArgumentList.Add($"{bitrateKbps}k");

        // Contenedor ADTS para distribución directa de AAC-LC por Icecast.
        processStartInfo.ArgumentList.Add("-f");
        processStartInfo.ArgumentList.Add("adts");

        processStartInfo.ArgumentList.Add("-content_type");
        // Icecast announces the mount as audio/aac. ice_public 0 asks it not to list the stream in
        // public directories.
        processStartInfo.ArgumentList.Add("audio/aac");
        processStartInfo.ArgumentList.Add("-ice_public");
        processStartInfo.ArgumentList.Add("0");
        // Los bytes AAC se entregan a Icecast apenas el muxer los produce.
        // No se añade latencia artificial adicional en FFmpeg.
        processStartInfo.ArgumentList.Add("-flush_packets");
        processStartInfo.ArgumentList.Add("1");

        processStartInfo.ArgumentList.Add("-password");
        processStartInfo.ArgumentList.Add(password);
        // The destination comes last so ffmpeg applies all the preceding output options to it.
        processStartInfo.ArgumentList.Add(destination);

        _ffmpegProcess = new Process
        {
            StartInfo = processStartInfo,
            EnableRaisingEvents = true
        };

        // EnableRaisingEvents is needed for Exited to fire. CleanupProcess removes the handler
        // before disposal.
        _ffmpegProcess.Exited += OnFfmpegExited;

        try
        {
            if (!_ffmpegProcess.Start())
            {
                throw new InvalidOperationException("No se pudo iniciar FFmpeg.");
            }

            Trace($"FFMPEG_STARTED pid={_ffmpegProcess.Id}");

            // The pump writes raw bytes to the base stream, bypassing StandardInput's text writer.
            _ffmpegInput = _ffmpegProcess.StandardInput.BaseStream;
            CancellationToken token = _cancellationTokenSource.Token;

            // The token is captured once, so these tasks keep the session's token even after
            // CleanupProcess sets the source to null.
            _stderrTask = Task.Run(() => ReadFfmpegErrorsAsync(token), token);
            Interlocked.Exchange(
                ref _lastSuccessfulPumpWriteTimestamp,
                Stopwatch.GetTimestamp());
            _pcmPumpTask = Task.Run(() => RunPcmPumpAsync(token), token);
            _pumpWatchdogTask = Task.Run(() => RunPumpWatchdogAsync(token), token);

            Trace(
                $"AAC_STARTED host={host} port={port} mount={mountPoint} " +
                $"codec=AAC-LC bitrate={bitrateKbps}kbps " +
                $"sampleRate={SampleRate} channels={Channels}");
        }
        catch
        {
            // StopAsync null-checks every task and the process, so it can unwind a partly started
            // session.
            await StopAsync();
            throw;
        }
    }

    /// <summary>
    /// Recibe PCM Float32 de 48 kHz stereo desde la fuente principal.
    /// No ejecuta entrega bloqueante a FFmpeg desde el hilo de captura: copia a una
    /// cola acotada y el pump entrega bloques fijos a cadencia de tiempo real.
    /// </summary>
    public Task WritePcmAsync(
        byte[] buffer,
        int offset,
        int count,
        CancellationToken cancellationToken = default)
    {
        if (buffer is null)
        {
            throw new ArgumentNullException(nameof(buffer));
        }

        // offset may equal buffer.Length, which is valid when count is 0.
        if (offset < 0 || offset > buffer.Length)
        {
            throw new ArgumentOutOfRangeException(nameof(offset));
        }

        if (count < 0 || offset + count > buffer.Length)
        {
            throw new ArgumentOutOfRangeException(nameof(count));
        }

        cancellationToken.ThrowIfCancellationRequested();

        // Audio written before StartAsync, after StopAsync or while stopping is dropped without
        // error.
        if (count <= 0 || !IsRunning || _isStopping)
        {
            return Task.CompletedTask;
        }

        // Descarta bytes parciales de frame para no desalinear canales.
        count -= count % BytesPerFrame;

        // Trailing bytes of an incomplete frame are dropped: 8195 bytes queue 8192, and fewer than
        // 8 bytes queue nothing.
        if (count <= 0)
        {
            return Task.CompletedTask;
        }

        // The copy is made under _pcmLock, so the caller may reuse its buffer as soon as this
        // returns. The returned task is always already complete.
        EnqueuePcm(buffer.AsSpan(offset, count));

        return Task.CompletedTask;
    }

    /// <summary>
    /// Tick fijo de AAC-LC. El contador epoch usa Stopwatch.Frequency para evitar
    /// deriva acumulada.
    /// </summary>
    private async Task RunPcmPumpAsync(CancellationToken cancellationToken)
    {
        // A single 8192-byte block is reused. It is zeroed each tick, so any part not filled from
        // the queue goes out as silence.
        byte[] outputBlock = new byte[PumpBlockBytes];
        // The schedule starts from now, so the first block is written at once.
        long nextFrameTimestamp = Stopwatch.GetTimestamp();
        // False until 49152 bytes are queued, and again after each underrun. Meanwhile full blocks
        // of silence keep going out, so ffmpeg receives a steady stream.
        bool prebufferReady = false;

        Trace(
            $"PUMP_START pacing=SolviRiaMonotonic " +
            $"frameSamples={AacFrameSamples} " +
            $"frameMs={AacFrameSamples * 1000.0 / SampleRate:0.000} " +
            $"prebufferBytes={PcmPrebufferBytes}");

        try
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                // When the pump is behind schedule this returns immediately, so a small lag is
                // made up by back-to-back writes until the schedule catches up.
                await WaitUntilTimestampAsync(nextFrameTimestamp, cancellationToken);

                long lateTicks = Stopwatch.GetTimestamp() - nextFrameTimestamp;
                // Lateness beyond four frames, about 85 ms, is only traced here.
                if (lateTicks > PumpFrameStopwatchTicks * 4L)
                {
                    double lateMs = lateTicks * 1000.0 / Stopwatch.Frequency;
                    Trace(
                        $"PACING_LATE lateMs={lateMs:0.0} " +
                        $"pcmBuffered={GetPcmBufferedBytes()}");
                }

                Stream? input = _ffmpegInput;
                // Ends the loop quietly once the session is torn down or ffmpeg has exited.
                if (input is null || !IsRunning)
                {
                    break;
                }

                Array.Clear(outputBlock, 0, outputBlock.Length);

                int buffered = GetPcmBufferedBytes();
                int realBytes = 0;

                if (!prebufferReady && buffered >= PcmPrebufferBytes)
                {
                    prebufferReady = true;
                    Trace(
                        $"PREBUFFER_READY bufferedBytes={buffered} " +
                        $"targetBytes={PcmPrebufferBytes}");
                }

                if (prebufferReady)
                {
                    // DequeuePcm returns a multiple of 8 bytes. A short read leaves the rest of
                    // the block as zeros.
                    realBytes = DequeuePcm(outputBlock);

                    // For example, with 5000 bytes queued the block carries 5000 real bytes and
                    // 3192 zero bytes, and real audio resumes only once 49152 bytes are queued
                    // again.
                    if (realBytes < outputBlock.Length)
                    {
                        // Fallback controlado. Se mantiene Float32/stereo aun
                        // en silencio, pero se solicita rebuffer para evitar
                        // martilleo con casi todo el bloque en ceros.
                        prebufferReady = false;
                        Trace(
                            $"PCM_UNDERRUN realBytes={realBytes} " +
                            $"silenceBytes={outputBlock.Length - realBytes} " +
                            $"pcmBuffered={GetPcmBufferedBytes()} " +
                            $"action=rebuffer");
                    }
                }

                long writeStarted = Stopwatch.GetTimestamp();
                // This can block while ffmpeg is not reading stdin, and the watchdog then sees no
                // completed write. Cancellation, or stdin closed by StopAsync, makes it throw and
                // ends the loop.
                await input.WriteAsync(outputBlock, cancellationToken);
                long writeCompleted = Stopwatch.GetTimestamp();

                Interlocked.Exchange(ref _lastSuccessfulPumpWriteTimestamp, writeCompleted);
                Interlocked.Increment(ref _pumpWriteCount);
                Interlocked.Add(ref _pumpRealBytes, realBytes);
                Interlocked.Add(
                    ref _pumpSilenceBytes,
                    outputBlock.Length - realBytes);

                // Write duration is judged separately from scheduling. A 300 ms write trims the
                // queue but is not traced as slow, while a 600 ms write does both.
                double writeMs =
                    (writeCompleted - writeStarted) * 1000.0 / Stopwatch.Frequency;
                if (writeMs >= 500.0)
                {
                    Trace(
                        $"SLOW_STDIN_WRITE durationMs={writeMs:0} " +
                        $"realBytes={realBytes} " +
                        $"silenceBytes={outputBlock.Length - realBytes} " +
                        $"pcmBuffered={GetPcmBufferedBytes()}");
                }

                // Write stall sostenido: FFmpeg/Icecast está reteniendo los datos.
                // Se purga el exceso acumulado entre productor y muxer para no
                // reproducir audio atrasado cuando la cadena vuelva a avanzar.
                if (writeMs >= BackpressureTrimThreshold.TotalMilliseconds)
                {
                    // Keeps only the newest 49152 bytes; with 120000 queued, the oldest 70848
                    // bytes are dropped.
                    int trimmedByWrite = TrimPcmToNewestBytes(PcmPrebufferBytes);
                    if (trimmedByWrite > 0)
                    {
                        Interlocked.Increment(ref _pcmBacklogTrimEvents);
                        Interlocked.Add(ref _pcmBacklogTrimmedBytes, trimmedByWrite);

                        Trace(
                            $"PCM_BACKLOG_TRIM reason=stdin_backpressure " +
                            $"writeMs={writeMs:0} " +
                            $"trimmedBytes={trimmedByWrite} " +
                            $"pcmBuffered={GetPcmBufferedBytes()}");
                    }

                    // Recomputed so that after a trim the pump takes real audio only if a full
                    // prebuffer still remains.
                    prebufferReady = GetPcmBufferedBytes() >= PcmPrebufferBytes;
                }
                WriteHealthLogIfDue(writeCompleted);

                // Advancing from the previous target by one frame, not from the actual wake time,
                // keeps wake-up jitter from adding up.
                nextFrameTimestamp += PumpFrameStopwatchTicks;
                // Measured against the next slot: a write that completes past it means the pump is
                // already late for the coming block.
                long schedulingLateTicks = writeCompleted - nextFrameTimestamp;
                double schedulingLateMs = schedulingLateTicks > 0L
                    ? schedulingLateTicks * 1000.0 / Stopwatch.Frequency
                    : 0.0;

                // Resync duro: si bloqueos combinados superan ~500 ms reales,
                // purga exceso y alinea el reloj para continuar sin drift residual.
                if (schedulingLateMs >= HardPacingResyncThreshold.TotalMilliseconds)
                {
                    // A 600 ms stall, for example, trims to the newest 49152 bytes and restarts
                    // the schedule one frame after writeCompleted, instead of making about 28
                    // catch-up writes.
                    int trimmedByResync = TrimPcmToNewestBytes(PcmPrebufferBytes);
                    if (trimmedByResync > 0)
                    {
                        Interlocked.Increment(ref _pcmBacklogTrimEvents);
                        Interlocked.Add(ref _pcmBacklogTrimmedBytes, trimmedByResync);
                    }

                    Trace(
                        $"PACING_HARD_RESYNC lagMs={schedulingLateMs:0.0} " +
                        $"trimmedBytes={trimmedByResync} " +
                        $"pcmBuffered={GetPcmBufferedBytes()}");

                    prebufferReady = GetPcmBufferedBytes() >= PcmPrebufferBytes;
                    nextFrameTimestamp = writeCompleted + PumpFrameStopwatchTicks;
                }
            }
        }
        catch (OperationCanceledException)
        {
            // Parada controlada.
        }
        catch (ObjectDisposedException)
        {
            // StdIn fue cerrado durante la desconexión.
        }
        catch (IOException ex)
        {
            // A broken pipe outside StopAsync ends the session with one fatal error, then ffmpeg
            // is killed. Later reports, including the Exited handler's, are suppressed by the
            // fatal flag.
            if (!_isStopping)
            {
                Trace(
                    "PUMP_IO_EXCEPTION " +
                    $"type={ex.GetType().Name} message={ex.Message}");

                RaiseFatalError(
                    "AAC: se perdió la conexión con FFmpeg: " + ex.Message);
                ForceTerminateFfmpeg();
            }
        }
        catch (Exception ex)
        {
            if (!_isStopping)
            {
                Trace(
                    "PUMP_EXCEPTION " +
                    $"type={ex.GetType().Name} message={ex.Message}");

                RaiseFatalError(
                    "AAC: error en el flujo PCM continuo: " + ex.Message);
                ForceTerminateFfmpeg();
            }
        }
        finally
        {
            // Traced on every exit path, including cancellation; the write count is the session
            // total.
            Trace(
                $"PUMP_STOP writes={Interlocked.Read(ref _pumpWriteCount)} " +
                $"pcmBuffered={GetPcmBufferedBytes()}");
        }
    }
    /// <summary>
    /// Waits until the Stopwatch reaches targetTimestamp. While more than 2 ms remain it uses
    /// Task.Delay for all but the last 1 ms, then it spins on Task.Yield, because Delay alone is
    /// coarse. With 10 ms left it delays 9 ms, loops, and yields through the remainder.
    /// Cancellation throws OperationCanceledException.
    /// </summary>
    private static async Task WaitUntilTimestampAsync(
        long targetTimestamp,
        CancellationToken cancellationToken)
    {
        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();

            long currentTimestamp = Stopwatch.GetTimestamp();
            long remainingTicks = targetTimestamp - currentTimestamp;

            if (remainingTicks <= 0L)
            {
                return;
            }

            double remainingMs = remainingTicks * 1000.0 / Stopwatch.Frequency;

            if (remainingMs > 2.0)
            {
                await Task.Delay(
                    TimeSpan.FromMilliseconds(remainingMs - 1.0),
                    cancellationToken);
            }
            else
            {
                await Task.Yield();
            }
        }
    }

    /// <summary>
    /// Supervisión de estancamiento del flujo. FFmpeg puede seguir vivo, pero el
    /// pump deja de completar escrituras cuando la captura llega a cero o el muxer
    /// deja de consumir. En ese caso se aborta la sesión y se termina FFmpeg para
    /// evitar que Icecast quede conectado transmitiendo audio congelado.
    /// </summary>
    private async Task RunPumpWatchdogAsync(CancellationToken cancellationToken)
    {
        try
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                await Task.Delay(PumpWatchdogInterval, cancellationToken);

                // Stopping, a missing process or an exited process end the watchdog without an
                // error, leaving those cases to StopAsync and OnFfmpegExited.
                if (_isStopping)
                {
                    return;
                }

                Process? process = _ffmpegProcess;
                if (process is null)
                {
                    return;
                }

                try
                {
                    if (process.HasExited)
                    {
                        return;
                    }
                }
                catch
                {
                    return;
                }

                // With the last write at t and a check at t + 2.3 s, 2.3 ≥ 2.2, so the session is
                // failed and ffmpeg is killed.
                long lastWrite = Interlocked.Read(ref _lastSuccessfulPumpWriteTimestamp);
                double stalledSeconds =
                    (Stopwatch.GetTimestamp() - lastWrite) / (double)Stopwatch.Frequency;

                if (stalledSeconds >= PumpStallTimeout.TotalSeconds)
                {
                    Trace(
                        $"WATCHDOG_STALL stalledSeconds={stalledSeconds:0.000} " +
                        $"pcmBuffered={GetPcmBufferedBytes()} " +
                        $"pumpWrites={Interlocked.Read(ref _pumpWriteCount)} " +
                        $"ffmpegPid={TryGetFfmpegPid()}");

                    RaiseFatalError(
                        "AAC: el flujo PCM hacia FFmpeg quedó bloqueado " +
                        $"durante {stalledSeconds:0.0} s.");

                    ForceTerminateFfmpeg();
                    // At most one stall is handled per session, because the watchdog returns after
                    // killing ffmpeg.
                    return;
                }
            }
        }
        catch (OperationCanceledException)
        {
            // Finalización normal.
        }
    }

    /// <summary>
    /// Sets the stopping flag first so that errors caused by teardown are not reported, then
    /// cancels the tasks and closes stdin. It awaits the pump and the watchdog, gives ffmpeg 3 s to
    /// exit before killing its process tree, awaits the stderr reader, and finally releases
    /// everything. Each teardown step swallows its own exceptions, so it also works on a
    /// never-started or half-started instance.
    /// </summary>
    public async Task StopAsync()
    {
        Trace(
            $"STOP_REQUEST ffmpegPid={TryGetFfmpegPid()} " +
            $"pcmBuffered={GetPcmBufferedBytes()} " +
            $"pumpWrites={Interlocked.Read(ref _pumpWriteCount)}");

        _isStopping = true;

        CancellationTokenSource? cancellationTokenSource =
            _cancellationTokenSource;

        try
        {
            try
            {
                cancellationTokenSource?.Cancel();
            }
            catch
            {
                // Sin efecto.
            }

            Stream? ffmpegInput = _ffmpegInput;
            if (ffmpegInput is not null)
            {
                try
                {
                    // Closing stdin unblocks a pump waiting in WriteAsync and gives ffmpeg end of
                    // input, so it can finish the stream and exit.
                    ffmpegInput.Close();
                }
                catch
                {
                    // Sin efecto.
                }
            }

            Task? pcmPumpTask = _pcmPumpTask;
            if (pcmPumpTask is not null)
            {
                try
                {
                    await pcmPumpTask;
                }
                catch
                {
                    // Sin efecto.
                }
            }

            Task? pumpWatchdogTask = _pumpWatchdogTask;
            if (pumpWatchdogTask is not null)
            {
                try
                {
                    await pumpWatchdogTask;
                }
                catch
                {
                    // Sin efecto.
                }
            }

            Process? process = _ffmpegProcess;
            if (process is not null)
            {
                bool alreadyExited;
                try
                {
                    alreadyExited = process.HasExited;
                }
                catch
                {
                    alreadyExited = true;
                }

                if (!alreadyExited)
                {
                    try
                    {
                        using CancellationTokenSource timeout = new(
                            TimeSpan.FromSeconds(3));

                        // A timeout or any other failure of this wait falls through to killing the
                        // whole process tree.
                        await process.WaitForExitAsync(timeout.Token);
                    }
                    catch
                    {
                        try
                        {
                            process.Kill(entireProcessTree: true);
                        }
                        catch
                        {
                            // Sin efecto.
                        }
                    }
                }
            }

            Task? stderrTask = _stderrTask;
            if (stderrTask is not null)
            {
                try
                {
                    // Awaited after ffmpeg has exited, when stderr reaches end of stream. The
                    // token is already cancelled, so the reader may end by cancellation instead.
                    await stderrTask;
                }
                catch
                {
                    // Sin efecto.
                }
            }
        }
        finally
        {
            // CleanupProcess resets fields and counters, while _isStopping stays true until the
            // next StartAsync.
            CleanupProcess();
            ClearPcmBuffer();
            Trace("AAC_STOPPED");
        }
    }

    /// <summary>
    /// Reads ffmpeg's stderr line by line until end of stream or cancellation, keeping non-blank
    /// lines in the tail and tracing each one. Draining stderr continuously matters because a full
    /// redirected pipe can block ffmpeg.
    /// </summary>
    private async Task ReadFfmpegErrorsAsync(CancellationToken cancellationToken)
    {
        // Captured at the start, so the reader keeps the process it was started for.
        Process? process = _ffmpegProcess;
        if (process is null)
        {
            return;
        }

        try
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                string? line =
                    await process.StandardError.ReadLineAsync(cancellationToken);

                if (line is null)
                {
                    break;
                }

                if (!string.IsNullOrWhiteSpace(line))
                {
                    AddStderrLine(line);
                    Trace("FFMPEG_STDERR " + line);
                }
            }
        }
        catch (OperationCanceledException)
        {
            // Finalización normal.
        }
        catch (ObjectDisposedException)
        {
            // Proceso eliminado durante la finalización.
        }
        catch (Exception ex)
        {
            if (!_isStopping)
            {
                Trace("FFMPEG_STDERR_READER_ERROR " + ex.Message);
            }
        }
    }

    /// <summary>
    /// Runs whenever ffmpeg exits. During StopAsync it only traces. Otherwise it cancels the
    /// session token so the pump, watchdog and stderr reader end, and reports one fatal error,
    /// adding the last stderr lines when the exit code is non-zero. If ExitCode cannot be read,
    /// nothing is traced or reported.
    /// </summary>
    private void OnFfmpegExited(object? sender, EventArgs e)
    {
        if (sender is not Process process)
        {
            return;
        }

        int exitCode;

        try
        {
            exitCode = process.ExitCode;
        }
        catch
        {
            return;
        }

        Trace(
            $"FFMPEG_EXIT pid={TryGetProcessId(process)} " +
            $"code={exitCode} stopping={_isStopping}");

        if (_isStopping)
        {
            return;
        }

        try
        {
            _cancellationTokenSource?.Cancel();
        }
        catch
        {
            // Sin efecto.
        }

        if (exitCode != 0)
        {
            string tail = GetStderrTail();

            string details =
                $"FFmpeg AAC terminó con código {exitCode}.";

            if (!string.IsNullOrWhiteSpace(tail))
            {
                details += "\n\nÚltimos mensajes de FFmpeg:\n" + tail;
            }

            RaiseFatalError(details);
            return;
        }

        // A zero exit outside StopAsync is still reported, because the session ended without a
        // stop request.
        RaiseFatalError("FFmpeg AAC terminó inesperadamente.");
    }

    private void EnqueuePcm(ReadOnlySpan<byte> data)
    {
        // Overflow details are gathered under the lock and logged after it, so Trace and its
        // LogMessage handlers never run while _pcmLock is held.
        int overflowedBytes = 0;
        int bufferedAfterDiscard = 0;

        lock (_pcmLock)
        {
            // Si el bloque nuevo es mayor a toda la cola, conserva su final.
            // Es un caso defensivo; en operación normal WASAPI entrega bloques
            // muchísimo menores que el buffer configurado.
            if (data.Length >= _pcmRingBuffer.Length)
            {
                // Capacity is already a multiple of 8, so all 384000 newest bytes are kept and the
                // queue restarts from position 0.
                int keepLength =
                    _pcmRingBuffer.Length - (_pcmRingBuffer.Length % BytesPerFrame);

                data = data.Slice(data.Length - keepLength, keepLength);
                _pcmReadPosition = 0;
                _pcmWritePosition = 0;
                _pcmBufferedBytes = 0;
            }

            int available = _pcmRingBuffer.Length - _pcmBufferedBytes;

            if (data.Length > available)
            {
                // With 380000 bytes buffered and 8000 arriving, 4000 bytes are available, so the
                // 4000 oldest bytes are dropped by moving the read position past them.
                overflowedBytes = data.Length - available;

                // Se descarta la parte más antigua, con ajuste a frame Float32 x2.
                overflowedBytes = AlignUpToFrame(overflowedBytes);

                if (overflowedBytes > _pcmBufferedBytes)
                {
                    overflowedBytes = _pcmBufferedBytes;
                }

                _pcmReadPosition =
                    (_pcmReadPosition + overflowedBytes) % _pcmRingBuffer.Length;

                _pcmBufferedBytes -= overflowedBytes;
                bufferedAfterDiscard = _pcmBufferedBytes;
            }

            // The copy splits at the array end. Writing 8192 bytes at position 380000 puts 4000
            // bytes at the end and 4192 at the start, and leaves the write position at 4192.
            int firstPart = Math.Min(
                data.Length,
                _pcmRingBuffer.Length - _pcmWritePosition);

            data.Slice(0, firstPart).CopyTo(
                _pcmRingBuffer.AsSpan(_pcmWritePosition, firstPart));

            int secondPart = data.Length - firstPart;

            if (secondPart > 0)
            {
                data.Slice(firstPart, secondPart).CopyTo(
                    _pcmRingBuffer.AsSpan(0, secondPart));
            }

            _pcmWritePosition =
                (_pcmWritePosition + data.Length) % _pcmRingBuffer.Length;

            _pcmBufferedBytes += data.Length;
        }

        if (overflowedBytes > 0)
        {
            Interlocked.Increment(ref _pcmOverflowEvents);
            Interlocked.Add(ref _pcmOverflowDiscardedBytes, overflowedBytes);
            // The counters grow with every overflow, but the trace is limited to one per second.
            WriteOverflowLogIfDue(bufferedAfterDiscard);
        }
    }

    /// <summary>
    /// Copies up to destination.Length of the oldest queued bytes, rounded down to whole frames,
    /// and returns how many were copied. With fewer than 8 bytes queued it returns 0 and leaves the
    /// queue untouched. The read wraps at the array end the same way EnqueuePcm's write does.
    /// </summary>
    private int DequeuePcm(Span<byte> destination)
    {
        lock (_pcmLock)
        {
            int bytesToCopy = Math.Min(
                destination.Length,
                _pcmBufferedBytes);

            bytesToCopy -= bytesToCopy % BytesPerFrame;

            if (bytesToCopy <= 0)
            {
                return 0;
            }

            int firstPart = Math.Min(
                bytesToCopy,
                _pcmRingBuffer.Length - _pcmReadPosition);

            _pcmRingBuffer.AsSpan(_pcmReadPosition, firstPart).CopyTo(
                destination.Slice(0, firstPart));

            int secondPart = bytesToCopy - firstPart;

            if (secondPart > 0)
            {
                _pcmRingBuffer.AsSpan(0, secondPart).CopyTo(
                    destination.Slice(firstPart, secondPart));
            }

            _pcmReadPosition =
                (_pcmReadPosition + bytesToCopy) % _pcmRingBuffer.Length;

            _pcmBufferedBytes -= bytesToCopy;

            return bytesToCopy;
        }
    }

    /// <summary>
    /// Discards the oldest bytes so that at most bytesToKeep, rounded down to a whole frame,
    /// remain, and returns the number dropped. A negative bytesToKeep acts as 0, and a queue
    /// already at or under the limit is left alone. Only the read position moves, because the
    /// dropped bytes are simply skipped.
    /// </summary>
    private int TrimPcmToNewestBytes(int bytesToKeep)
    {
        bytesToKeep = Math.Max(0, bytesToKeep);
        bytesToKeep -= bytesToKeep % BytesPerFrame;

        lock (_pcmLock)
        {
            if (_pcmBufferedBytes <= bytesToKeep)
            {
                return 0;
            }

            int discardBytes = _pcmBufferedBytes - bytesToKeep;
            discardBytes -= discardBytes % BytesPerFrame;

            if (discardBytes <= 0)
            {
                return 0;
            }

            _pcmReadPosition =
                (_pcmReadPosition + discardBytes) % _pcmRingBuffer.Length;

            _pcmBufferedBytes -= discardBytes;
            return discardBytes;
        }
    }

    /// <summary>
    /// Rounds up to a multiple of 8: 13 becomes 16, 16 stays 16, and zero or a negative value gives
    /// 0.
    /// </summary>
    private static int AlignUpToFrame(int value)
    {
        if (value <= 0)
        {
            return 0;
        }

        int remainder = value % BytesPerFrame;

        if (remainder == 0)
        {
            return value;
        }

        return value + (BytesPerFrame - remainder);
    }

    /// <summary>
    /// Empties the queue and zeroes the array. It runs at start and at the end of StopAsync, so
    /// audio from one session never carries into the next.
    /// </summary>
    private void ClearPcmBuffer()
    {
        lock (_pcmLock)
        {
            _pcmReadPosition = 0;
            _pcmWritePosition = 0;
            _pcmBufferedBytes = 0;
            Array.Clear(_pcmRingBuffer, 0, _pcmRingBuffer.Length);
        }
    }

    private void AddStderrLine(string line)
    {
        lock (_stderrLock)
        {
            _stderrTail.Enqueue(line);

            // Trims the queue to the 10 newest lines.
            while (_stderrTail.Count > 10)
            {
                _stderrTail.Dequeue();
            }
        }
    }

    /// <summary>
    /// Joins the kept lines with the platform line break. The result is empty when no lines were
    /// kept, and OnFfmpegExited then omits that section.
    /// </summary>
    private string GetStderrTail()
    {
        lock (_stderrLock)
        {
            return string.Join(
                Environment.NewLine,
                _stderrTail);
        }
    }

    private void ClearStderrTail()
    {
        lock (_stderrLock)
        {
            _stderrTail.Clear();
        }
    }

    /// <summary>
    /// Logs the message as FATAL and raises ErrorMessage once per session. Later calls, and every
    /// call made while stopping, do nothing, so failures that follow one another from the pump,
    /// watchdog and Exited handler produce a single report.
    /// </summary>
    private void RaiseFatalError(string message)
    {
        if (_isStopping)
        {
            return;
        }

        if (Interlocked.Exchange(ref _fatalErrorRaised, 1) != 0)
        {
            return;
        }

        AacDiagnosticLog.Write("FATAL", message);
        ErrorMessage?.Invoke(message);
    }

    /// <summary>
    /// Kills the process tree if ffmpeg is still running. Failures are traced rather than thrown,
    /// because its callers are already in error paths.
    /// </summary>
    private void ForceTerminateFfmpeg()
    {
        Process? process = _ffmpegProcess;
        if (process is null)
        {
            return;
        }

        try
        {
            if (!process.HasExited)
            {
                Trace($"FFMPEG_FORCE_TERMINATE pid={process.Id}");
                process.Kill(entireProcessTree: true);
            }
        }
        catch (Exception ex)
        {
            Trace("FFMPEG_FORCE_TERMINATE_ERROR " + ex.Message);
        }
    }

    /// <summary>
    /// Limits PCM_OVERFLOW traces to one per second, and a zero previous timestamp, as after a
    /// reset, logs at once. CompareExchange lets only one concurrent caller claim the slot, and the
    /// others skip logging.
    /// </summary>
    private void WriteOverflowLogIfDue(int bufferedAfterDiscard)
    {
        long now = Stopwatch.GetTimestamp();
        long previous = Interlocked.Read(ref _lastOverflowLogTimestamp);

        if (previous != 0 &&
            (now - previous) / (double)Stopwatch.Frequency < 1.0)
        {
            return;
        }

        if (Interlocked.CompareExchange(
                ref _lastOverflowLogTimestamp,
                now,
                previous) != previous)
        {
            return;
        }

        Trace(
            $"PCM_OVERFLOW eventsTotal={Interlocked.Read(ref _pcmOverflowEvents)} " +
            $"discardedBytesTotal={Interlocked.Read(ref _pcmOverflowDiscardedBytes)} " +
            $"bufferedAfterDiscard={bufferedAfterDiscard}");
    }

    /// <summary>
    /// Emits the HEALTH summary at most every 60 s, claiming the slot with CompareExchange. The
    /// pump calls it after each write with that write's timestamp.
    /// </summary>
    private void WriteHealthLogIfDue(long nowTimestamp)
    {
        long previous = Interlocked.Read(ref _lastHealthLogTimestamp);

        if ((nowTimestamp - previous) / (double)Stopwatch.Frequency < 60.0)
        {
            return;
        }

        if (Interlocked.CompareExchange(
                ref _lastHealthLogTimestamp,
                nowTimestamp,
                previous) != previous)
        {
            return;
        }

        Trace(
            $"HEALTH pumpWrites={Interlocked.Read(ref _pumpWriteCount)} " +
            $"realBytes={Interlocked.Read(ref _pumpRealBytes)} " +
            $"silenceBytes={Interlocked.Read(ref _pumpSilenceBytes)} " +
            $"pcmBuffered={GetPcmBufferedBytes()} " +
            $"overflowEvents={Interlocked.Read(ref _pcmOverflowEvents)} " +
            $"overflowDiscardedBytes={Interlocked.Read(ref _pcmOverflowDiscardedBytes)} " +
            $"backlogTrimEvents={Interlocked.Read(ref _pcmBacklogTrimEvents)} " +
            $"backlogTrimmedBytes={Interlocked.Read(ref _pcmBacklogTrimmedBytes)} " +
            $"ffmpegPid={TryGetFfmpegPid()}");
    }

    /// <summary>
    /// Returns a snapshot taken under the lock; the value may change as soon as it returns.
    /// </summary>
    private int GetPcmBufferedBytes()
    {
        lock (_pcmLock)
        {
            return _pcmBufferedBytes;
        }
    }

    private int TryGetFfmpegPid()
    {
        return TryGetProcessId(_ffmpegProcess);
    }

    /// <summary>
    /// Returns -1 when the process is missing or when reading Id throws.
    /// </summary>
    private static int TryGetProcessId(Process? process)
    {
        if (process is null)
        {
            return -1;
        }

        try
        {
            return process.Id;
        }
        catch
        {
            return -1;
        }
    }

    /// <summary>
    /// Escribe en el registro persistente y mantiene el callback existente hacia UI.
    /// </summary>
    private void Trace(string message)
    {
        AacDiagnosticLog.Write("STREAMER", message);

        // The persistent log is written first, so each message is recorded before any UI handler
        // runs.
        try
        {
            LogMessage?.Invoke(message);
        }
        catch
        {
            // La UI puede haberse cerrado durante una desconexión.
        }
    }

    /// <summary>
    /// Releases stdin, the process and the token source, and clears the task references and
    /// counters. The Exited handler is detached before Dispose so it cannot run on a half-released
    /// session. It is called only from StopAsync's finally block, after all tasks have been
    /// awaited.
    /// </summary>
    private void CleanupProcess()
    {
        try
        {
            _ffmpegInput?.Dispose();
        }
        catch
        {
            // Sin efecto.
        }

        _ffmpegInput = null;

        Process? process = _ffmpegProcess;

        if (process is not null)
        {
            process.Exited -= OnFfmpegExited;

            try
            {
                process.Dispose();
            }
            catch
            {
                // Sin efecto.
            }
        }

        _ffmpegProcess = null;

        try
        {
            _cancellationTokenSource?.Dispose();
        }
        catch
        {
            // Sin efecto.
        }

        _cancellationTokenSource = null;
        _pcmPumpTask = null;
        _pumpWatchdogTask = null;
        _stderrTask = null;
        Interlocked.Exchange(ref _lastSuccessfulPumpWriteTimestamp, 0);
        Interlocked.Exchange(ref _lastHealthLogTimestamp, 0);
        Interlocked.Exchange(ref _pumpWriteCount, 0);
        Interlocked.Exchange(ref _pumpRealBytes, 0);
        Interlocked.Exchange(ref _pumpSilenceBytes, 0);
        Interlocked.Exchange(ref _pcmOverflowEvents, 0);
        Interlocked.Exchange(ref _pcmOverflowDiscardedBytes, 0);
        Interlocked.Exchange(ref _lastOverflowLogTimestamp, 0);
        Interlocked.Exchange(ref _pcmBacklogTrimEvents, 0);
        Interlocked.Exchange(ref _pcmBacklogTrimmedBytes, 0);
    }

    /// <summary>
    /// Blocks until StopAsync finishes, which can take more than 3 s when ffmpeg has to be killed.
    /// </summary>
    public void Dispose()
    {
        try
        {
            // Run on the pool, so that StopAsync's awaits never wait for a caller's blocked UI thread.
            Task.Run(StopAsync).GetAwaiter().GetResult();
        }
        catch
        {
            // Sin efecto durante Dispose.
        }

        GC.SuppressFinalize(this);
    }
}
