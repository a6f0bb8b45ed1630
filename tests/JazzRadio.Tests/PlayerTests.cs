using JazzRadio.Core.Playback;
using JazzRadio.Core.Streaming;
using NAudio.Wave;
using Xunit;

namespace JazzRadio.Tests;

public sealed class PlayerTests
{
    /// <summary>
    /// A 20 ms base delay lets the reconnect tests see several attempts within their 5 second
    /// waits.
    /// </summary>
    private static readonly RadioPlayerOptions Quick = RadioPlayerOptions.Default with
    {
        RetryBaseDelay = TimeSpan.FromMilliseconds(20),
    };

    [Fact]
    public async Task PlaysAServedStreamAtTheSetVolumeAndStops()
    {
        using var server = new RadioServer();
        var capture = Path.GetTempFileName();
        // The test later reads this file as a WAV of what was played, so the variable is cleared
        // in finally to keep other tests from capturing.
        Environment.SetEnvironmentVariable(WaveOutEvent.CaptureVariable, capture);
        try
        {
            var path = Environment.GetEnvironmentVariable("PATH")!;
            using var player = new RadioPlayer(
                server.Url,
                new YtDlpResolver(ToolLocator.Find(null, "yt-dlp", Array.Empty<string>(), path, false), TimeSpan.FromSeconds(60)),
                new FfmpegPcmSourceFactory(ToolLocator.Find(null, "ffmpeg", Array.Empty<string>(), path, false), _ => { }),
                new NAudioSinkFactory(),
                RadioPlayerOptions.Default,
                PcmFormat.Default,
                0.5f,
                _ => { });

            player.Start();
            // Start returns before the stream is resolved, so the first state seen is Resolving.
            Assert.Equal(PlayerState.Resolving, player.Status.State);
            Wait.Until(() => player.Status.State == PlayerState.Playing, TimeSpan.FromSeconds(30));
            Assert.Equal("radio", player.Status.Stream!.Title);
            // Plays for a second so the capture holds enough samples to measure a peak.
            Thread.Sleep(1000);

            // Taken before Stop so the worker can still be awaited afterwards.
            var worker = player.CurrentWorker!;
            player.Stop();
            Assert.Same(PlayerStatus.Stopped, player.Status);
            await worker.WaitAsync(TimeSpan.FromSeconds(5));
        }
        finally
        {
            Environment.SetEnvironmentVariable(WaveOutEvent.CaptureVariable, null);
        }

        // The tone is served at ffmpeg's amplitude of 1/8; volume 0.5 plays it at a gain of 0.25.
        var samples = new WaveFileReader(capture).ToSampleProvider();
        var buffer = new float[48000];
        var peak = 0f;
        int read;
        while ((read = samples.Read(buffer, 0, buffer.Length)) > 0)
        {
            peak = Math.Max(peak, buffer.Take(read).Max(Math.Abs));
        }

        // Allows ±20% around 0.125 × 0.25 = 0.03125, that is 0.025 to 0.0375.
        Assert.InRange(peak, 0.125f * 0.25f * 0.8f, 0.125f * 0.25f * 1.2f);
    }

    [Fact]
    public void AMissingToolEndsInErrorWithoutRetry()
    {
        var resolver = new FakeResolver(() => throw new MissingToolException("yt-dlp"));
        using var player = Player(resolver, new FakeSources(() => new BlockingSource()));

        player.Start();
        Wait.Until(() => player.Status.State == PlayerState.Error, TimeSpan.FromSeconds(5));
        // With a 20 ms retry delay, any retry would show in Calls within this pause.
        Thread.Sleep(200);

        Assert.Equal("yt-dlp not found", player.Status.LastError);
        Assert.Equal(1, resolver.Calls);
        Assert.False(player.IsRunning);
    }

