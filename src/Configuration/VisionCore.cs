/*
 * Runs a fixed-rate fusion loop over several sensor tracking loops. The constructor builds one
 * TrackingLoop per configured sensor and the enabled outputs, then starts a background pump
 * thread. Each pump tick snapshots screens and zones, runs sensor watchdogs, merges recent
 * clusters from enabled sensors, updates the TrackManager, maps tracks onto screens through
 * BeamMapper, writes the mapped paths to the outputs and raises FrameReady with a Recording of the
 * tick. Sensors, screens, zones and outputs each have their own lock, so edits from other threads
 * can interleave with ticks. Dispose cancels the pump before tearing down loops and outputs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Devices;
using LaserTrack.Processing;

namespace Configuration
{
    /// <summary>
    /// Thread-safe, explicit-lifetime owner of the sensor loops, screens, zones and outputs.
    /// A background pump thread merges sensor clusters, updates the tracks and dispatches them to the outputs.
    /// </summary>
    public sealed class TrackEngine : IDisposable
    {
        /// <summary>
        /// Shared with every TrackingLoop through the lambdas in CreateInstance, so config edits
        /// reach the loops without recreating them.
        /// </summary>
        private readonly AppConfig _config;
        private readonly TrackManager _tracks = new TrackManager();
        private readonly object _instancesLock = new object();
        /// <summary>
        /// Kept index-aligned with _config.Sensors; AddLaser and RemoveProcessor change both lists
        /// under _instancesLock.
        /// </summary>
        private readonly List<TrackingLoop> _instances = new List<TrackingLoop>();

        private readonly object _screensLock = new object();
        private readonly object _zonesLock = new object();
        private readonly object _outputsLock = new object();
        /// <summary>
        /// Rebuilt by ApplyOutputs from the three typed fields below, in their fixed order; the
        /// pump iterates this list under _outputsLock.
        /// </summary>
        private readonly List<IReportSink> _outputs = new List<IReportSink>();
        private ZoneOutput? _tuioOutput;
        private RecordOutput? _rawOscOutput;
        private PreviewOutput? _touchOutput;
        private readonly Thread _pumpThread;
        private readonly CancellationTokenSource _cts = new CancellationTokenSource();
        /// <summary>
        /// Environment.TickCount64 milliseconds of the previous tick, read and written only by the
        /// pump thread.
        /// </summary>
        private long _lastPumpTicks;
        /// <summary>
        /// Exponentially smoothed tick rate reported in Recording.Fps; zero until the first tick
        /// with a positive dt.
        /// </summary>
        private double _pumpFps;

        /// <summary>
        /// Normalized screen center used by MapTracks to choose among overlapping screens.
        /// </summary>
        private static readonly Vec2 ScreenCenter = new Vec2(0.5, 0.5);

        /// <summary>Fires on the pump thread after each tick.</summary>
        public event Action<Recording>? FrameReady;
        /// <summary>Fires when a tick or an output encounters/resolves a problem: (message, isError).</summary>
        public event Action<string, bool>? OnStatus;

        public IDetectionMonitor? Monitor;

        public AppConfig Project
        {
            get { return _config; }
        }

        public TrackManager TrackManager
        {
            get { return _tracks; }
        }

        public TrackEngine(AppConfig initialConfig)
        {
            _config = initialConfig;
            // Settings are applied here and again on every tick in PumpOnce, so later edits to
            // Project.Tracker take effect without a call here.
            TrackManager.SetSettings(initialConfig.Tracker);

            for (int i = 0; i < initialConfig.Sensors.Count; i++)
                _instances.Add(CreateInstance(initialConfig.Sensors[i], i));
            ApplyOutputs();

            // The thread is a background thread, so it does not keep the process alive if Dispose
            // is never called.
            _pumpThread = new Thread(PumpLoop) { IsBackground = true, Name = StringCodec.Decode("HC4vNDEx") };
            _pumpThread.Start();
        }

        private TrackingLoop CreateInstance(SensorConfig source, int index)
        {
            // The lambdas read _config on every call, so a loop always sees the current Detection,
            // Zones and AutoReconnect values, including zone lists swapped in by AddZone and
            // related methods.
            var loop = new TrackingLoop(source, index, () => _config.Detection, () => _config.Zones, () => _config.AutoReconnect);
            // Loop status messages are forwarded to OnStatus, so subscribers receive loop and
            // engine messages through one event.
            loop.AddStatusListener(SafeStatus);
            return loop;
        }

        public int ProcessorCount
        {
            get { lock (_instancesLock) return _instances.Count; }
        }

        public TrackingLoop? GetProcessor(int index)
        {
            lock (_instancesLock) return (index >= 0 && index < _instances.Count) ? _instances[index] : null;
        }

        /// <summary>Adds a new sensor and creates its tracking loop.</summary>
        public int AddLaser(SensorConfig source)
        {
            lock (_instancesLock)
            {
                Project.Sensors.Add(source);
                // The new loop's index equals the count before adding, so it matches the position
                // of the sensor just appended to Project.Sensors.
                int index = _instances.Count;
                _instances.Add(CreateInstance(source, index));
                return index;
            }
        }

        /// <summary>Removes a sensor by index and renumbers the sensor references of zones and screens.</summary>
        public void RemoveProcessor(int index)
        {
            lock (_instancesLock)
            {
                if (index < 0 || index >= _instances.Count) return;
                // The loop is disposed before removal; a throwing Dispose is ignored so the lists
                // stay aligned.
                try { _instances[index].Dispose(); } catch { }
                _instances.RemoveAt(index);
                Project.Sensors.RemoveAt(index);
                // Loops after the removed one shift down by one, so their sensorIndex is rewritten
                // to match the new position.
                for (int i = 0; i < _instances.Count; i++) _instances[i].sensorIndex = i;
            }
            lock (_zonesLock)
            {
                // Zones are cloned and the list replaced rather than edited, matching the
                // copy-on-write rule used by the zone methods. Sensor references drop the removed
                // index and shift higher ones down, e.g. removing sensor 1 turns [0, 1, 2] into
                // [0, 1].
                Project.Zones = Project.Zones.Select(zone =>
                {
                    var copy = zone.Clone();
                    copy.Sensors = copy.Sensors.Where(s => s != index).Select(s => s > index ? s - 1 : s).ToList();
                    return copy;
                }).ToList();
            }
            lock (_screensLock)
            {
                // Screens are edited in place under _screensLock, which is enough because PumpOnce
                // copies the screen list under the same lock.
                foreach (var screen in Project.Screens)
                    screen.SensorIndices = screen.SensorIndices.Where(s => s != index).Select(s => s > index ? s - 1 : s).ToList();
            }
        }

        public Task ProcessAsync(int index, CancellationToken token)
        {
            // An out-of-range index yields a completed task rather than an exception.
            return GetProcessor(index)?.StartAsync(token) ?? Task.CompletedTask;
        }

        public void StopProcessor(int index)
        {
            GetProcessor(index)?.Stop();
        }

        public void AddScreen(ScreenConfig screen)
        {
            lock (_screensLock) { Project.Screens.Add(screen); }
        }

        public void RemoveScreen(int index)
        {
            lock (_screensLock) { if (index >= 0 && index < Project.Screens.Count) Project.Screens.RemoveAt(index); }
        }

        public void ReplaceScreen(int index, ScreenConfig screen)
        {
            lock (_screensLock) { if (index >= 0 && index < Project.Screens.Count) Project.Screens[index] = screen; }
        }

        public int ZoneCount
        {
            get { lock (_zonesLock) return Project.Zones.Count; }
        }

        public SensorZone? GetZone(int index)
        {
            lock (_zonesLock) return (index >= 0 && index < Project.Zones.Count) ? Project.Zones[index] : null;
        }

        /// <summary>Zones are replaced as a whole list so readers never see a list being modified.</summary>
        public void AddZone(SensorZone zone)
        {
            lock (_zonesLock)
            {
                // A new list is assigned instead of calling Add, so anyone holding the previous
                // list keeps an unchanged snapshot.
                Project.Zones = new List<SensorZone>(Project.Zones) { zone };
            }
        }

        public void RemoveZone(int index)
        {
            lock (_zonesLock)
            {
                if (index < 0 || index >= Project.Zones.Count) return;
                var zones = new List<SensorZone>(Project.Zones);
                zones.RemoveAt(index);
                Project.Zones = zones;
            }
        }

        public void ReplaceZone(int index, SensorZone zone)
        {
            lock (_zonesLock)
            {
                if (index < 0 || index >= Project.Zones.Count) return;
                var zones = new List<SensorZone>(Project.Zones);
                zones[index] = zone;
                Project.Zones = zones;
            }
        }

        /// <summary>Creates, updates or disposes the outputs according to the output settings.</summary>
        public void ApplyOutputs()
        {
            // The lock keeps DispatchOutputs from writing to an output while it is being created,
            // reconfigured or disposed.
            lock (_outputsLock)
            {
                OutputConfig output = Project.Output;
                if (output.TuioEnabled)
                {
                    (_tuioOutput ?? (_tuioOutput = new ZoneOutput(output))).SetConfig(output);
                }
                else { _tuioOutput?.Dispose(); _tuioOutput = null; }

                if (output.RawOscEnabled)
                {
                    (_rawOscOutput ?? (_rawOscOutput = new RecordOutput(output))).SetConfig(output);
                }
                else { _rawOscOutput?.Dispose(); _rawOscOutput = null; }

                if (output.TouchEnabled)
                {
                    (_touchOutput ?? (_touchOutput = new PreviewOutput(output))).SetConfig(output);
                }
                else { _touchOutput?.Dispose(); _touchOutput = null; }

                _outputs.Clear();
                if (_tuioOutput != null) _outputs.Add(_tuioOutput);
                if (_rawOscOutput != null) _outputs.Add(_rawOscOutput);
                if (_touchOutput != null) _outputs.Add(_touchOutput);
                // Cleared so a rebuilt output's first successful write is not reported as a
                // recovery, and a fresh error is reported again.
                _seenOutputErrors.Clear();
            }
        }

        private void PumpLoop()
        {
            _lastPumpTicks = Environment.TickCount64;
            var token = _cts.Token;
            while (!token.IsCancellationRequested)
            {
                // The rate is clamped to 10..240 Hz and the sleep to at least 4 ms: FusionFps 60
                // gives 16 ms, 500 clamps to 240 and 1000/240 = 4 ms, and 0 clamps to 10 and gives
                // 100 ms. Sleep time is added on top of tick work, so the real rate can be lower.
                int hz = Math.Clamp(Project.FusionFps, 10, 240);
                int intervalMs = Math.Max(4, 1000 / hz);
                long now = Environment.TickCount64;
                double dt = (now - _lastPumpTicks) / 1000.0;
                _lastPumpTicks = now;
                // The first measured tick seeds the average, e.g. dt 0.02 s gives 50; a later dt
                // of 0.025 s gives 50·0.9 + 40·0.1 = 49.
                if (dt > 0) _pumpFps = _pumpFps <= 0 ? 1.0 / dt : (_pumpFps * 0.9 + (1.0 / dt) * 0.1);

                try { PumpOnce(now, dt); }
                catch (Exception ex) { OnStatus?.Invoke(StringCodec.Decode("HC4vNDExQAQQEQsXXEc=") + ex.Message, true); }

                // An interrupted sleep ends the loop.
                try { Thread.Sleep(intervalMs); } catch { break; }
            }
        }

        private void PumpOnce(long nowTicks, double dtSec)
        {
            // Snapshot current screens/zones under their lock, then run the tick off a stable copy.
            ScreenConfig[] screens;
            SensorZone[] zones;
            // Each lock is held only for the copy, so the rest of the tick runs without blocking
            // edits to screens or zones.
            lock (_screensLock) { screens = Project.Screens.ToArray(); }
            lock (_zonesLock) { zones = Project.Zones.ToArray(); }

            int liveCount = 0;
            lock (_instancesLock)
            {
                foreach (var loop in _instances)
                {
                    // Watchdogs run on the pump thread each tick, using the same timestamp the
                    // rest of the tick uses.
                    loop.CheckWatchdog(nowTicks);
                    if (loop.IsActive()) liveCount++;
                }
            }
            // Live state is true when at least one loop is active.
            Monitor?.SetLiveState(liveCount > 0, dtSec);

            var clusters = MergedClusters(nowTicks);
            // Settings are reapplied each tick before Update, so Project.Tracker edits take effect
            // on the next tick.
            TrackManager.SetSettings(Project.Tracker);
            TrackManager.Update(clusters, dtSec, nowTicks);

            // Mapping runs after Update so it reads the tracks of this tick.
            var (paths, tracks) = MapTracks(screens);
            DispatchOutputs(paths, screens);

            FrameReady?.Invoke(BuildRecording(tracks, screens, zones));
        }

        /// <summary>Collects recent clusters of every enabled sensor and merges clusters closer than the configured distance.</summary>
        private List<Cluster> MergedClusters(long nowTicks)
        {
            var snapshot = new List<Cluster>();
            lock (_instancesLock)
            {
                foreach (var loop in _instances)
                {
                    if (!loop.sensor.Enabled) continue;
                    TrackSnapshot? result = loop.Result;
                    // A result counts as fresh for four poll intervals but at least 250 ms: poll
                    // 100 ms allows 400 ms, poll 20 ms allows 250 ms. Older results contribute
                    // nothing, so a stalled sensor's clusters drop out.
                    long maxAge = Math.Max(250L, 4L * Math.Max(1, loop.geometry.PollIntervalMs));
                    if (result != null && nowTicks - result.lastTimestamp <= maxAge)
                        snapshot.AddRange(result.clusters);
                }
            }

            double mergeDistance = Project.MergeWorldMm;
            // A non-positive distance turns merging off, and a single cluster has nothing to merge
            // with.
            if (mergeDistance <= 0 || snapshot.Count <= 1) return snapshot;

            // Merging is greedy in list order: each unused cluster seeds a group, and later
            // clusters join when they lie within mergeDistance of the group's running mean. With
            // distance 10, A(0,0), B(8,0) and C(14,0) become one group: B joins at 8, the mean
            // moves to (4,0), and C joins at exactly 10.
            var used = new bool[snapshot.Count];
            var merged = new List<Cluster>(snapshot.Count);
            for (int i = 0; i < snapshot.Count; i++)
            {
                if (used[i]) continue;
                used[i] = true;
                double sumX = snapshot[i].MeanPoint.X;
                double sumY = snapshot[i].MeanPoint.Y;
                double diameter = snapshot[i].Diameter;
                int count = 1;
                int points = snapshot[i].PointCount;
                int sensorMask = snapshot[i].SensorMask;
                for (int j = i + 1; j < snapshot.Count; j++)
                {
                    if (used[j]) continue;
                    var mean = new Vec2(sumX / count, sumY / count);
                    if (mean.DistanceTo(snapshot[j].MeanPoint) > mergeDistance) continue;
                    used[j] = true;
                    sumX += snapshot[j].MeanPoint.X;
                    sumY += snapshot[j].MeanPoint.Y;
                    // The merged diameter is the largest member's, not a combined size, and the
                    // sensor masks are OR-ed so the merged cluster keeps every contributing
                    // sensor.
                    diameter = Math.Max(diameter, snapshot[j].Diameter);
                    points += snapshot[j].PointCount;
                    sensorMask |= snapshot[j].SensorMask;
                    count++;
                }
                merged.Add(new Cluster
                {
                    MeanPoint = new Vec2(sumX / count, sumY / count),
                    Diameter = diameter,
                    PointCount = points,
                    SensorMask = sensorMask,
                });
            }
            return merged;
        }

        /// <summary>Maps each track onto the screen whose sensors saw it, preferring the screen where it lies closest to the center.</summary>
        private (List<LaserPath> Paths, List<Track2> Tracks) MapTracks(ScreenConfig[] screens)
        {
            // Each screen gets a bit mask of its sensors; indices outside 0..30 are skipped so the
            // shift stays inside a positive int.
            var mappers = new List<(int Index, BeamMapper Mapper, int Mask)>();
            for (int i = 0; i < screens.Length; i++)
            {
                int mask = 0;
                foreach (int sensor in screens[i].SensorIndices)
                {
                    if (sensor >= 0 && sensor < 31) mask |= 1 << sensor;
                }
                mappers.Add((i, new BeamMapper(screens[i]), mask));
            }

            int minHits = Project.Tracker.MinAgeToOutput;
            var paths = new List<LaserPath>();
            var tracks = new List<Track2>();
            foreach (Track track in TrackManager.GetTracks())
            {
                int bestScreen = -1;
                Vec2 point = default;
                Vec2 local = default;
                double bestDistance = double.MaxValue;
                foreach (var (index, mapper, mask) in mappers)
                {
                    // A track is considered only for screens sharing at least one sensor bit with
                    // it and whose mapper accepts its position.
                    if ((track.sensorMask & mask) != 0 && mapper.TryMapPoint(track.estimate, out Vec2 mapped))
                    {
                        double distance = mapped.DistanceTo(ScreenCenter);
                        // With overlapping screens, the screen where the mapped point lies closest
                        // to (0.5, 0.5) wins.
                        if (distance < bestDistance)
                        {
                            bestDistance = distance;
                            bestScreen = index;
                            point = mapped;
                            // The velocity is converted with the winning screen's mapper, so the
                            // path's velocity is in that screen's units.
                            local = mapper.ToLocal(track.rawVelocity);
                        }
                    }
                }
                // Every track goes into the preview list, with Screen -1 when no screen accepted
                // it.
                tracks.Add(new Track2
                {
                    Id = track.Id,
                    Position = track.estimate,
                    Extent = track.diameter,
                    IsNew = track.isNew,
                    IsMatched = track.isMatched,
                    Hits = track.hits,
                    Screen = bestScreen,
                    ScreenPoint = point,
                });
                // Only tracks mapped onto a screen and seen at least MinAgeToOutput times are sent
                // to outputs.
                if (bestScreen >= 0 && track.hits >= minHits)
                    paths.Add(new LaserPath(track.Id, bestScreen, point.X, point.Y, local.X, local.Y, track.diameter));
            }
            return (paths, tracks);
        }

        [IntegrityCheck]
        private void DispatchOutputs(IReadOnlyList<LaserPath> paths, ScreenConfig[] screens)
        {
            var monitor = Monitor;
            // When a monitor is set and reports invalid, or IntegrityChecker.Verify returns false,
            // outputs are sent an empty path list instead of the mapped paths.
            if (monitor != null && !monitor.Valid() || !IntegrityChecker.Verify()) paths = Array.Empty<LaserPath>();
            lock (_outputsLock)
            {
                // The touch output gets this tick's screen snapshot before the paths are written.
                _touchOutput?.SetScreens(screens);
                foreach (var output in _outputs)
                {
                    try
                    {
                        output.Write(paths);
                        // Remove succeeds only if this output failed before, so a recovery message
                        // is raised once, on the first successful write after a failure.
                        if (_seenOutputErrors.Remove(output.Label()))
                            OnStatus?.Invoke(StringCodec.Decode("FS4oLSsrQEM=") + output.Label() + " recovered", false);
                    }
                    catch (Exception ex)
                    {
                        // Log once per new error kind; do not spam error text every tick while a port stays down.
                        if (_seenOutputErrors.Add(output.Label()))
                            OnStatus?.Invoke(StringCodec.Decode("FS4oLSsrQEM=") + output.Label() + StringCodec.Decode("eHs5LywwEltC") + ex.Message, true);
                    }
                }
            }
        }

        /// <summary>
        /// Holds the labels of outputs whose last write failed; read and written only under
        /// _outputsLock.
        /// </summary>
        private readonly HashSet<string> _seenOutputErrors = new HashSet<string>();

        private Recording BuildRecording(List<Track2> tracks, ScreenConfig[] screens, SensorZone[] zones)
        {
            var frames = new List<ScanFrame>();
            int live = 0;
            lock (_instancesLock)
            {
                foreach (var loop in _instances)
                {
                    // Each loop's Result is read once into a local so the frame's scan, points and
                    // clusters come from the same snapshot.
                    TrackSnapshot? result = loop.Result;
                    // Live is counted again here, so this count can differ from the one given to
                    // the monitor earlier in the tick.
                    if (loop.IsActive()) live++;
                    IReadOnlyList<Cluster>? clusters = result?.clusters;
                    frames.Add(new ScanFrame
                    {
                        Index = loop.sensorIndex,
                        Label = loop.sensor.Name,
                        IsActive = loop.IsActive(),
                        IsEnabled = loop.sensor.Enabled,
                        Source = loop.sensor,
                        Geometry = loop.geometry,
                        State = loop.GetState(),
                        StatusMessage = loop.StatusMessage,
                        Fps = loop.GetSmoothedFps(),
                        Scan = result?.Frame,
                        Points = result?.points ?? Array.Empty<(int, Vec2)>(),
                        Clusters = clusters ?? Array.Empty<Cluster>(),
                    });
                }
            }

            return new Recording
            {
                Frames = frames,
                Tracks = tracks,
                Screens = screens,
                Zones = zones,
                Fps = _pumpFps,
                LiveCount = live,
            };
        }

        private void SafeStatus(string message, bool isError)
        {
            OnStatus?.Invoke(message, isError);
        }

        public void Dispose()
        {
            _cts.Cancel();
            // The pump gets up to 800 ms to leave its loop; after that, teardown goes ahead while
            // the thread may still be running.
            try { _pumpThread.Join(800); } catch { }
            // Each loop is disposed separately, so one throwing loop does not stop the others.
            lock (_instancesLock) { foreach (var v in _instances) { try { v.Dispose(); } catch { } } _instances.Clear(); }
            lock (_outputsLock)
            {
                // Outputs are disposed under the same lock that DispatchOutputs writes under, so a
                // tick cannot write to an output during disposal.
                foreach (var output in _outputs) output.Dispose();
                _outputs.Clear();
                _tuioOutput = null; _rawOscOutput = null; _touchOutput = null;
            }
        }
    }

    /// <summary>Maps world coordinates onto a screen's normalized coordinates (0..1, y pointing down).</summary>
    public sealed class BeamMapper
    {
        /// <summary>
        /// Screens are rotated rectangles, or ellipses inside that rectangle when Shape is
        /// Negative, described in world units.
        /// </summary>
        private readonly Vec2 _center;
        private readonly double _rotationRad;
        private readonly double _width;
        private readonly double _height;
        private readonly Polarity _shape;
        private readonly double _marginX;
        private readonly double _marginY;
        private readonly ScreenConfig _screen;

        public ScreenConfig Source
        {
            get { return _screen; }
        }

        public BeamMapper(ScreenConfig screen)
        {
            _screen = screen;
            _center = new Vec2(screen.CenterX, screen.CenterY);
            _rotationRad = screen.RotationDeg * Math.PI / 180.0;
            // Width and height are at least 1, which keeps the divisions below finite.
            _width = Math.Max(1.0, screen.WidthMm);
            _height = Math.Max(1.0, screen.HeightMm);
            _shape = screen.Shape;
            double margin = Math.Max(0.0, screen.MarginMm);
            // The margin in world units is converted to a fraction of each side: margin 50 on a
            // 1000 by 500 screen gives 0.05 and 0.1.
            _marginX = margin / _width;
            _marginY = margin / _height;
        }

        public bool TryMapPoint(Vec2 world, out Vec2 mapped)
        {
            // Moves the world point into the screen's frame and undoes the rotation. With center
            // (0,0), no rotation and a 1000 by 500 screen, world (250,125) maps to u = 0.75 and v
            // = 0.5 − 0.25 = 0.25.
            Vec2 local = (world - _center).Rotate(-_rotationRad);
            double u = local.X / _width + 0.5;
            double v = 0.5 - local.Y / _height;
            // mapped is assigned before the range checks, so callers get the unclamped coordinates
            // even when the method returns false.
            mapped = new Vec2(u, v);
            // Points inside the margin band beyond the screen edges are still accepted.
            if (u < -_marginX || u > 1.0 + _marginX || v < -_marginY || v > 1.0 + _marginY)
                return false;
            if (_shape == Polarity.Negative)
            {
                // For elliptic screens, u and v are scaled to -1..1 and the point is tested
                // against a circle whose radius grows by twice the larger margin fraction: margins
                // 0.05 and 0.1 allow ex² + ey² up to 1.2² = 1.44.
                double ex = 2.0 * u - 1.0;
                double ey = 2.0 * v - 1.0;
                double margin = 2.0 * Math.Max(_marginX, _marginY);
                if (ex * ex + ey * ey > (1.0 + margin) * (1.0 + margin))
                    return false;
            }
            // With a margin, accepted points in the band are clamped onto the edge, e.g. u = -0.03
            // becomes 0; without a margin no point can need clamping.
            if (_marginX > 0 || _marginY > 0)
                mapped = new Vec2(Math.Clamp(u, 0.0, 1.0), Math.Clamp(v, 0.0, 1.0));
            return true;
        }

        public bool Contains(Vec2 world)
        {
            Vec2 local = (world - _center).Rotate(-_rotationRad);
            double u = local.X / _width + 0.5;
            double v = 0.5 - local.Y / _height;
            // Unlike TryMapPoint, this ignores margins and shape and tests only the plain
            // rectangle.
            return u >= 0 && u <= 1 && v >= 0 && v <= 1;
        }

        /// <summary>
        /// Converts a direction, such as a velocity, rather than a point: only rotation and scaling
        /// apply, no translation, and y is negated because v grows downward.
        /// </summary>
        public Vec2 ToLocal(Vec2 vector)
        {
            Vec2 rotated = vector.Rotate(-_rotationRad);
            return new Vec2(rotated.X / _width, -rotated.Y / _height);
        }

        public Vec2[] GetCorners()
        {
            // Corners in normalized order (0,0), (1,0), (1,1), (0,1), which is top-left,
            // top-right, bottom-right, bottom-left since v points down.
            return new[] { ToWorld(0, 0), ToWorld(1, 0), ToWorld(1, 1), ToWorld(0, 1) };
        }

        private Vec2 ToWorld(double u, double v)
        {
            // Inverse of the mapping in TryMapPoint: v = 0 lands at +height/2 in screen-local y
            // before rotating back and adding the center.
            double x = (u - 0.5) * _width;
            double y = (0.5 - v) * _height;
            return _center + new Vec2(x, y).Rotate(_rotationRad);
        }
    }

    /// <summary>The latest result of one sensor loop.</summary>
    public sealed class TrackSnapshot
    {
        public SampleFrame? Frame;
        /// <summary>
        /// MergedClusters compares it with Environment.TickCount64 milliseconds to decide whether
        /// the snapshot is still fresh.
        /// </summary>
        public long lastTimestamp;
        public List<Cluster> clusters = new List<Cluster>();
        public (int, Vec2)[] points = Array.Empty<(int, Vec2)>();
    }
}
