/*
 * Links each frame's detected clusters to persistent tracks and smooths the tracks' positions.
 * Each Update call pairs track estimates with detections that lie within MaxMoveMm. It accepts the
 * closest pairs greedily, so each track and each detection is used at most once. Matched tracks go
 * through ApplyMatch's predict-and-correct filter and output blending. Unmatched detections open
 * new tracks, and unmatched tracks are dropped after more than DeathFrames misses, with their ids
 * reused smallest first. Settings are read once at the start of each Update, and
 * EnumerateConfirmed filters the same live list by hit count.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using LaserTrack.Processing;

namespace Configuration
{
    /// <summary>
    /// Mutable per-track state held in TrackManager's list; Update and ApplyMatch rewrite it in
    /// place every frame.
    /// </summary>
    public sealed class Track
    {
        /// <summary>
        /// Unique among live tracks; once a track is removed its id goes back to the pool and a
        /// later track may get it.
        /// </summary>
        public int Id;

        // 출력 위치(필터·평활 처리 후)
        public Vec2 estimate;

        // 최근 관측 위치
        public Vec2 position;

        // 필터 상태(위치·속도)
        public Vec2 anchor;
        /// <summary>
        /// Filter velocity in position units per second; each match damps it and each miss zeroes
        /// it.
        /// </summary>
        public Vec2 velocity;

        // 직전 관측과의 순간 속도와 그 크기·변화량
        public Vec2 rawVelocity;
        /// <summary>
        /// Length of rawVelocity; it is zero while the track goes unmatched.
        /// </summary>
        public double speed;
        /// <summary>
        /// Computed as (speed - previous speed) / dt. A miss sets speed to 0, so the next match
        /// reports the whole current speed as a jump.
        /// </summary>
        public double acceleration;

        /// <summary>
        /// Diameter and sensorMask are copied from the most recent matched cluster.
        /// </summary>
        public double diameter;
        public int sensorMask;

        /// <summary>
        /// Counts matches after creation, so a new track starts at 0; with MinAgeToOutput = 1 it is
        /// output after its first matched frame.
        /// </summary>
        public int hits;
        /// <summary>
        /// Consecutive unmatched frames; each match resets it to 0.
        /// </summary>
        public int missCount;
        /// <summary>
        /// True only on the frame that created the track.
        /// </summary>
        public bool isNew;
        public bool isMatched;
        /// <summary>
        /// Absolute ms of the last creation or match; when it is 0, ApplyMatch uses frameSeconds as
        /// dt.
        /// </summary>
        public long lastUpdateTime;
    }

    public sealed class TrackerSettings
    {
        /// <summary>
        /// Gate distance: a track and a detection are only paired when the track's estimate is
        /// within this of the cluster mean.
        /// </summary>
        [JsonPropertyName("MaxMoveMm")]
        public double MaxMoveMm { get; set; } = 400;

        /// <summary>
        /// A track is removed once missCount exceeds this value, so with 12 it goes on its 13th
        /// consecutive miss.
        /// </summary>
        [JsonPropertyName("DeathFrames")]
        public int DeathFrames { get; set; } = 12;

        // 필터 강도 [0~1], 0이면 관측값을 그대로 사용
        [JsonPropertyName("Kalman")]
        public double Kalman { get; set; } = 0.5;

        // 출력 평활 비율 [0~1]
        [JsonPropertyName("Smoothing")]
        public double Smoothing { get; set; }

        /// <summary>
        /// Minimum hits for EnumerateConfirmed; the default of 0 yields every track.
        /// </summary>
        [JsonPropertyName("MinAgeToOutput")]
        public int MinAgeToOutput { get; set; }
    }

    public sealed class TrackManager
    {
        private readonly List<Track> _tracks = new();
        /// <summary>
        /// Freed ids kept sorted so that AllocId can hand out the smallest one first.
        /// </summary>
        private readonly SortedSet<int> _recycled = new();
        private int _nextId = 1;
        private TrackerSettings _settings = new();

        public TrackerSettings GetSettings() => _settings;

        /// <summary>
        /// Kept by reference and read at the start of the next Update.
        /// </summary>
        public void SetSettings(TrackerSettings settings) => _settings = settings;

        public IReadOnlyList<Track> GetTracks() => _tracks;

        /// <summary>
        /// Also restarts ids at 1 and forgets every recycled id.
        /// </summary>
        public void Reset()
        {
            _tracks.Clear();
            _recycled.Clear();
            _nextId = 1;
        }

        /// <summary>
        /// Example: with ids 1–4 live and 2 and 4 freed, the next calls return 2, then 4, then 5
        /// from _nextId.
        /// </summary>
        private int AllocId()
        {
            if (_recycled.Count > 0)
            {
                int min = _recycled.Min;
                _recycled.Remove(min);
                return min;
            }
            return _nextId++;
        }

        private void Recycle(int id) => _recycled.Add(id);

        /// <summary>
        /// Returns the manager's own list, the same object GetTracks exposes, so its contents
        /// change on later calls. absoluteMs drives the per-track dt used in ApplyMatch.
        /// </summary>
        public List<Track> Update(IReadOnlyList<Cluster> objects, double frameSeconds, long absoluteMs)
        {
            var c = GetSettings();
            // frameSeconds is the fallback dt in ApplyMatch, so a non-positive value would make
            // the divisions there invalid.
            if (frameSeconds <= 0) frameSeconds = 0.001;

            // 가장 가까운 추정치↔검출 대응(최단 거리·유일).
            var pairs = new List<(double dist, int ti, int ci)>();
            for (int ti = 0; ti < _tracks.Count; ti++)
            {
                var t = _tracks[ti];
                for (int ci = 0; ci < objects.Count; ci++)
                {
                    double d = t.estimate.DistanceTo(objects[ci].MeanPoint);
                    if (d <= c.MaxMoveMm) pairs.Add((d, ti, ci));
                }
            }
            // Sorting by distance, with index tie-breaks, makes the greedy pass deterministic.
            // Example: track 0 is 30 mm from A and 40 mm from B, and track 1 is 35 mm from A.
            // (0,A) is taken, (1,A) is skipped because A is used, and (0,B) is skipped because
            // track 0 is used, so B starts a new track.
            pairs.Sort((a, b) =>
            {
                int cmp = a.dist.CompareTo(b.dist);
                if (cmp != 0) return cmp;
                cmp = a.ti.CompareTo(b.ti);
                return cmp != 0 ? cmp : a.ci.CompareTo(b.ci);
            });
            // Sized before new tracks are appended, so the miss loop can tell by index which
            // tracks were created in this call.
            var matchedTrack = new bool[_tracks.Count];
            var matchedCand = new bool[objects.Count];
            foreach (var p in pairs)
            {
                if (matchedTrack[p.ti] || matchedCand[p.ci]) continue;
                matchedTrack[p.ti] = true;
                matchedCand[p.ci] = true;
                ApplyMatch(_tracks[p.ti], objects[p.ci], frameSeconds, absoluteMs, c);
            }

            for (int ci = 0; ci < objects.Count; ci++)
            {
                if (matchedCand[ci]) continue;
                var o = objects[ci];
                // A new track uses the cluster mean for estimate, position and anchor with zero
                // velocity, so its first match measures velocity from this point.
                _tracks.Add(new Track
                {
                    Id = AllocId(),
                    estimate = o.MeanPoint,
                    position = o.MeanPoint,
                    anchor = o.MeanPoint,
                    velocity = new Vec2(0, 0),
                    diameter = o.Diameter,
                    sensorMask = o.SensorMask,
                    rawVelocity = new Vec2(0, 0),
                    hits = 0,
                    missCount = 0,
                    isNew = true,
                    isMatched = true,
                    lastUpdateTime = absoluteMs
                });
            }

            // Runs backwards so that RemoveAt does not shift tracks that have not been visited
            // yet.
            for (int ti = _tracks.Count - 1; ti >= 0; ti--)
            {
                // Indexes at or beyond matchedTrack.Length are tracks created in this call and
                // count as seen.
                if (ti >= matchedTrack.Length || matchedTrack[ti]) continue;
                var t = _tracks[ti];
                t.missCount++;
                t.isMatched = false;
                t.isNew = false;
                // Motion is zeroed on a miss, so the next prediction does not extrapolate and no
                // stale speed is reported.
                t.rawVelocity = new Vec2(0, 0);
                t.velocity = new Vec2(0, 0);
                t.speed = 0;
                if (t.missCount > c.DeathFrames)
                {
                    // The id goes back to the pool before removal, so a track created in a later
                    // frame can reuse it.
                    Recycle(t.Id);
                    _tracks.RemoveAt(ti);
                }
            }

            return _tracks;
        }

        /// <summary>
        /// Measures raw velocity from the last observed position and runs the filter into anchor
        /// and velocity. It then blends the output with the previous estimate and refreshes the
        /// statistics and counters.
        /// </summary>
        private static void ApplyMatch(Track track, Cluster detection, double frameSeconds, long absoluteMs, TrackerSettings c)
        {
            Vec2 prevEstimate = track.estimate;
            double prevSpeed = track.speed;
            // Real timestamps are used when available: a last update at 1000 ms and now at 1033 ms
            // gives 0.033 s.
            double dt = track.lastUpdateTime > 0 ? (absoluteMs - track.lastUpdateTime) / 1000.0 : frameSeconds;
            // A same or older timestamp gives non-positive dt, and the fallback keeps the
            // divisions below finite.
            if (dt <= 0) dt = frameSeconds > 0 ? frameSeconds : 0.001;

            Vec2 measured = detection.MeanPoint;
            Vec2 rawVelocity = (measured - track.position) / dt;
            track.position = measured;

            double strength = Math.Clamp(c.Kalman, 0, 1);
            Vec2 filtered;
            // Strength 0 turns filtering off: the output follows the measurement and the filter
            // state is reset to it.
            if (strength <= 0)
            {
                filtered = measured;
                track.anchor = measured;
                track.velocity = rawVelocity;
            }
            else
            {
                // 등속 예측 후 잔차로 위치·속도 보정
                double step = Math.Min(dt, 0.1);
                // Gains shrink as strength grows. Strength 0.5 gives alpha 0.25 and beta ≈ 0.036;
                // strength 1 hits the 0.05 floor, giving beta ≈ 0.0013.
                double alpha = Math.Max(0.05, (1 - strength) * (1 - strength));
                double beta = alpha * alpha / (2 - alpha);
                Vec2 predicted = track.anchor + track.velocity * step;
                Vec2 residual = measured - predicted;
                track.anchor = predicted + residual * alpha;
                // The 0.8 factor damps velocity on every match, so with zero residual it falls to
                // 80% per frame.
                track.velocity = (track.velocity + residual * (beta / step)) * 0.8;
                filtered = track.anchor;
            }

            double smoothing = Math.Clamp(c.Smoothing, 0, 1);
            // Smoothing 0 outputs the filtered point; 0.5 lands halfway between the previous
            // estimate and the filtered point.
            track.estimate = prevEstimate * smoothing + filtered * (1 - smoothing);
            track.rawVelocity = rawVelocity;
            track.speed = rawVelocity.Length();
            track.acceleration = (track.speed - prevSpeed) / dt;
            track.diameter = detection.Diameter;
            track.sensorMask = detection.SensorMask;
            track.hits++;
            track.missCount = 0;
            track.isMatched = true;
            track.isNew = false;
            track.lastUpdateTime = absoluteMs;
        }

        /// <summary>
        /// Enumerates the live list lazily, so an Update during enumeration makes the List
        /// enumerator throw.
        /// </summary>
        public IEnumerable<Track> EnumerateConfirmed()
        {
            int minAge = GetSettings().MinAgeToOutput;
            foreach (var t in _tracks)
            {
                if (t.hits < minAge) continue;
                yield return t;
            }
        }
    }
}
