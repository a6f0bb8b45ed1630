/*
 * Streams a radio page into an audio sink. RunAsync resolves the page, runs Pump for one
 * connection, then waits a growing delay before trying again, until the session is cancelled.
 * Start creates the session token and the worker. Stop clears both under the gate and cancels on a
 * pool thread, which disposes the source and unblocks Pump's reads. Publish and Fail drop updates
 * from any worker whose token is no longer the current session, so a finishing worker cannot
 * overwrite a newer status.
 */
namespace JazzRadio.Core.Playback;

/// <summary>
/// The streaming pipeline: resolve → open source → prebuffer → play → watchdog → retry.
/// One streaming session is active at a time; <see cref="Start"/>/<see cref="Stop"/> run or cancel it.
/// </summary>
public sealed class RadioPlayer : IDisposable
{
    private readonly string pageUrl;
    private readonly IStreamResolver resolver;
    private readonly IPcmSourceFactory sourceFactory;
    private readonly IAudioSinkFactory sinkFactory;
    private readonly RadioPlayerOptions options;
    private readonly PcmFormat format;
    private readonly Action<string> log;

    /// <summary>
    /// Guards the fields below, and is never held across resolving, reads or buffer waits.
    /// </summary>
    private readonly object gate = new();

    // Everything below is guarded by `gate`.
    private CancellationTokenSource? session;
    private Task? worker;
    private PlayerStatus status = PlayerStatus.Stopped;
    private float volume;
    /// <summary>
    /// Sink of the connection currently pumping, so SetVolume can reach it; null between
    /// connections.
    /// </summary>
    private IAudioSink? activeSink;

    public RadioPlayer(
        string pageUrl,
        IStreamResolver resolver,
        IPcmSourceFactory sourceFactory,
        IAudioSinkFactory sinkFactory,
        RadioPlayerOptions options,
        PcmFormat format,
        float initialVolume,
        Action<string> log)
    {
        this.pageUrl = pageUrl ?? throw new ArgumentNullException(nameof(pageUrl));
        this.resolver = resolver ?? throw new ArgumentNullException(nameof(resolver));
        this.sourceFactory = sourceFactory ?? throw new ArgumentNullException(nameof(sourceFactory));
        this.sinkFactory = sinkFactory ?? throw new ArgumentNullException(nameof(sinkFactory));
        this.options = options ?? throw new ArgumentNullException(nameof(options));
        this.format = format ?? throw new ArgumentNullException(nameof(format));
        this.log = log ?? throw new ArgumentNullException(nameof(log));
        this.volume = VolumeCurve.Clamp(initialVolume);
    }

    public PlayerStatus Status
    {
        get
        {
            lock (this.gate)
            {
                return this.status;
            }
        }
    }

    public float Volume
    {
        get
        {
            lock (this.gate)
            {
                return this.volume;
            }
        }
    }

    public bool IsRunning
    {
        get
        {
            lock (this.gate)
            {
                return this.session is not null;
            }
        }
    }

    public void Start()
    {
        CancellationTokenSource cts;
        lock (this.gate)
        {
            // A Start while a session exists does nothing, so only one session is current.
            if (this.session is not null)
            {
                return;
            }

            cts = new CancellationTokenSource();
            this.session = cts;
            this.status = new PlayerStatus(PlayerState.Resolving);
            // Unwrap yields a task that completes when RunAsync finishes, not when the lambda
            // hands back its task at the first await.
            this.worker = Task.Factory
                .StartNew(() => this.RunAsync(cts), CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default)
                .Unwrap();
        }
    }

    public void Stop()
    {
        CancellationTokenSource? cancelled;
        lock (this.gate)
        {
            cancelled = this.session;
            if (cancelled is null)
            {
                return;
            }

            // Clearing the session turns the old worker's Publish and Fail calls into no-ops, so
            // Stopped stays visible while that worker unwinds.
            this.session = null;
            this.worker = null;
            this.status = PlayerStatus.Stopped;
        }

        // Cancelling disposes the source, whose teardown can block — keep it off the caller.
        _ = ThreadPool.QueueUserWorkItem(_ => this.CancelQuietly(cancelled));
    }

    public void Toggle()
    {
        if (this.IsRunning)
        {
            this.Stop();
        }
        else
        {
            this.Start();
        }
    }