    [Fact]
    public void AFailedOrEndedStreamReconnectsWithItsError()
    {
        var failing = new FakeResolver(() => throw new InvalidOperationException("yt-dlp failed: 404"));
        using var player = Player(failing, new FakeSources(() => new BlockingSource()));
        player.Start();
        // Three resolves show that it retries. The state stays Reconnecting between attempts and
        // keeps the last error.
        Wait.Until(() => failing.Calls >= 3, TimeSpan.FromSeconds(5));
        Assert.Equal(PlayerState.Reconnecting, player.Status.State);
        Assert.Equal("yt-dlp failed: 404", player.Status.LastError);

        // A source disposed up front returns 0 on its first Read, which the player reports as the
        // stream ending.
        var ended = new BlockingSource();
        ended.Dispose();
        using var endedPlayer = Player(new FakeResolver(() => Info), new FakeSources(() => ended));
        endedPlayer.Start();
        Wait.Until(() => endedPlayer.Status.LastError == "Stream ended", TimeSpan.FromSeconds(5));
        Assert.Equal(PlayerState.Reconnecting, endedPlayer.Status.State);
        Assert.Same(Info, endedPlayer.Status.Stream);
    }

    [Fact]
    public async Task StopCancelsABlockedReadAtOnce()
    {
        var source = new BlockingSource();
        using var player = Player(new FakeResolver(() => Info), new FakeSources(() => source));
        player.Start();
        Wait.Until(() => player.Status.State == PlayerState.Buffering, TimeSpan.FromSeconds(5));
        var worker = player.CurrentWorker!;

        player.Stop();

        Assert.Same(PlayerStatus.Stopped, player.Status);
        await worker.WaitAsync(TimeSpan.FromSeconds(2));
        // Stop disposes the source, and only that releases the blocked Read.
        Assert.True(source.Disposed.IsSet);
    }

    private static readonly StreamInfo Info = new("Title", "Channel", "http://127.0.0.1/a", false);

    /// <summary>
    /// NullSinks needs no audio device. Quick keeps the retries short.
    /// </summary>
    private static RadioPlayer Player(IStreamResolver resolver, IPcmSourceFactory sources) =>
        new("http://127.0.0.1/page", resolver, sources, new NullSinks(), Quick, PcmFormat.Default, 0.4f, _ => { });

    private sealed class FakeResolver : IStreamResolver
    {
        private readonly Func<StreamInfo> resolve;
        private int calls;

        public FakeResolver(Func<StreamInfo> resolve) => this.resolve = resolve;

        /// <summary>
        /// The count is incremented on the player's thread and read on the test thread.
        /// </summary>
        public int Calls => Volatile.Read(ref calls);

        public Task<StreamInfo> ResolveAsync(string pageUrl, CancellationToken ct)
        {
            Interlocked.Increment(ref calls);
            return Task.FromResult(resolve());
        }
    }

    private sealed class FakeSources : IPcmSourceFactory
    {
        private readonly Func<IPcmSource> open;

        public FakeSources(Func<IPcmSource> open) => this.open = open;

        public IPcmSource Open(string mediaUrl, PcmFormat format) => open();
    }

    /// <summary>A connection whose Read blocks until it is disposed, then reports the end.</summary>
    private sealed class BlockingSource : IPcmSource
    {
        public ManualResetEventSlim Disposed { get; } = new();

        public int Read(byte[] buffer, int offset, int count)
        {
            Disposed.Wait();
            return 0;
        }

        public void Dispose() => Disposed.Set();
    }

    private sealed class NullSinks : IAudioSinkFactory
    {
        public IAudioSink Create(PcmFormat format) => new NullSink();

        private sealed class NullSink : IAudioSink
        {
            public TimeSpan Buffered => TimeSpan.Zero;

            public void SetVolume(float volume)
            {
            }

            public void Write(byte[] buffer, int offset, int count)
            {
            }

            public void Play()
            {
            }

            public void Dispose()
            {
            }
        }
    }
}
