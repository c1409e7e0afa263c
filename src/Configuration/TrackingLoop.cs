/*
 * Runs one sensor end to end. RunAsync creates a feed for the sensor, hooks its frame, fault and
 * log events, and marks the loop Running once the feed has started. Each frame is optionally
 * smoothed, split into clusters, transformed by the sensor, checked against zones and filtered by
 * how many consecutive frames it persisted, then published as a TrackSnapshot in Result. Faults
 * from the feed or CheckWatchdog set the status to Stopping. With auto-restart on, a background
 * loop then retries RunAsync with growing delays until the feed runs again or Stop is called.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using LaserTrack.Processing;

namespace Configuration
{
    // 센서 1대 전담 처리: 수신→클러스터 검출→좌표 변환→영역 판정→연속성 필터를 수행하고,
    // 오류·무응답 시 재연결한다.
    public sealed class TrackingLoop : IDisposable
    {
        /// <summary>
        /// Its ModelPreset chooses the scan geometry; the transform, filter flag and touch limits
        /// are read from it on every frame.
        /// </summary>
        public SensorConfig sensor;
        /// <summary>
        /// Also used as the cluster SensorMask bit and as the zone lookup key.
        /// </summary>
        public int sensorIndex;
        /// <summary>
        /// Replaced on every start and restart: first from the model preset, then with the feed's
        /// own settings once the feed has started.
        /// </summary>
        public ScanSettings geometry;

        /// <summary>
        /// The providers are called on demand: options and zones on every frame, auto-restart at
        /// each fault or failed start.
        /// </summary>
        private readonly Func<ClusterOptions> _optionsProvider;
        private readonly Func<IReadOnlyList<SensorZone>> _zonesProvider;
        private readonly Func<bool> _autoRestartProvider;

        private readonly ClusterDetector _detector = new ClusterDetector();
        private readonly object _sync = new object();
        /// <summary>
        /// Cluster positions from the previous frame, each with how many consecutive frames it has
        /// been seen; FilterByAge replaces the whole list every frame.
        /// </summary>
        private readonly List<(Vec2 point, int age)> _previousPoints = new List<(Vec2 point, int age)>();

        /// <summary>
        /// Replaced as a whole on each frame and cleared on fault or stop, so readers get either a
        /// complete snapshot or null.
        /// </summary>
        private volatile TrackSnapshot? _result;
        /// <summary>
        /// Set by Stop so that frames still arriving from a closing feed are ignored; each RunAsync
        /// clears it.
        /// </summary>
        private volatile bool _stopped;
        /// <summary>
        /// True from StartAsync until Stop or Dispose; the restart loop exits once it turns false.
        /// </summary>
        private volatile bool _running;
        private volatile Status _status;
        private volatile string? _statusMessage;

        /// <summary>
        /// Tick of the latest frame in Environment.TickCount64 ms; CheckWatchdog compares against
        /// it.
        /// </summary>
        private long _lastSampleTick;
        /// <summary>
        /// A value of 0 means no frame yet, so the first frame after a start gives no FPS sample.
        /// </summary>
        private long _lastFrameTick;
        /// <summary>
        /// Guarded by _sync so that only one restart loop runs at a time.
        /// </summary>
        private bool _restartPending;
        private CancellationTokenSource? _restartCts;
        private double _smoothedFps;

        /// <summary>
        /// Carries a message and whether it reports an error.
        /// </summary>
        private event Action<string, bool>? StatusChanged;

        public TrackingLoop(
            SensorConfig sensor,
            int index,
            Func<ClusterOptions> optionsProvider,
            Func<IReadOnlyList<SensorZone>> zonesProvider,
            Func<bool> autoRestartProvider)
        {
            this.sensor = sensor;
            sensorIndex = index;
            _optionsProvider = optionsProvider;
            _zonesProvider = zonesProvider;
            _autoRestartProvider = autoRestartProvider;
            // Taken from the preset so geometry is usable before the first start.
            geometry = SensorPresets.ForModel(sensor.ModelPreset).GetScanSettings().Clone();
        }

        public ClusterDetector GetDetector() => _detector;

        public ISensorFeed? Transport { get; private set; }

        public void AddStatusListener(Action<string, bool> value) => StatusChanged += value;

        public void RemoveStatusListener(Action<string, bool> value) => StatusChanged -= value;

        public Status GetState() => _status;

        public string? StatusMessage => _statusMessage;

        public bool IsActive() => _status == Status.Running;

        public TrackSnapshot? Result => _result;

        public double GetSmoothedFps() => _smoothedFps;

        private void SetStatus(Status status)
        {
            _status = status;
        }

        /// <summary>
        /// If the first start fails, the loop either schedules the retry loop or becomes Faulted,
        /// and the exception is still rethrown to the caller.
        /// </summary>
        public async Task StartAsync(CancellationToken cancellationToken)
        {
            _running = true;
            try
            {
                await RunAsync(cancellationToken, false);
            }
            catch
            {
                if (_running && _autoRestartProvider())
                    ScheduleRestart();
                else
                    SetStatus(Status.Faulted);
                throw;
            }
        }

        /// <summary>
        /// With restart true the status stays at Stopping during reconnection attempts instead of
        /// going to Starting. Any previous feed is detached first, so only one feed raises events.
        /// </summary>
        private async Task RunAsync(CancellationToken cancellationToken, bool restart)
        {
            SetStatus(restart ? Status.Stopping : Status.Starting);
            DetachTransport();
            _stopped = false;
            geometry = SensorPresets.ForModel(sensor.ModelPreset).GetScanSettings().Clone();
            // The feed gets its own clone, so changes it makes do not touch geometry until they
            // are copied back after startup.
            var feed = SensorFactory.Create(sensor, geometry.Clone());
            feed.LogReceived += RelayLog;
            feed.FrameReceived += OnFrame;
            feed.MessageReceived += OnFault;
            Transport = feed;
            try
            {
                await feed.StartAsync(cancellationToken);
            }
            catch
            {
                // Unhooks and disposes the half-started feed, so a retry begins with no transport.
                DetachTransport();
                throw;
            }
            geometry = feed.GetScanSettings().Clone();
            // Stamping the current time gives the watchdog a full timeout before the first frame
            // has to arrive.
            _lastSampleTick = Environment.TickCount64;
            _lastFrameTick = 0;
            _smoothedFps = 0;
            _statusMessage = null;
            SetStatus(Status.Running);
        }

        /// <summary>
        /// Faults are dropped while the loop is not running. Inside the lock, a loop that is
        /// already Stopping ignores further faults, so a burst of faults gives one notification and
        /// one restart request.
        /// </summary>
        private void OnFault(string message)
        {
            if (!_running) return;
            lock (_sync)
            {
                if (_status == Status.Stopping) return;
                _statusMessage = message;
                _result = null;
                _smoothedFps = 0;
                _lastFrameTick = 0;
                SetStatus(Status.Stopping);
            }
            StatusChanged?.Invoke(StringCodec.Decode("AQ==") + sensor.Name + StringCodec.Decode("") + message, true);
            ScheduleRestart();
        }

        // 수신이 끊긴 채 일정 시간이 지나면 오류로 처리한다.
        public void CheckWatchdog(long now)
        {
            // Expects now from Environment.TickCount64, the clock _lastSampleTick uses.
            if (_status != Status.Running) return;
            // Six poll intervals but at least 2.5 s: 25 ms polling gives 2500 ms, and 1000 ms
            // polling gives 6000 ms.
            long timeout = Math.Max(2500L, 6L * Math.Max(1, geometry.PollIntervalMs));
            long last = _lastSampleTick;
            // last is 0 before the first sample, so the check is skipped then.
            if (last > 0 && now - last > timeout)
                OnFault(StringCodec.Decode("NDR8OT8rAUFKFAURBQ8MBg1C"));
        }

        private void ScheduleRestart()
        {
            // Without auto-restart the loop simply becomes Faulted.
            if (!_autoRestartProvider())
            {
                SetStatus(Status.Faulted);
                return;
            }
            lock (_sync)
            {
                if (_restartPending) return;
                _restartPending = true;
            }
            _restartCts = new CancellationTokenSource();
            var token = _restartCts.Token;
            Task.Run(async () =>
            {
                // Backoff: the first wait is 1 s, and each failed attempt doubles it (2, 4, 8 s)
                // up to a 10 s cap.
                int delay = 1000;
                StatusChanged?.Invoke(StringCodec.Decode("AQ==") + sensor.Name + StringCodec.Decode("B3s9KCowTRMHAAsLCAILHYjryg=="), false);
                while (_running && !token.IsCancellationRequested)
                {
                    try
                    {
                        await Task.Delay(delay, token);
                    }
                    catch
                    {
                        break;
                    }
                    if (!_running || token.IsCancellationRequested) break;
                    try
                    {
                        using var attempt = CancellationTokenSource.CreateLinkedTokenSource(token);
                        // Each attempt has 8 s to start, and it also ends when Stop cancels the
                        // restart token.
                        attempt.CancelAfter(TimeSpan.FromSeconds(8));
                        await RunAsync(attempt.Token, true);
                        // Success ends the loop; a failed attempt leaves its error text in
                        // StatusMessage and the loop retries.
                        if (_status == Status.Running)
                        {
                            StatusChanged?.Invoke(StringCodec.Decode("AQ==") + sensor.Name + StringCodec.Decode("B3suOD0wDg8HABAAAkk="), false);
                            break;
                        }
                    }
                    catch (Exception ex)
                    {
                        _statusMessage = ex.Message;
                    }
                    delay = Math.Min(delay * 2, 10000);
                }
                // Cleared once the loop ends for any reason, so a later fault can schedule a new
                // restart.
                lock (_sync)
                {
                    _restartPending = false;
                }
            });
        }

        public void Stop()
        {
            _running = false;
            // Cancelling the restart token ends the retry loop's pending wait.
            _restartCts?.Cancel();
            DetachTransport();
            _stopped = true;
            _result = null;
            SetStatus(Status.Idle);
        }

        /// <summary>
        /// Each unhook and the dispose have their own try, so one failure does not stop the rest;
        /// Transport is null afterwards either way.
        /// </summary>
        private void DetachTransport()
        {
            var feed = Transport;
            if (feed == null) return;
            try { feed.FrameReceived -= OnFrame; } catch { }
            try { feed.MessageReceived -= OnFault; } catch { }
            try { feed.LogReceived -= RelayLog; } catch { }
            try { feed.Dispose(); } catch { }
            Transport = null;
        }

        /// <summary>
        /// Any exception while processing drops the frame and leaves the previous Result in place.
        /// </summary>
        private void OnFrame(SampleFrame frame)
        {
            if (_stopped) return;
            _lastSampleTick = Environment.TickCount64;

            // 수신 간격 기준 FPS(지수 평활)
            if (_lastFrameTick > 0)
            {
                // The interval is in ms: 20 ms gives 50 fps. The first sample seeds the average,
                // and later ones blend in at 10%.
                double dt = _lastSampleTick - _lastFrameTick;
                if (dt > 0)
                {
                    double fps = 1000.0 / dt;
                    _smoothedFps = _smoothedFps <= 0 ? fps : _smoothedFps * 0.9 + fps * 0.1;
                }
            }
            _lastFrameTick = _lastSampleTick;

            List<Cluster> accepted;
            (int, Vec2)[] points;
            try
            {
                if (sensor.BilateralFilter)
                    ApplyBilateralFilter(frame);

                var c = _optionsProvider();
                var options = new ClusterOptions
                {
                    MinRangeMm = c.MinRangeMm,
                    MaxRangeMm = c.MaxRangeMm,
                    MaxGapSteps = c.MaxGapSteps,
                    MaxGapMm = sensor.MaxTouchDeviationMm,
                    MinClusterPoints = sensor.MinTouchSegments,
                    MaxClusterPoints = c.MaxClusterPoints,
                    MinWidthMm = c.MinWidthMm,
                    MaxWidthMm = c.MaxWidthMm
                };
                var detected = GetDetector().Detect(frame, geometry, options);
                var zones = _zonesProvider();
                accepted = new List<Cluster>(detected.Count);
                // One bit per sensor index, so index 3 gives 8. Index 31 and above get no bit,
                // since 1 << 31 is the sign bit and larger shift counts wrap.
                int sensorBit = sensorIndex < 31 ? 1 << sensorIndex : 0;
                foreach (var cluster in detected)
                {
                    cluster.MeanPoint = sensor.TransformPoint(cluster.Centroid);
                    cluster.SensorIndex = sensorIndex;
                    cluster.SensorMask = sensorBit;
                    if (ZoneEvaluator.IsPointAllowed(cluster.MeanPoint, zones, sensorIndex))
                        accepted.Add(cluster);
                }
                // Clusters rejected by zones never reach the age history, so they add nothing
                // toward persistence.
                accepted = FilterByAge(accepted, sensor.MinTouchAge);
                // Copied with ToArray so the snapshot keeps this frame's points after the next
                // Detect call.
                points = GetDetector().Points.ToArray();
            }
            catch
            {
                return;
            }

            _result = new TrackSnapshot
            {
                Frame = frame,
                clusters = accepted,
                points = points,
                lastTimestamp = _lastSampleTick
            };
        }

        // 이웃 거리·값 차이 가중 평균으로 거리값을 평활한다(0 이하 값은 제외).
        private static void ApplyBilateralFilter(SampleFrame frame)
        {
            int[] samples = frame.Samples;
            // Reads from a copy so that smoothed values do not feed into neighbours processed
            // later; results are written back into the array that frame.Samples returned.
            int[] source = (int[])samples.Clone();
            for (int i = 0; i < samples.Length; i++)
            {
                int center = source[i];
                if (center <= 0) continue;
                double weightSum = 0;
                double valueSum = 0;
                for (int k = -2; k <= 2; k++)
                {
                    int j = i + k;
                    if ((uint)j >= (uint)source.Length) continue;
                    int value = source[j];
                    if (value <= 0) continue;
                    double diff = value - center;
                    // Weight falls with sample offset and with the gap in value: k=1 with diff 0
                    // gives about 0.80; k=2 with diff 30 gives exp(-0.89-0.5) ≈ 0.25.
                    double weight = Math.Exp(-(k * k) / 4.5 - diff * diff / 1800.0);
                    weightSum += weight;
                    valueSum += weight * value;
                }
                if (weightSum > 0)
                    samples[i] = (int)(valueSum / weightSum);
            }
        }

        // 직전 프레임 점과 가장 가까운 것을 이어 연속 프레임 수를 세고, minAge 이상인 것만 남긴다.
        private List<Cluster> FilterByAge(List<Cluster> clusters, int minAge)
        {
            // The match radius is twice MaxTouchDeviationMm, but at least 50: a deviation of 20
            // gives 50, and 40 gives 80.
            double maxDistance = Math.Max(50.0, sensor.MaxTouchDeviationMm * 2.0);
            var next = new List<(Vec2 point, int age)>(clusters.Count);
            var used = new bool[_previousPoints.Count];
            // With minAge at 1 or less, the input list is returned unchanged, but ages are still
            // recorded.
            var result = minAge > 1 ? new List<Cluster>(clusters.Count) : clusters;
            foreach (var cluster in clusters)
            {
                int best = -1;
                double bestDistance = maxDistance;
                // Greedy in input order: each previous point pairs with at most one cluster, so an
                // earlier cluster can claim a point that a later one was closer to.
                for (int k = 0; k < _previousPoints.Count; k++)
                {
                    if (used[k]) continue;
                    double distance = _previousPoints[k].point.DistanceTo(cluster.MeanPoint);
                    // Strict < means a point exactly maxDistance away does not carry its age
                    // forward.
                    if (distance < bestDistance)
                    {
                        bestDistance = distance;
                        best = k;
                    }
                }
                int age = 1;
                if (best >= 0)
                {
                    used[best] = true;
                    age = _previousPoints[best].age + 1;
                }
                next.Add((cluster.MeanPoint, age));
                if (minAge > 1 && age >= minAge)
                    result.Add(cluster);
            }
            // Only this frame's points are kept, so a cluster that misses one frame starts again
            // at age 1.
            _previousPoints.Clear();
            _previousPoints.AddRange(next);
            return result;
        }

        public void Dispose()
        {
            _running = false;
            _restartCts?.Cancel();
            Stop();
        }

        /// <summary>
        /// Forwards feed log lines to StatusChanged with the sensor name added and the feed's error
        /// flag unchanged.
        /// </summary>
        private void RelayLog(string message, bool isError)
        {
            StatusChanged?.Invoke(StringCodec.Decode("AQ==") + sensor.Name + StringCodec.Decode("B3s=") + message, isError);
        }
    }
}