    public void SetVolume(float value)
    {
        var clamped = VolumeCurve.Clamp(value);
        IAudioSink? sink;
        lock (this.gate)
        {
            this.volume = clamped;
            sink = this.activeSink;
        }

        // Called outside the gate since the sink call may block. A sink that Pump creates later
        // reads the stored volume itself.
        sink?.SetVolume(VolumeCurve.ToGain(clamped));
    }

    public void Dispose()
    {
        Task? done;
        lock (this.gate)
        {
            // Captured before Stop, which nulls the field, so the unwinding worker can still be
            // awaited.
            done = this.worker;
        }

        this.Stop();
        try
        {
            done?.Wait(TimeSpan.FromMilliseconds(500));
        }
        catch (AggregateException ex)
        {
            this.log("Player shutdown error: " + ex.InnerException?.Message);
        }
    }

    private void CancelQuietly(CancellationTokenSource cts)
    {
        try
        {
            // Cancelling runs the token's registrations, including Pump's source.Dispose.
            // ObjectDisposedException means RunAsync has already disposed this token source.
            cts.Cancel();
        }
        catch (ObjectDisposedException)
        {
        }
        catch (AggregateException ex)
        {
            this.log("Player stop error: " + ex.InnerException?.Message);
        }
    }

    /// <summary>Worker task of the running session, or <c>null</c> when stopped (for tests).</summary>
    internal Task? CurrentWorker
    {
        get
        {
            lock (this.gate)
            {
                return this.worker;
            }
        }
    }

