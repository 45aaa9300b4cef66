/*
 * Combines an NAudio output device and a file or URL reader into one playback engine. Open builds
 * a reader, puts a volume stage and a 16-bit converter after it, and initialises the output. Play,
 * Pause and Stop then act on that output, while a dispatcher timer reports the position every 180
 * ms. A seek stops the hardware and sets the reader's time, and reopens the file if the reader
 * lands more than three seconds off. _wantPlay holds what the user asked for, apart from the
 * hardware state, so seeks and device changes can restore playback.
 */
using System;
using System.Windows.Threading;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace Elteren
{
    /// <summary>
    /// 播放器。职责：打开文件、播放/暂停/停止、定位、音量、对外发状态事件。
    /// </summary>
    public sealed class Player : IDisposable
    {
        /// <summary>
        /// Created on first need by EnsureOutput and kept across tracks. Only UseDevice and Dispose
        /// drop it.
        /// </summary>
        private IWavePlayer? _output;
        /// <summary>
        /// Reader for the current track. It is null when nothing is open, or when a reopen during a
        /// seek failed to create a reader.
        /// </summary>
        private WaveStream? _stream;
        /// <summary>
        /// Volume stage between the reader and the output, kept so that setting Volume changes the
        /// gain live.
        /// </summary>
        private VolumeSampleProvider? _volumeProvider;
        private readonly DispatcherTimer _timer;
        /// <summary>
        /// Remembered gain, applied to each new volume stage built by Open or ReopenAt.
        /// </summary>
        private float _volume = 0.85f;
        /// <summary>-1 = 系统默认输出。换设备要重建 output，不能只改属性。</summary>
        public int DeviceNumber { get; private set; } = -1;
        /// <summary>
        /// Set only by Play. Cleared by Pause, Stop, Open and a playback error.
        /// </summary>
        private bool _wantPlay;

        public event Action? StateChanged;
        public event Action<TimeSpan>? PositionChanged;
        public event Action? TrackEnded;

        public Player()
        {
            // Started by Play and by a seek that resumes playback. Stopped by Pause, Stop,
            // UseDevice, CloseStream and playback errors.
            _timer = new DispatcherTimer(DispatcherPriority.Normal)
            {
                Interval = TimeSpan.FromMilliseconds(180),
            };
            _timer.Tick += (_, _) => Tick();
        }

        public Track? Current { get; private set; }

        /// <summary>用户想让它响。不同于 IsPlaying：硬件那边可能已经停了，此时这里仍是 true。</summary>
        public bool WantsPlay => _wantPlay;

        /// <summary>标签换了但没动音频。整首重开会卡一下。</summary>
        public void Retag(Track track) => Current = track;
        public TimeSpan Length { get; private set; }

        /// <summary>硬件侧是不是真在走。</summary>
        public bool IsPlaying => _output?.PlaybackState == PlaybackState.Playing;

        public bool HasTrack => _stream != null;

        /// <summary>定位计时器在不在跑。</summary>
        internal bool IsTicking => _timer.IsEnabled;

        /// <summary>seek 落不到目标时会重开文件，这里记重开了几次。</summary>
        internal int Reopens { get; private set; }

        /// <summary>换输出设备。重建 output 并重开当前曲目，恢复原位置和播放状态。</summary>
        public void UseDevice(int deviceNumber)
        {
            // Choosing the same device does nothing, so the track is not reopened.
            if (deviceNumber == DeviceNumber) return;
            // Intent, position and track are captured before teardown, because Open resets
            // _wantPlay and drops the old reader.
            var wasPlaying = _wantPlay;
            var pos = Position;
            var t = Current;
            _timer.Stop();
            try { _output?.Stop(); } catch { }
            _output?.Dispose();
            _output = null;
            DeviceNumber = deviceNumber;
            // With no track, only the device number changes, and the next Open builds the output
            // for it through EnsureOutput.
            if (t == null) return;
            _stream?.Dispose();
            _stream = null;
            // _output was set to null above, so Open's EnsureOutput creates a new output on the
            // new device. Open throws if the file no longer opens.
            Open(t);
            // Example: playing at 1:30 gives a reopened reader at 1:30. _wantPlay is false after
            // Open, so the setter does not resume, and Play below restarts it.
            Position = pos;
            if (wasPlaying) Play();
        }

        public TimeSpan Position
        {
            get => _stream?.CurrentTime ?? TimeSpan.Zero;
            set
            {
                if (_stream == null) return;
                // Example: -5 s becomes 0, and 10 min on a 4 min track becomes 4 min.
                var clamped = value < TimeSpan.Zero ? TimeSpan.Zero : value > Length ? Length : value;
                // Intent, not hardware state, decides whether playback resumes after the seek.
                var wasPlaying = _wantPlay;

                // 播放中先把硬件停下再定位
                if (wasPlaying) { try { _output?.Stop(); } catch { } }

                // 直接赋 CurrentTime
                try { _stream.CurrentTime = clamped; }
                catch (Exception ex) { Program.Log("[seek] " + ex.Message); }

                // 有的文件赋值会静默落不到目标，差太多就重开文件再定位
                if (Math.Abs((_stream.CurrentTime - clamped).TotalSeconds) > 3)
                    ReopenAt(clamped);

                // ReopenAt 打不开新文件时把 _stream 丢成 null。不在这里挡一下，
                // 下面的 PositionChanged 会直接打空指针
                if (_stream == null)
                {
                    Program.Log("[seek] 重开失败，这次定位作废");
                    StateChanged?.Invoke();
                    return;
                }

                if (wasPlaying)
                {
                    try { _output?.Play(); }
                    catch (Exception ex) { Program.Log("[seek] 恢复播放失败 " + ex.Message); }
                    // The timer restarts even when the hardware did not resume, so position
                    // reports continue.
                    _timer.Start();
                    if (_output?.PlaybackState != PlaybackState.Playing)
                        Program.Log("[seek] 恢复后硬件仍未 Playing");
                }

                // Reports where the reader actually landed, which can differ from the clamped
                // target.
                PositionChanged?.Invoke(_stream.CurrentTime);
                StateChanged?.Invoke();
            }
        }

        /// <summary>定位到解码器直接够不到的地方：重开文件后再赋位置</summary>
        private void ReopenAt(TimeSpan target)
        {
            // The file path comes from Current. Without a track nothing is reopened, and the
            // reader keeps the time it landed on.
            var t = Current;
            if (t == null) return;
            // Counted before the attempt, so failed reopens are counted too.
            Reopens++;
            try
            {
                _output?.Stop();
                // CloseStream also stops the timer and zeroes Length, which the next lines set
                // again.
                CloseStream();
                _stream = CreateReader(t.Path);
                Length = _stream.TotalTime;
                // Rebuilds the volume stage with the saved gain and re-initialises the same output
                // with it, because the old reader was disposed.
                _volumeProvider = new VolumeSampleProvider(_stream.ToSampleProvider()) { Volume = _volume };
                _output?.Init(new SampleToWaveProvider16(_volumeProvider));
                _stream.CurrentTime = target;
                Program.Log($"[seek] 重开落到 {target.TotalSeconds:0.0}s");
            }
            catch (Exception ex) { Program.Log("[seek-reopen] " + ex.Message); }
        }

        /// <summary>0–1。NAudio 自己 clamp，但我们统一在进入时处理。</summary>
        public float Volume
        {
            get => _volume;
            set
            {
                // Example: 1.4 is stored as 1 and -0.2 as 0. An open track gets the new gain at
                // once.
                _volume = Math.Clamp(value, 0f, 1f);
                if (_volumeProvider != null) _volumeProvider.Volume = _volume;
            }
        }

        /// <summary>
        /// 换曲。先关掉旧流：NAudio 的 WaveOut 内部持有缓冲区，不 Dispose 就等 finalizer。
        /// </summary>
        public void Open(Track track)
        {
            // The timer and output are stopped before the old reader is disposed.
            CloseStream();
            // A newly opened track always starts paused. Callers must call Play.
            _wantPlay = false;
            Current = track;
            EnsureOutput();

            try
            {
                _stream = CreateReader(track.Path);
            }
            catch (Exception ex)
            {
                // 坏文件会让 NAudio 直接给一堆原始 HRESULT，
                // 带上文件名给人读，让 UI 显示得明白
                Current = null;
                // URLs are shown whole; local files are shown by file name only.
                var shown = track.Path.StartsWith("http", StringComparison.OrdinalIgnoreCase)
                    ? track.Path : System.IO.Path.GetFileName(track.Path);
                throw new InvalidOperationException($"打不开这个文件：{shown}（{ex.Message}）", ex);
            }

            // Reached only when a reader was created.
            Length = _stream.TotalTime;
            _volumeProvider = new VolumeSampleProvider(_stream.ToSampleProvider()) { Volume = _volume };
            // _output is not null here because EnsureOutput ran above. The converter turns float
            // samples into 16-bit PCM for the output.
            _output!.Init(new SampleToWaveProvider16(_volumeProvider));
            StateChanged?.Invoke();
        }

        private static WaveStream CreateReader(string path)
        {
            // http and https addresses go to Media Foundation, whatever their extension.
            if (path.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                || path.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                return new MediaFoundationReader(path);
            // The extension is matched case-insensitively, so ".MP3" uses AudioFileReader too.
            return System.IO.Path.GetExtension(path).ToLowerInvariant() switch
            {
                ".mp3" or ".wav" or ".aiff" or ".aif" => new AudioFileReader(path),
                // 其余格式交给系统自己的解码器（Media Foundation）
                _ => new MediaFoundationReader(path),
            };
        }

        private void EnsureOutput()
        {
            if (_output != null) return;
            // Takes the current DeviceNumber, so a device change must set _output to null first,
            // as UseDevice does.
            _output = new WaveOutEvent { DeviceNumber = DeviceNumber, DesiredLatency = 140, NumberOfBuffers = 3 };
            _output.PlaybackStopped += (_, e) =>
            {
                // Playback that stopped with an error (a device pulled out) is logged and drops the
                // wish to play, so the interface shows it stopped; it raises no TrackEnded.
                if (e.Exception is not null)
                {
                    Program.Log("[play] 播放出错停了：" + e.Exception.Message);
                    _wantPlay = false;
                    _timer.Stop();
                    StateChanged?.Invoke();
                    return;
                }
                // Stop() 正常收尾也会走这里。只有真的到曲尾才算 TrackEnded
                if (_stream != null && _stream.CurrentTime >= Length - TimeSpan.FromMilliseconds(400))
                    TrackEnded?.Invoke();
                else
                    StateChanged?.Invoke();
            };
        }

        public void Play()
        {
            // With no track open, nothing plays and the intent is left unchanged.
            if (_output == null || _stream == null) return;
            _wantPlay = true;
            _output.Play();
            _timer.Start();
            StateChanged?.Invoke();
        }

        public void Pause()
        {
            _wantPlay = false;
            _output?.Pause();
            _timer.Stop();
            StateChanged?.Invoke();
        }

        public void Toggle()
        {
            // Decides on intent, not IsPlaying, so it calls Play after a playback error has
            // cleared the intent.
            if (_wantPlay) Pause(); else Play();
        }

        public void Stop()
        {
            _wantPlay = false;
            _output?.Stop();
            _timer.Stop();
            StateChanged?.Invoke();
        }

        private void Tick()
        {
            // Without a reader there is no position to report.
            if (_stream == null) return;
            PositionChanged?.Invoke(_stream.CurrentTime);
        }

        private void CloseStream()
        {
            // Stopping the output before disposing the reader means no buffer is read from a
            // disposed stream.
            _timer.Stop();
            try { _output?.Stop(); } catch { }
            _stream?.Dispose();
            _stream = null;
            _volumeProvider = null;
            Length = TimeSpan.Zero;
        }

        public void Dispose()
        {
            // The reader is closed first, then the output is disposed and set to null, so a later
            // Play returns early.
            CloseStream();
            _output?.Dispose();
            _output = null;
            GC.SuppressFinalize(this);
        }
    }
}