    private async Task RunAsync(CancellationTokenSource cts)
    {
        var ct = cts.Token;
        var attempt = 0;
        StreamInfo? lastInfo = null;
        string? lastError = null;

        try
        {
            while (!ct.IsCancellationRequested)
            {
                // Only the first pass has attempt 0, because attempt is incremented before every
                // retry, so later passes show Reconnecting.
                var preparing = attempt == 0 ? PlayerState.Resolving : PlayerState.Reconnecting;
                this.Publish(cts, new PlayerStatus(preparing, lastInfo, LastError: lastError));

                StreamInfo info;
                try
                {
                    info = await this.resolver.ResolveAsync(this.pageUrl, ct).ConfigureAwait(false);
                    lastInfo = info;

                    // LongRunning asks for a dedicated thread, since Pump blocks on reads for the
                    // whole connection.
                    var healthy = await Task.Factory
                        .StartNew(() => this.Pump(cts, info), CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default)
                        .ConfigureAwait(false);

                    if (healthy)
                    {
                        // Resetting after a connection that reached Playing makes the next retry
                        // wait only the base delay: with defaults, 2 s instead of continuing to
                        // double.
                        attempt = 0;
                    }

                    lastError = "Stream ended";
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    return;
                }
                catch (MissingToolException ex)
                {
                    this.log("Cannot play: " + ex.Message);
                    // Fail, unlike Publish, also clears the session, so IsRunning turns false and
                    // a later Start can try again.
                    this.Fail(cts, new PlayerStatus(PlayerState.Error, lastInfo, LastError: ex.Message));
                    return;
                }
                catch (Exception ex)
                {
                    // Any other failure, including a stall timeout from WaitForRoom, becomes the
                    // status message and is retried.
                    lastError = ex.Message;
                    this.log("Stream error: " + ex.Message);
                }

                if (ct.IsCancellationRequested)
                {
                    return;
                }

                // With defaults, three failures in a row give attempts 1, 2 and 3 and waits of 2,
                // 4 and 8 s. From attempt 6 onward the wait stays at 60 s.
                attempt++;
                var delay = Backoff.Delay(attempt, this.options.RetryBaseDelay, this.options.RetryMaxDelay);
                this.Publish(cts, new PlayerStatus(PlayerState.Reconnecting, lastInfo, LastError: lastError));
                await Task.Delay(delay, ct).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
        }
        finally
        {
            // The worker owns its token source; a CancelQuietly that runs afterwards meets
            // ObjectDisposedException and ignores it.
            cts.Dispose();
        }
    }

    /// <summary>Runs one connection to completion. Returns true when it had been healthy (playing).</summary>
    private bool Pump(CancellationTokenSource cts, StreamInfo info)
    {
        var ct = cts.Token;
        using var source = this.sourceFactory.Open(info.MediaUrl, this.format);
        // Cancelling disposes the source, which is how Stop unblocks a Read that is waiting for
        // data.
        using var cancelRegistration = ct.Register(source.Dispose);
        using var sink = this.sinkFactory.Create(this.format);

        lock (this.gate)
        {
            // Stop may have cancelled while the source and sink were opening; checking under the
            // gate keeps a cancelled session's sink out of activeSink.
            if (ct.IsCancellationRequested)
            {
                return false;
            }

            this.activeSink = sink;
            // Applying the stored volume under the gate means a concurrent SetVolume is either
            // picked up here or applied to this sink directly.
            sink.SetVolume(VolumeCurve.ToGain(this.volume));
        }

        try
        {
            this.Publish(cts, new PlayerStatus(PlayerState.Buffering, info));

            // Each read takes about 100 ms of audio, rounded down to whole frames. With
            // BytesPerSecond 176400 and 2 channels, that is 17640 bytes, already a multiple of 4.
            var chunk = new byte[this.AlignToFrame(this.format.BytesPerSecond / 10)];
            var started = false;

            while (!ct.IsCancellationRequested)
            {
                var read = source.Read(chunk, 0, chunk.Length);
                if (read <= 0)
                {
                    break;
                }

                // Waiting before each write lets the buffer exceed MaxBuffer by at most one chunk.
                if (!this.WaitForRoom(sink, ct))
                {
                    break;
                }

                sink.Write(chunk, 0, read);

                // Output starts only once Prebuffer is held (1.5 s by default), and only once per
                // connection; later underruns do not return to Buffering.
                if (!started && sink.Buffered >= this.options.Prebuffer)
                {
                    sink.Play();
                    started = true;
                    this.Publish(cts, new PlayerStatus(PlayerState.Playing, info, DateTimeOffset.UtcNow));
                }
            }

            return started;
        }
        finally
        {
            lock (this.gate)
            {
                // An older session's Pump can still be unwinding after Stop and Start, so it
                // clears activeSink only if that still holds its own sink.
                if (ReferenceEquals(this.activeSink, sink))
                {
                    this.activeSink = null;
                }
            }
        }
    }

    /// <summary>Blocks until the jitter buffer has room, with stall detection.</summary>
    private bool WaitForRoom(IAudioSink sink, CancellationToken ct)
    {
        // Progress means Buffered dropped since the last 50 ms poll. If it does not drop for
        // longer than StallTimeout, a TimeoutException ends the connection and RunAsync retries.
        var buffered = sink.Buffered;
        var lastProgress = DateTime.UtcNow;

        while (buffered > this.options.MaxBuffer)
        {
            if (ct.WaitHandle.WaitOne(50))
            {
                return false;
            }

            var now = sink.Buffered;
            if (now < buffered)
            {
                lastProgress = DateTime.UtcNow;
            }
            else if (DateTime.UtcNow - lastProgress > this.options.StallTimeout)
            {
                throw new TimeoutException("Audio output stalled");
            }

            buffered = now;
        }

        return !ct.IsCancellationRequested;
    }

    private int AlignToFrame(int bytes)
    {
        // A frame is one 16-bit sample per channel. For 2 channels that is 4 bytes, so 17642
        // becomes 17640, and anything below 4 becomes 4.
        var frame = this.format.Channels * sizeof(short);
        return Math.Max(frame, bytes - (bytes % frame));
    }

    private void Publish(CancellationTokenSource owner, PlayerStatus next)
    {
        lock (this.gate)
        {
            // Updates from a worker whose session was stopped or replaced are dropped.
            if (ReferenceEquals(this.session, owner) && !owner.IsCancellationRequested)
            {
                this.status = next;
            }
        }
    }

    private void Fail(CancellationTokenSource owner, PlayerStatus next)
    {
        lock (this.gate)
        {
            if (ReferenceEquals(this.session, owner) && !owner.IsCancellationRequested)
            {
                this.status = next;
                this.session = null;
                this.worker = null;
            }
        }
    }
}

/// <summary>Timing knobs of the streaming pipeline (production defaults; tests shorten them).</summary>
public sealed record RadioPlayerOptions(
    TimeSpan Prebuffer,
    TimeSpan MaxBuffer,
    TimeSpan RetryBaseDelay,
    TimeSpan RetryMaxDelay,
    TimeSpan StallTimeout)
{
    public static RadioPlayerOptions Default { get; } = new(
        Prebuffer: TimeSpan.FromSeconds(1.5),
        MaxBuffer: TimeSpan.FromSeconds(5),
        RetryBaseDelay: TimeSpan.FromSeconds(2),
        RetryMaxDelay: TimeSpan.FromSeconds(60),
        StallTimeout: TimeSpan.FromSeconds(10));
}
