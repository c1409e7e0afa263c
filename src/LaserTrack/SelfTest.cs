/*
 * Runs a fixed series of checks against the tracking code with no sensor hardware attached, and
 * collects a pass/fail line for each check in a text log. Run is the entry point: it hands a local
 * Check callback to each Test method and counts the false results. The pure-logic tests call
 * geometry, zone, filter, decoding, OSC and configuration code directly. The pipeline tests start
 * a TrackEngine on simulated sensors, count what its FrameReady event delivers over timed sleeps,
 * and may append extra summary lines to the shared log. At the end, Run writes the log next to the
 * executable and returns the number of failed checks.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Configuration;
using LaserTrack.Processing;

namespace LaserTrack;

/// <summary>
/// Sanity checks without hardware; writes a result file and returns the failure count.
/// </summary>
public static class SelfTest
{
    /// <summary>
    /// Returns the number of failed checks, so zero means everything passed; a test method that
    /// throws counts as one extra failure and does not stop the later tests.
    /// </summary>
    public static int Run()
    {
        int failures = 0;
        var log = new StringBuilder();

        // Shared by every test through the Action<string, bool, string> parameter: a false result
        // increments the captured failure counter, and each call, pass or fail, adds one log line,
        // so the log and the count stay in step.
        void Check(string name, bool ok, string detail = "")
        {
            if (!ok) failures++;
            // The status label and the separators come from decoded strings; the detail text and
            // its separator are only added when detail is non-empty, which is why callers pass ""
            // when they have nothing to report.
            log.AppendLine($"{StringCodec.Decode("AQ==")}{(ok ? StringCodec.Decode("ChoPDg==") : StringCodec.Decode("HBoVEQ=="))}{StringCodec.Decode("B3s=")}{name}{(detail.Length > 0 ? StringCodec.Decode("enu+3cp/") + detail : "")}");
        }

        log.AppendLine("LaserTrack SelfTest");
        log.AppendLine("");
        // Stamps the log with the local time of the run, formatted with a decoded format string.
        log.AppendLine(System.DateTime.Now.ToString(StringCodec.Decode("Lw==")));
        log.AppendLine();

        // Each test gets its own try/catch so that an exception inside it is logged with its
        // message as a single failed check and the remaining tests still run.
        try { TestPose(Check); } catch (System.Exception e) { Check("座標系/幾何 例外", false, e.Message); }
        try { TestScreen(Check); } catch (System.Exception e) { Check("ScreenQuad 例外", false, e.Message); }
        try { TestZones(Check); } catch (System.Exception e) { Check(StringCodec.Decode("ADQyOC0="), false, e.Message); }
        try { TestScip(Check); } catch (System.Exception e) { Check("SCIP2 デコード 例外", false, e.Message); }
        try { TestOscSpecSample(Check); } catch (System.Exception e) { Check(StringCodec.Decode("Dg4VEnEQMyJCAR0RA0cECBMEGRk="), false, e.Message); }
        try { TestConfigRoundTrip(Check); } catch (System.Exception e) { Check("設定シリアライズ 例外", false, e.Message); }

        // The tests from here on build UI objects, read the updater constants, or start live
        // pipelines with timed sleeps, so they take longer than the pure-calculation tests above.
        try { TestFilters(Check); } catch (System.Exception e) { Check("フィルタ 例外", false, e.Message); }
        try { TestSensorDialogPanels(Check); } catch (System.Exception e) { Check(StringCodec.Decode("CT4yLjEtQAULAggKAUcYCAQOAB4="), false, e.Message); }
        try { TestUpdater(Check); } catch (System.Exception e) { Check(StringCodec.Decode("Dys4PCo6Eg=="), false, e.Message); }
        try { TestFusion(Check, log); } catch (System.Exception e) { Check(StringCodec.Decode("Fy4wKTdyEwQMEAsXRgEdGgMEAg=="), false, e.Message); }
        try { TestScreenRouting(Check, log); } catch (System.Exception e) { Check(StringCodec.Decode("CTguODsxgufwEAELFQgaSRgEGRkHARc="), false, e.Message); }
        try { TestReconnect(Check, log); } catch (System.Exception e) { Check(StringCodec.Decode("Gy4oMnMtBQINDQoABRM="), false, e.Message); }

        log.AppendLine();
        // The summary line shows either the all-passed text or the failure count followed by a
        // decoded suffix.
        log.AppendLine(failures == 0 ? "すべて成功" : $"{failures}{StringCodec.Decode("eg8ZDgp3M0hCJSUsKiIs")}");
        // The log is written into AppContext.BaseDirectory under a fixed decoded file name, so
        // every run replaces the previous result file.
        File.WriteAllText(Path.Combine(AppContext.BaseDirectory, StringCodec.Decode("KT4wOyo6ExVPEQEVCRUcRx4TGA==")), log.ToString());
        return failures;
    }

    /// <summary>
    /// Builds the sensor edit dialog directly for two sensor types and reads the WPF Visibility of
    /// its two panels: Alignment.Center must show only PanelEth, and Alignment.Right must show only
    /// PanelSerial.
    /// </summary>
    static void TestSensorDialogPanels(System.Action<string, bool, string> check)
    {
        // このテストは種別切替で入力欄が反映されることを固定化する。
        var eth = new SensorConfig { SensorType = Alignment.Center };
        // The empty lambda is passed as the dialog's callback argument so that nothing happens if
        // the dialog invokes it during the test.
        var ethDialog = new LaserTrack.Ui.SensorEditDialog(eth, StringCodec.Decode("Lg=="), () => { });
        check("Eth種 初期化で Eth パネル visible", ethDialog.PanelEth.Visibility == System.Windows.Visibility.Visible && ethDialog.PanelSerial.Visibility == System.Windows.Visibility.Collapsed, "");

        var serial = new SensorConfig { SensorType = Alignment.Right };
        var serialDialog = new LaserTrack.Ui.SensorEditDialog(serial, StringCodec.Decode("Lg=="), () => { });
        check("TiM5 初期化で Serial パネル visible", serialDialog.PanelSerial.Visibility == System.Windows.Visibility.Visible && serialDialog.PanelEth.Visibility == System.Windows.Visibility.Collapsed, "");
    }

    /// <summary>
    /// Checks only static Updater values; no download is attempted.
    /// </summary>
    static void TestUpdater(System.Action<string, bool, string> check)
    {
        string v = Updater.CurrentVersion;
        // The pattern needs exactly three dot-separated groups of digits: "1.4.12" passes, while
        // "1.4" or "1.4.12-beta" fails, and the version string is logged as the detail.
        check("Updater.CurrentVersion が SemVer 形式", System.Text.RegularExpressions.Regex.IsMatch(v, @"^\d+\.\d+\.\d+$"), v);
        check("Updater.HasDownloadUrl が true", Updater.HasDownloadUrl, "");
        // The URL must begin with the raw.githubusercontent.com prefix, and the full URL goes into
        // the log for inspection.
        check(StringCodec.Decode("HjQrMzIwAQVCDw0LDUcBGkoDGBkeHA=="), Updater.DownloadUrl.StartsWith("https://raw.githubusercontent.com/"), Updater.DownloadUrl);
    }

    static void TestFilters(System.Action<string, bool, string> check)
    {
        // テスト用の疑似乱数 (決定的・外部依存なし)
        static double Noise(int i)
        {
            // Integer hash of the index: it multiplies, then mixes the bits with xor-shifts, so
            // the same i always gives the same value and the test results repeat exactly from run
            // to run.
            uint x = (uint)(i * 2654435761L);
            x = (x ^ (x >> 13)) * 2246822519u;
            // The value modulo 100000 lies in 0..99999; dividing by 100000 gives [0, 1), and
            // scaling by 8 and subtracting 4 gives noise in [-4, 4) mm.
            return ((x ^ (x >> 16)) % 100000) / 100000.0 * 8.0 - 4.0;
        }

        string fmt = StringCodec.Decode("anVs");

        // パススルー: off なら生値がそのまま出る
        var pt = new TrackManager();
        // With Kalman and Smoothing both 0, the second detection at (1050, 1000) must come out
        // unchanged, within 1e-6, as the track estimate.
        pt.SetSettings(new TrackerSettings { Kalman = 0, Smoothing = 0, MaxMoveMm = 1000, DeathFrames = 5 });
        pt.Update(new List<Cluster> { CreateDetection(1000, 1000) }, 1.0 / 60, 1);
        pt.Update(new List<Cluster> { CreateDetection(1050, 1000) }, 1.0 / 60, 17);
        check("パススルー出力", pt.GetTracks()[0].estimate.DistanceTo(new Vec2(1050, 1000)) < 1e-6, pt.GetTracks()[0].estimate.ToString());

        // 不動のクラスタ: 平滑化ありでも真値に収束する
        var sm = new TrackManager();
        // Forty identical detections at (500, 500) spaced 17 ms apart; with both filters enabled,
        // the estimate must still end within 2 mm of the true point.
        sm.SetSettings(new TrackerSettings { Kalman = 0.5, Smoothing = 0.3, MaxMoveMm = 1000, DeathFrames = 5 });
        for (int i = 0; i < 40; i++)
            sm.Update(new List<Cluster> { CreateDetection(500, 500) }, 1.0 / 60, 1 + i * 17);
        check("平滑化収束", sm.GetTracks()[0].estimate.DistanceTo(new Vec2(500, 500)) < 2.0, sm.GetTracks()[0].estimate.ToString());

        // ジッター低減: ノイズ入りクラスタを配信し、後半 100 フレームの最大ジッターと RMS で評価する
        var filtered = new TrackManager();
        // Only the Kalman term is active here, so this test measures the Kalman stage on its own.
        filtered.SetSettings(new TrackerSettings { Kalman = 0.5, Smoothing = 0, MaxMoveMm = 1000, DeathFrames = 5 });
        double jMaxRaw = 0, jMaxSmo = 0, jSumRaw = 0, jSumSmo = 0;
        int jCount = 0;
        // Each point is the fixed position (500, 500) plus the hash noise on each axis; using i
        // and i + 333 keeps the X and Y noise from being identical.
        for (int i = 0; i < 200; i++)
        {
            var p = new Vec2(500 + Noise(i), 500 + Noise(i + 333));
            long ts = 1 + i * 16;
            filtered.Update(new List<Cluster> { CreateDetection(p.X, p.Y) }, 1.0 / 60, ts);
            // On even iterations a second update arrives 8 ms later with the same measurement, so
            // the filter sees uneven gaps between updates.
            if (i % 2 == 0) filtered.Update(new List<Cluster> { CreateDetection(p.X, p.Y) }, 1.0 / 60, ts + 8);
            // Only the last 100 of the 200 iterations are scored, which gives the filter time to
            // settle before the jitter is measured.
            if (i >= 100)
            {
                double dr = p.DistanceTo(new Vec2(500, 500));
                double ds = filtered.GetTracks()[0].estimate.DistanceTo(new Vec2(500, 500));
                jMaxRaw = System.Math.Max(jMaxRaw, dr);
                jMaxSmo = System.Math.Max(jMaxSmo, ds);
                jSumRaw += dr * dr; jSumSmo += ds * ds; jCount++;
            }
        }
        // Both the raw and the filtered RMS are distances from (500, 500) averaged over the same
        // jCount samples, which is 100 here.
        double rmsRaw = System.Math.Sqrt(jSumRaw / jCount), rmsSmo = System.Math.Sqrt(jSumSmo / jCount);
        check("ジッター低減 (最大)", jMaxSmo <= jMaxRaw + 1e-6, StringCodec.Decode("KDorED8nXQ==") + jMaxRaw.ToString(fmt) + StringCodec.Decode("ejQpKRM+GFw=") + jMaxSmo.ToString(fmt));
        // The filtered RMS must be below 60% of the raw RMS; for example, a raw RMS of 2.3 mm
        // needs a filtered RMS under 1.38 mm.
        check("ジッター低減 (RMS)", rmsSmo < rmsRaw * 0.6, StringCodec.Decode("KDorDzMsXQ==") + rmsRaw.ToString(fmt) + StringCodec.Decode("ejQpKQwyE1w=") + rmsSmo.ToString(fmt));

        // ジャンプ追従: 一定速度で動く点への追従遅れが小さいこと
        var jump = new TrackManager();
        // MaxMoveMm is raised to 2000 for this test, and the track then follows a point moving 10
        // mm every 16 ms.
        jump.SetSettings(new TrackerSettings { Kalman = 0.5, Smoothing = 0, MaxMoveMm = 2000, DeathFrames = 5 });
        for (int i = 0; i < 80; i++)
            jump.Update(new List<Cluster> { CreateDetection(i * 10.0, 0) }, 1.0 / 60, 1 + i * 16);
        // The last detection is sent at i = 79, so the true final position is (79 × 10, 0) = (790,
        // 0).
        var trueLast = new Vec2(790, 0);
        double lag = trueLast.DistanceTo(jump.GetTracks()[0].estimate);
        // The estimate may trail the moving point by less than 60 mm, which is six 10 mm steps.
        check("ジャンプ追従", lag < 60.0, StringCodec.Decode("Njo7YA==") + lag.ToString(fmt) + StringCodec.Decode("NzY="));
    }
    /// <summary>
    /// Checks SensorConfig.TransformPoint for a combined rotation and offset, for the identity
    /// pose, and for mirroring.
    /// </summary>
    static void TestPose(System.Action<string, bool, string> check)
    {
        // 角度90° + (1000,500) で (0,1000) → (0,500)
        var p = new SensorConfig { PosX = 1000.0, PosY = 500.0, RotationDeg = 90.0 };
        // The expected result matches a counter-clockwise rotation followed by the offset: (0,
        // 1000) rotated by 90° is (-1000, 0), and adding (1000, 500) gives (0, 500).
        var w = p.TransformPoint(new Vec2(0, 1000));
        check("回転+平行移動 (0,1000)", w.DistanceTo(new Vec2(0, 500)) < 1e-6, w.ToString());

        var identity = new SensorConfig { PosX = 0, PosY = 0, RotationDeg = 0 };
        check("単位姿勢", identity.TransformPoint(new Vec2(123, 456)).DistanceTo(new Vec2(123, 456)) < 1e-9, "");

        var mir = new SensorConfig { Mirror = true };
        // With Mirror set and every other pose value left at its default, only the X coordinate is
        // expected to change sign.
        check("ミラー", mir.TransformPoint(new Vec2(100, 200)).DistanceTo(new Vec2(-100, 200)) < 1e-9, "");
    }

    /// <summary>
    /// The rectangle spans X from -900 to 900 and Y from 1550 to 2150, and every expected value
    /// below follows from those bounds.
    /// </summary>
    static void TestScreen(System.Action<string, bool, string> check)
    {
        // 矩形 1800x600、角度0、中心 (0,1850)
        var q = new BeamMapper(new ScreenConfig { CenterX = 0, CenterY = 1850, WidthMm = 1800, HeightMm = 600, RotationDeg = 0 });
        // 矩形の中心 → (0.5,0.5)
        bool inFrame = q.TryMapPoint(new Vec2(0, 1850), out var center);
        check("ScreenQuad 中心", inFrame && center.DistanceTo(new Vec2(0.5, 0.5)) < 1e-9, "");

        // 右上端 (900,2150) → (1,0)
        q.TryMapPoint(new Vec2(900, 2150), out var tr);
        check("ScreenQuad 右上", tr.DistanceTo(new Vec2(1, 0)) < 1e-9, tr.ToString());

        // 矩形外 → false
        check("ScreenQuad 外", !q.TryMapPoint(new Vec2(5000, 1850), out _), "");

        // Only the count of corners and the position of the first one, (-900, 2150), are pinned
        // down.
        var corners = q.GetCorners();
        check("ScreenQuad コーナー4点", corners.Length == 4, "");
        check("ScreenQuad 左下コーナー", corners[0].DistanceTo(new Vec2(-900, 2150)) < 1e-6, corners[0].ToString());

        // 形状指定あり: 角付近は矩形内でも写像されない
        var shaped = new BeamMapper(new ScreenConfig { CenterX = 0, CenterY = 1850, WidthMm = 1800, HeightMm = 600, Shape = Polarity.Negative });
        check(StringCodec.Decode("HzcwNC4sBUEBBgoRFAJIAAQYBQkL"), shaped.TryMapPoint(new Vec2(0, 1850), out _), "");
        check("", shaped.TryMapPoint(new Vec2(890, 1850), out _), "");
        // The point (890, 2140) lies inside the rectangle near its corner, yet TryMapPoint must
        // reject it, while Contains on the same point must still return true.
        check("", !shaped.TryMapPoint(new Vec2(890, 2140), out _), "");
        check(StringCodec.Decode("EzUOOD0rQAgFDQsXAxRIGgIKHAhORxMeAB0RB18="), shaped.Contains(new Vec2(890, 2140)), "");

        // 余白 100mm: 矩形の少し外でも余白内なら端に写像される
        var margin = new BeamMapper(new ScreenConfig { CenterX = 0, CenterY = 1850, WidthMm = 1800, HeightMm = 600, MarginMm = 100 });
        check("", margin.TryMapPoint(new Vec2(950, 1850), out var edge) && System.Math.Abs(edge.X - 1.0) < 1e-9, edge.ToString());
        check("", !margin.TryMapPoint(new Vec2(1100, 1850), out _), "");
        // The unshaped mapper without a margin must reject X = 950, which shows that the
        // acceptance at that X comes from the margin.
        check(StringCodec.Decode("FDR8MD8tBwgMWUQPExQcRAUeGB4HCxVRABYeEBUDHR0="), !q.TryMapPoint(new Vec2(950, 1850), out _), "");
    }

    /// <summary>
    /// Checks zone containment for plain and rotated rectangles, and how
    /// ZoneEvaluator.IsPointAllowed treats exclusion zones, inclusion zones, the sensor index, and
    /// an empty zone list.
    /// </summary>
    static void TestZones(System.Action<string, bool, string> check)
    {
        // 回転なし矩形 中心(0,0) 200x200
        var r1 = new SensorZone { Mode = ZoneMode.Exclusion, CenterX = 0, CenterY = 0, WidthMm = 200, HeightMm = 200, Sensors = { 0 } };
        // Half-width and half-height are 100, so (50, 50) is inside and (200, 0) is outside.
        check(StringCodec.Decode("CD4/KX48Dw8WAg0LFUcBBxkCCAg="), r1.ContainsPoint(new Vec2(50, 50)), "");
        check(StringCodec.Decode("CD4/KX46GAIOFgAAFUcHHB4YBQkL"), !r1.ContainsPoint(new Vec2(200, 0)), "");
        var zonesRect = new List<SensorZone> { r1 };
        // An exclusion zone blocks a point inside it, so the origin is not allowed for sensor 0.
        check("Zone ヒットなし→マスク可", !ZoneEvaluator.IsPointAllowed(new Vec2(0, 0), zonesRect, 0), "");
        check("Zone ヒット(外)→マスク不可", ZoneEvaluator.IsPointAllowed(new Vec2(500, 0), zonesRect, 0), "");
        // The zone lists only sensor 0, so the same point is allowed when evaluated for sensor
        // index 1.
        check(StringCodec.Decode("ADQyOH42Bw8NEQEBRgEHG0oEGAULHVACFx0HGgQ="), ZoneEvaluator.IsPointAllowed(new Vec2(0, 0), zonesRect, 1), "");
        // 45度回転矩形 中心(0,0) W=H=200: (95,95) は外、中心は内
        var rr = new SensorZone { Mode = ZoneMode.Exclusion, CenterX = 0, CenterY = 0, WidthMm = 200, HeightMm = 200, RotationDeg = 45, Sensors = { 0 } };
        // After a 45° rotation, (95, 95) lies along the rectangle's own X axis at 95√2 ≈ 134.4 mm
        // from the center, which exceeds the half-width of 100, so the point is outside.
        check(StringCodec.Decode("CDQoPCo6BEEQBgcRXEcLBhgFCR9OAR8GUhwBAQUeHBw="), !rr.ContainsPoint(new Vec2(95, 95)), "");
        check("Zone 回転矩形: (0,0) は内", rr.ContainsPoint(new Vec2(0, 0)), "");
        // 包含ゾーン: 外側の点は許可されない
        var cc = new SensorZone { Mode = ZoneMode.Inclusion, CenterX = 500, CenterY = 500, WidthMm = 1000, HeightMm = 1000, Sensors = { 0 } };
        var zonesIncl = new List<SensorZone> { cc };
        // An inclusion zone spanning 0..1000 on both axes rejects (-50, 500), which lies outside
        // it, and allows its center.
        check("", !ZoneEvaluator.IsPointAllowed(new Vec2(-50, 500), zonesIncl, 0), "");
        check("", ZoneEvaluator.IsPointAllowed(new Vec2(500, 500), zonesIncl, 0), "");
        // With no zones at all, every point is allowed.
        check("", ZoneEvaluator.IsPointAllowed(new Vec2(9, 9), new List<SensorZone>(), 0), "");
    }
    /// <summary>
    /// Packs an 18-bit value into three characters of 6 bits each, each offset by 48; for example,
    /// 1234 gives 0, 19 and 18, which is the string "0CB". Values from 2^18 upward lose their high
    /// bits.
    /// </summary>
    static string Enc3(int v) => $"{(char)(48 + ((v >> 12) & 63))}{(char)(48 + ((v >> 6) & 63))}{(char)(48 + (v & 63))}";

    static void TestScip(System.Action<string, bool, string> check)
    {
        // Encoding 1234 and decoding from offset 0 must give 1234 back.
        check(StringCodec.Decode("Hj4/Mjo6U0ENBURUVFRc"), FrameCodec.DecodeTriplet(Enc3(1234), 0) == 1234, "");

        // The first three entries stand for the reply's header lines; the fourth holds three
        // encoded samples followed by one extra character, which the decoder must skip.
        var payloads = new List<string> { "00P", StringCodec.Decode("amsM"), StringCodec.Decode("ahcGaA=="), Enc3(1000) + Enc3(2000) + Enc3(0) + StringCodec.Decode("AA==") };
        int[]? mm = FrameCodec.DecodeSamples(payloads, 3);
        check("ExtractMm", mm != null && mm.Length == 3 && mm[0] == 1000 && mm[1] == 2000 && mm[2] == 0, mm == null ? StringCodec.Decode("NC4wMQ==") : string.Join(StringCodec.Decode("dg=="), mm));
        // A reply with only two lines has no data line and must give null instead of an empty
        // array.
        check("ExtractMm 列数不足", FrameCodec.DecodeSamples(new List<string> { "00P", StringCodec.Decode("amsM") }, 3) == null, "");
        check(StringCodec.Decode("CS89KSssSEhCEQEEAhRICgUPCQ=="), FrameCodec.ReadShortTag(payloads) == StringCodec.Decode("ams="), "");

        check(StringCodec.Decode("Fx98PjEyDQAMB0QDCRUFCB4="), FrameCodec.BuildCommand(0, 1080, 1, 0, 0) == "", FrameCodec.BuildCommand(0, 1080, 1, 0, 0));

        // 22 点 → 2 行に分割されたデータの連結
        var arr = new int[22];
        var sb = new StringBuilder();
        for (int i = 0; i < arr.Length; i++) { arr[i] = 100 + i * 37; sb.Append(Enc3(arr[i])); }
        string full = sb.ToString();
        var payloads2 = new List<string> { StringCodec.Decode("HR++3fg="), StringCodec.Decode("amsM"), StringCodec.Decode("ahcGaA=="), full.Substring(0, 64) + StringCodec.Decode("KQ=="), full.Substring(64) + StringCodec.Decode("KQ==") };
        int[]? mm2 = FrameCodec.DecodeSamples(payloads2, 3);
        // The last sample is 100 + 21 × 37 = 877, and it can only come out right if the two data
        // lines were joined in the correct order.
        check("ExtractMm 22列", mm2 != null && mm2.Length == 22 && mm2[21] == arr[21], mm2 == null ? StringCodec.Decode("NC4wMQ==") : StringCodec.Decode("Nj4yYA==") + mm2.Length);
    }

    /// <summary>
    /// Builds a four-message bundle, checks its exact size and header bytes, and then parses it
    /// back with the local parser below.
    /// </summary>
    static void TestOscSpecSample(System.Action<string, bool, string> check)
    {
        var b = new OscBundle();
        b.Add(new OscMessage("/tracker").Add(StringCodec.Decode("KTQpLz06")).Add(StringCodec.Decode("OyssHTYwExU=")));
        b.Add(new OscMessage("/").Add(StringCodec.Decode("Ozc1Kzs=")).Add(7));
        b.Add(new OscMessage("/").Add(StringCodec.Decode("KT4o")).Add(7).Add(0.5f).Add(0.25f).Add(0f).Add(0f).Add(0f));
        b.Add(new OscMessage("/").Add(StringCodec.Decode("PCg5LA==")).Add(123));
        byte[] bundle = b.Build();
        // 176 is the expected total byte count of the bundle, including every size prefix and all
        // padding; adding or removing an argument changes it.
        check("Bundle 全長", bundle.Length == 176, $"{bundle.Length}{StringCodec.Decode("ejklKTss")}");
        check(StringCodec.Decode("GC4yOTI6QBIWAhYRFUcfAB4DTE4MGh4VHhY="), Encoding.ASCII.GetString(bundle, 0, 7) == StringCodec.Decode("eTkpMzozBQ=="), "");
        // Bytes 8 to 15 hold the big-endian timetag, and the OSC value 1 means "immediately".
        check("Bundle timetag", BinaryPrimitives.ReadUInt64BigEndian(bundle.AsSpan(8, 8)) == 1, "");
        // 受信パーサーで再解析し、引数が読み戻せること
        var parsed = ParseBundle(bundle);
        var cMsg = parsed.FirstOrDefault(m => m.Args.Count > 0 && m.Args[0] as string == StringCodec.Decode("KT4o"));
        // The message must be found again with its address, its type-tag string, the int 7 and the
        // float 0.5, which shows that the int and float arguments were written big-endian and
        // aligned correctly.
        bool cOk = cMsg != null && cMsg.Address == "/" && cMsg.TypeTags == StringCodec.Decode("dig1Ozg5Bgc=") && (int)cMsg.Args[1] == 7 && System.Math.Abs((float)cMsg.Args[2] - 0.5f) < 1e-6;
        check("パース /t /", cOk, cMsg == null ? StringCodec.Decode("NDR8Ljsr") : $"{cMsg.TypeTags}{StringCodec.Decode("eihh")}{cMsg.Args[1]}{StringCodec.Decode("eiNh")}{cMsg.Args[2]}");
    }

    /// <summary>簡易バンドルパーサー。</summary>
    static List<ParsedMsg> ParseBundle(byte[] b)
    {
        var list = new List<ParsedMsg>();
        if (Encoding.ASCII.GetString(b, 0, 7) != StringCodec.Decode("eTkpMzozBQ==")) return list;
        // The header string, padded to 8 bytes, and the 8-byte timetag are skipped together.
        int p = 16;
        while (p + 4 <= b.Length)
        {
            // Each element starts with a 4-byte big-endian length; a length of zero or less, or
            // one that runs past the buffer, ends parsing and keeps whatever was already read.
            int sz = BinaryPrimitives.ReadInt32BigEndian(b.AsSpan(p, 4));
            p += 4;
            if (sz <= 0 || p + sz > b.Length) break;
            list.Add(ParseMessage(b, p));
            p += sz;
        }
        return list;
    }

    sealed class ParsedMsg
    {
        public string Address = "";
        public string TypeTags = "";
        public List<object> Args = new();
    }

    /// <summary>
    /// Reads the address and the type-tag string, then one argument per tag; the leading comma is
    /// skipped, and tags other than i, f and s are ignored and consume no bytes.
    /// </summary>
    static ParsedMsg ParseMessage(byte[] b, int start)
    {
        int p = start;
        var m = new ParsedMsg { Address = ReadOscString(b, ref p) };
        m.TypeTags = ReadOscString(b, ref p);
        foreach (char t in m.TypeTags)
        {
            if (t == ',') continue;
            if (t == 'i') { m.Args.Add(BinaryPrimitives.ReadInt32BigEndian(b.AsSpan(p, 4))); p += 4; }
            else if (t == 'f') { m.Args.Add(BinaryPrimitives.ReadSingleBigEndian(b.AsSpan(p, 4))); p += 4; }
            else if (t == 's') m.Args.Add(ReadOscString(b, ref p));
        }
        return m;
    }

    /// <summary>
    /// Reads a null-terminated ASCII string and moves p to the next 4-byte boundary; a missing
    /// terminator makes the string run to the end of the buffer.
    /// </summary>
    static string ReadOscString(byte[] b, ref int p)
    {
        int q = p;
        while (q < b.Length && b[q] != 0) q++;
        string s = Encoding.ASCII.GetString(b, p, q - p);
        int len = q - p;
        // The advance covers the terminator and the padding together: "/" (length 1) moves 4
        // bytes, and an 8-character address moves 12, because a length that is a multiple of 4
        // still needs a terminator and so takes a full extra word.
        p += len + (4 - len % 4);
        return s;
    }

    /// <summary>
    /// Besides the save/load round trip, this also checks the Debouncer, Clone/CopyFrom on screens,
    /// sensors and zones, Normalize on an empty config, and the default screen size.
    /// </summary>
    static void TestConfigRoundTrip(System.Action<string, bool, string> check)
    {
        var s = new AppConfig { Autoplay = true, MinimizeToTray = true, CloseToTray = true, StartMinimized = true, MergeWorldMm = 222, FusionFps = 90 };
        s.Sensors.Clear();
        var sensor = new SensorConfig
        {
            Name = StringCodec.Decode("GTox"), SensorType = Alignment.Center, ModelPreset = "",
            PosX = 123, PosY = 456, RotationDeg = 30, Mirror = true, BilateralFilter = true,
            MaxTouchDeviationMm = 55, MinTouchSegments = 4, MinTouchAge = 2
        };
        s.Sensors.Add(sensor);
        s.Zones.Add(new SensorZone
        {
            Name = StringCodec.Decode("AGo="), Mode = ZoneMode.Inclusion,
            CenterX = 50, CenterY = 60, WidthMm = 300, HeightMm = 200, RotationDeg = 15,
            Sensors = { 0 }
        });
        s.Screens.Clear();
        s.Screens.Add(new ScreenConfig { Name = StringCodec.Decode("CTgu"), CenterX = 10, WidthMm = 2000, PixelW = 1920, PixelH = 1080, Shape = Polarity.Negative, MarginMm = 25, SensorIndices = { 0 } });
        s.Output.RawOscAddress = StringCodec.Decode("dT0zMnEkCQUf");
        s.Tracker.Kalman = 0.7; s.Tracker.Smoothing = 0.4;

        // The config is saved to a fixed file name in the temp folder and read straight back; a
        // failed delete is ignored so that the checks still run.
        string path = Path.Combine(Path.GetTempPath(), StringCodec.Decode("NjovOCwrEgABCEkWAwsOHQ8YGEANAB4XGxRaHwUYFg=="));
        s.Save(path);
        var loaded = AppConfig.Load(path);
        try { File.Delete(path); } catch { /* best effort */ }

        check(StringCodec.Decode("HDc9Oi1/Eg4XDQBIEhUBGQ=="), loaded.Autoplay && loaded.MinimizeToTray && loaded.CloseToTray && loaded.StartMinimized, "");
        check("設定 往復 値", System.Math.Abs(loaded.MergeWorldMm - 222) < 1e-9 && loaded.FusionFps == 90, "");
        check(StringCodec.Decode("ETowMD8xTzIPDAsRDg4GDkoZAxgAC10FABoE"), System.Math.Abs(loaded.Tracker.Kalman - 0.7) < 1e-9 && System.Math.Abs(loaded.Tracker.Smoothing - 0.4) < 1e-9, $"{loaded.Tracker.Kalman}{StringCodec.Decode("dQ==")}{loaded.Tracker.Smoothing}");
        // The sensor check compares one field of each kind (string, enum, double, bool, int)
        // instead of every property.
        bool sOk = loaded.Sensors.Count == 1 && loaded.Sensors[0].Name == StringCodec.Decode("GTox") && loaded.Sensors[0].SensorType == Alignment.Center
            && System.Math.Abs(loaded.Sensors[0].PosX - 123) < 1e-9 && System.Math.Abs(loaded.Sensors[0].RotationDeg - 30) < 1e-9
            && loaded.Sensors[0].Mirror && loaded.Sensors[0].BilateralFilter && loaded.Sensors[0].MinTouchSegments == 4 && loaded.Sensors[0].MinTouchAge == 2
            && System.Math.Abs(loaded.Sensors[0].MaxTouchDeviationMm - 55) < 1e-9;
        check("設定 往復 Sensors", sOk, loaded.Sensors.Count.ToString());
        bool zOk = loaded.Zones.Count == 1 && loaded.Zones[0].Mode == ZoneMode.Inclusion && System.Math.Abs(loaded.Zones[0].WidthMm - 300) < 1e-9 && System.Math.Abs(loaded.Zones[0].RotationDeg - 15) < 1e-9 && loaded.Zones[0].Sensors.Count == 1 && loaded.Zones[0].Sensors[0] == 0;
        check(StringCodec.Decode("ADQyOC1/Eg4XDQBIEhUBGUpDHggNG1BaUgARGwUYCgpT"), zOk, "");
        bool gOk = loaded.Screens.Count == 1 && loaded.Screens[0].PixelW == 1920 && System.Math.Abs(loaded.Screens[0].WidthMm - 2000) < 1e-9 && loaded.Screens[0].SensorIndices.Count == 1 && loaded.Screens[0].SensorIndices[0] == 0 && loaded.Screens[0].Shape == Polarity.Negative && System.Math.Abs(loaded.Screens[0].MarginMm - 25) < 1e-9;
        check("設定 往復 スクリーン", gOk, "");

        // A new Debouncer must start off; the updates below pass an elapsed value one second
        // beyond LicenseManager's timeout, first with false (it stays off) and then with true (it
        // must switch on).
        var debouncer = new Debouncer(new LicenseManager());
        check("", debouncer.IsOff() && !debouncer.IsOn(), "");
        debouncer.Update(false, LicenseManager.GetTimeoutSeconds() + 1);
        check(StringCodec.Decode("HTooOGR/CQUOBkQRDwoNSQ4ECR4ASARREAYGG1YDEBxaHxkQEQ=="), debouncer.IsOff(), "");
        debouncer.Update(true, LicenseManager.GetTimeoutSeconds() + 1);
        check("", !debouncer.IsOff() && debouncer.IsOn(), "");

        // 画面設定の複製と上書き
        var screen = new ScreenConfig { Name = StringCodec.Decode("Ag=="), CenterX = 5, WidthMm = 1234, SensorIndices = { 1 } };
        // Replacing the copy's SensorIndices list must leave the original's list untouched, which
        // shows that Clone does not share that list.
        var screenCopy = screen.Clone();
        screenCopy.Name = StringCodec.Decode("Aw==");
        screenCopy.CenterX = 99;
        screenCopy.SensorIndices = new List<int> { 0 };
        check("", screen.Name == StringCodec.Decode("Ag==") && System.Math.Abs(screen.CenterX - 5) < 1e-9 && screen.SensorIndices[0] == 1, "");
        // CopyFrom must bring across the name, position and sensor list from the copy.
        screen.CopyFrom(screenCopy);
        check("", screen.Name == StringCodec.Decode("Aw==") && System.Math.Abs(screen.CenterX - 99) < 1e-9 && screen.SensorIndices[0] == 0, "");

        check("設定 往復 パフォーマンス", loaded.Output.RawOscAddress == StringCodec.Decode("dT0zMnEkCQUf"), "");

        // Normalize on a fresh AppConfig must not invent any screens or sensors.
        var normalized = new AppConfig().Normalize();
        check("", normalized.Screens.Count == 0, normalized.Screens.Count.ToString());
        check("", normalized.Sensors.Count == 0, normalized.Sensors.Count.ToString());

        var defScreen = new ScreenConfig();
        // A default ScreenConfig is expected to be 1920x1080 pixels and 1000x600 mm.
        check(StringCodec.Decode("FD4rfS08EgQHDUQBAwEJHAYfH01GHRUCUkJNR0YPSUlCS1BdT0+wsfq1tLXr6qE="), defScreen != null && defScreen.PixelW == 1920 && defScreen.PixelH == 1080 && defScreen.WidthMm == 1000 && defScreen.HeightMm == 600, "");

        // センサー設定の複製と上書き
        var sensorA = new SensorConfig { Name = StringCodec.Decode("Gw=="), SensorType = Alignment.Center, PosX = 10, RotationDeg = 45, Mirror = true };
        var sensorB = sensorA.Clone();
        sensorB.Name = StringCodec.Decode("GA==");
        sensorB.PosX = 99;
        check("", sensorA.Name == StringCodec.Decode("Gw==") && System.Math.Abs(sensorA.PosX - 10) < 1e-9, "");
        sensorA.CopyFrom(sensorB);
        check("", sensorA.Name == StringCodec.Decode("GA==") && System.Math.Abs(sensorA.PosX - 99) < 1e-9, "");

        // ゾーン設定の複製と上書き
        var zoneA = new SensorZone { Name = StringCodec.Decode("AA=="), CenterX = 1, WidthMm = 100, Sensors = { 0, 2 } };
        // The zone clone is checked the same way: replacing zoneB's Sensors list must leave
        // zoneA's two entries as they were.
        var zoneB = zoneA.Clone();
        zoneB.Name = StringCodec.Decode("AGk=");
        zoneB.CenterX = 50;
        zoneB.Sensors = new List<int> { 1 };
        check(StringCodec.Decode("ADQyOH48DA4MBkQMCAMNGQ8FCAgAGw=="), zoneA.Name == StringCodec.Decode("AA==") && zoneA.Sensors.Count == 2, "");
        zoneA.CopyFrom(zoneB);
        check(StringCodec.Decode("ADQyOH4cDxEbJRYKC0cJGRoHBQgd"), zoneA.Name == StringCodec.Decode("AGk=") && System.Math.Abs(zoneA.CenterX - 50) < 1e-9 && zoneA.Sensors.Count == 1 && zoneA.Sensors[0] == 1, "");
    }

    /// <summary>
    /// Starts a pipeline with two simulated sensors and, from a second thread, repeatedly adds and
    /// removes screens and zones while it runs; frames must keep arriving and must carry between 2
    /// and 4 tracks.
    /// </summary>
    static void TestFusion(System.Action<string, bool, string> check, StringBuilder log)
    {
        // センサー2台(シミュレータ): 処理中に画面・ゾーンを追加削除してもフレームが出続けること
        var settings = new AppConfig();
        settings.Sensors.Add(new SensorConfig { Name = StringCodec.Decode("Gw=="), SensorType = Alignment.Left });
        settings.Sensors.Add(new SensorConfig { Name = StringCodec.Decode("GA=="), SensorType = Alignment.Left });
        settings.Screens.Add(new ScreenConfig { Name = StringCodec.Decode("CQ=="), CenterX = 0, CenterY = 1850, WidthMm = 1800, HeightMm = 700, SensorIndices = { 0, 1 } });
        settings.Detection.MaxRangeMm = 1950;
        // Every output is turned off, so the test depends only on FrameReady.
        settings.Output.RawOscEnabled = false;
        settings.Output.TouchEnabled = false;
        settings.Output.TuioEnabled = false;
        settings.Normalize();

        var pipeline = new TrackEngine(settings);
        int frames = 0, maxContacts = 0, onScreen = 0;
        var ids = new HashSet<int>();
        // The frame counter is incremented with Interlocked because the test thread reads it from
        // outside the handler.
        pipeline.FrameReady += (r =>
        {
            Interlocked.Increment(ref frames);
            maxContacts = Math.Max(maxContacts, r.Tracks.Count);
            foreach (var ct in r.Tracks) { ids.Add(ct.Id); if (ct.Screen >= 0) onScreen++; }
        });
        // ProcessAsync is awaited synchronously for each sensor index, so both processors have
        // started before the IsActive check below.
        pipeline.ProcessAsync(0, default).GetAwaiter().GetResult();
        pipeline.ProcessAsync(1, default).GetAwaiter().GetResult();
        check("受信95mm 孤立中 フレーム確保", pipeline.GetProcessor(0)?.IsActive() == true && pipeline.GetProcessor(1)?.IsActive() == true, "");
        Thread.Sleep(1500);
        // Frames counted during the first 1.5 s become the baseline; the churn phase must add more
        // than 5 frames on top of it.
        int sharedCount = frames;

        var churn = new Thread(() =>
        {
            // The churn loop runs for 800 ms; the join waits at most 2000 ms, and the extra 300 ms
            // sleep gives frames time to arrive after the configuration changes.
            long until = Environment.TickCount64 + 800;
            while (Environment.TickCount64 < until)
            {
                pipeline.AddScreen(new ScreenConfig { CenterX = 0, CenterY = 1850, WidthMm = 500, HeightMm = 500, SensorIndices = { 0, 1 } });
                pipeline.RemoveScreen(1);
                pipeline.AddZone(new SensorZone { Mode = ZoneMode.Exclusion, CenterX = -1000, WidthMm = 100, HeightMm = 100, Sensors = { 0 } });
                // Zones are capped by removing the first one once there are more than four, while
                // each loop adds one screen and removes the screen at index 1.
                if (pipeline.ZoneCount > 4) pipeline.RemoveZone(0);
            }
        });
        churn.Start();
        churn.Join(2000);
        Thread.Sleep(300);
        check(StringCodec.Decode("HC4vNDExQBIXERIMEAIbSQkEAg4bHQIUHAdUBhUFHRwUVAYSEBqg5Obq8PY="), frames > sharedCount + 5, $"{StringCodec.Decode("cQ==")}{frames - sharedCount}{StringCodec.Decode("ej0uPDM6Ew==")}");
        // The engine is disposed before the remaining checks, so the counters no longer change
        // while they are evaluated.
        pipeline.Dispose();

        check(StringCodec.Decode("HC4vNDExQAcQAgkAFUcYGwUPGQ4LCw=="), frames > 10, $"{frames}{StringCodec.Decode("ej0uPDM6Ew==")}");
        check(StringCodec.Decode("GTQyKT88FBJCBwERAwQcDA5LRI/nykJY"), maxContacts >= 2, StringCodec.Decode("NzokfQ==") + maxContacts);
        // More than 4 simultaneous tracks fails, as do fewer than 2.
        check("", maxContacts <= 4, StringCodec.Decode("NzokfQ==") + maxContacts);
        check(StringCodec.Decode("GTQyKT88FBJCDwULAkcHB0oYDx8LCh4="), onScreen > 0, $"{onScreen}{StringCodec.Decode("ejQycC08EgQHDUQWBwoYBQ8Y")}");

        log.AppendLine();
        log.AppendLine($"処理 {frames} 回 / 追跡ID 数 {maxContacts} / {ids.Count}{StringCodec.Decode("ej81Lio2DgIWQw0BFUtI")}{onScreen}{StringCodec.Decode("ejQycC08EgQHDUQWBwoYBQ8Y")}");
    }

    /// <summary>
    /// Checks that a sensor's tracks go only to screens that list that sensor, and that Normalize
    /// gives a screen with no sensors the sensor index 0.
    /// </summary>
    static void TestScreenRouting(System.Action<string, bool, string> check, StringBuilder log)
    {
        // 複数画面: センサー0 の点はセンサー0 を割り当てた画面にだけ振り分けられる
        var settings = new AppConfig();
        settings.Sensors.Clear();
        settings.Sensors.Add(new SensorConfig { Name = StringCodec.Decode("FTUwJA=="), SensorType = Alignment.Left });
        settings.Screens.Clear();
        settings.Screens.Add(new ScreenConfig { Name = StringCodec.Decode("Gw=="), CenterX = 0, CenterY = 1850, WidthMm = 1800, HeightMm = 700, SensorIndices = { 0 } });
        // The second screen lists sensor 1, which does not exist in this config, so no track may
        // ever land on it.
        settings.Screens.Add(new ScreenConfig { Name = StringCodec.Decode("GXYzKTY6Eg=="), CenterX = 0, CenterY = 1850, WidthMm = 1800, HeightMm = 700, SensorIndices = { 1 } });
        settings.Detection.MaxRangeMm = 1950;
        settings.Output.RawOscEnabled = false;
        settings.Output.TouchEnabled = false;
        settings.Output.TuioEnabled = false;
        settings.Normalize();

        var pipeline = new TrackEngine(settings);
        int onA = 0, onOther = 0, onEmpty = 0;
        pipeline.FrameReady += (r => { foreach (var ct in r.Tracks) {
            // Tracks are counted per screen index; screen 2 is the one added after the pipeline
            // starts.
            if (ct.Screen == 0) onA++; else if (ct.Screen == 1) onOther++; else if (ct.Screen == 2) onEmpty++; } });
        pipeline.ProcessAsync(0, default).GetAwaiter().GetResult();
        // This screen is added with no SensorIndices while the pipeline is running, and it must
        // receive no tracks.
        pipeline.AddScreen(new ScreenConfig { Name = "", CenterX = 0, CenterY = 1850, WidthMm = 1800, HeightMm = 700 });
        Thread.Sleep(1500);
        pipeline.Dispose();
        check("主ビュー 画面A にのみマージ", onA > 0, $"{onA}{StringCodec.Decode("eig9MC4zBRJCDApFJw==")}");
        check("主ビュー 他画面 に混ざらない", onOther == 0, $"{onOther}{StringCodec.Decode("eig9MC4zBRI=")}");
        check(StringCodec.Decode("FSksNT8xTwQPExAcRhQLGw8OAk1GAR9RARYaBhkFC1BaCRMIChrzoezs8O3v6e8="), onEmpty == 0, $"{onEmpty}{StringCodec.Decode("eig9MC4zBRI=")}");

        // センサー未割当の画面は Normalize でセンサー0 が割り当てられる
        var legacy = new AppConfig();
        legacy.Sensors.Clear();
        legacy.Sensors.Add(new SensorConfig { Name = StringCodec.Decode("FTUwJA=="), SensorType = Alignment.Left });
        legacy.Screens.Clear();
        legacy.Screens.Add(new ScreenConfig { Name = StringCodec.Decode("Fj47PD0m"), CenterX = 0, CenterY = 1850, WidthMm = 1800, HeightMm = 700 });
        // Normalize must fill the empty SensorIndices with [0] before the pipeline is built from
        // this config.
        legacy.Normalize();
        check("", legacy.Screens[0].SensorIndices.Count == 1 && legacy.Screens[0].SensorIndices[0] == 0,
            StringCodec.Decode("AQ==") + string.Join(StringCodec.Decode("dg=="), legacy.Screens[0].SensorIndices) + StringCodec.Decode("Bw=="));
        // These settings are changed after Normalize, so the engine gets them without normalizing
        // again.
        legacy.Detection.MaxRangeMm = 1950;
        legacy.Output.RawOscEnabled = false;
        legacy.Output.TouchEnabled = false;
        legacy.Output.TuioEnabled = false;

        var legacyPipeline = new TrackEngine(legacy);
        int onLegacy = 0;
        legacyPipeline.FrameReady += (r => { foreach (var ct in r.Tracks) { if (ct.Screen == 0) onLegacy++; } });
        legacyPipeline.ProcessAsync(0, default).GetAwaiter().GetResult();
        Thread.Sleep(1500);
        legacyPipeline.Dispose();
        check("", onLegacy > 0, $"{onLegacy}{StringCodec.Decode("eig9MC4zBRI=")}");

        // Writes the routing counters to the log as raw numbers; onOther, onEmpty and onLegacy
        // have no separators between them.
        log.AppendLine($"{StringCodec.Decode("ensuMisrCQ8FWUQkWw==")}{onA}{StringCodec.Decode("dnszKTY6EkwRBgoWCRVV")}{onOther}{onEmpty}{onLegacy}");
    }

    /// <summary>
    /// Polls cond every 20 ms until it is true or timeoutMs has passed; it does not report which
    /// happened, so callers must check the condition again afterwards.
    /// </summary>
    static void SpinWait(Func<bool> cond, int timeoutMs)
    {
        // 条件が成立するかタイムアウトするまで 20ms 刻みで待つ
        long until = Environment.TickCount64 + timeoutMs;
        while (Environment.TickCount64 < until && !cond())
            Thread.Sleep(20);
    }

    /// <summary>
    /// Makes a simulated sensor drop its connection and expects the state to go Running → Stopping
    /// → Running on a new transport object, then to Idle after StopProcessor.
    /// </summary>
    static void TestReconnect(System.Action<string, bool, string> check, StringBuilder log)
    {
        // シミュレータの切断を起こし、自動再接続で新しい接続に置き換わることを確認する
        var settings = new AppConfig { AutoReconnect = true };
        settings.Sensors.Clear();
        settings.Sensors.Add(new SensorConfig { Name = StringCodec.Decode("CA=="), SensorType = Alignment.Left });
        settings.Screens.Clear();
        settings.Screens.Add(new ScreenConfig { CenterX = 0, CenterY = 1850, WidthMm = 1800, HeightMm = 700, SensorIndices = { 0 } });
        settings.Detection.MaxRangeMm = 1950;
        settings.Output.RawOscEnabled = false;
        settings.Output.TouchEnabled = false;
        settings.Output.TuioEnabled = false;
        settings.Normalize();

        var pipeline = new TrackEngine(settings);
        pipeline.ProcessAsync(0, default).GetAwaiter().GetResult();
        var src = pipeline.GetProcessor(0);
        check("再接続 初回接続", src.GetState() == Status.Running, src.GetState().ToString());

        // The transport reference is kept so the test can later tell whether the reconnect created
        // a new object.
        var originalSrc = src.Transport;
        (src.Transport as SimulatedSensor)?.SimulateDrop("");
        // The state must already read Stopping right after SimulateDrop returns.
        check("", src.GetState() == Status.Stopping, src.GetState().ToString());
        // Waits up to 6 s for the reconnect.
        SpinWait(() => src.GetState() == Status.Running, 6000);
        check("再接続 生存時は接続ボタンが緑 Connecting", src.GetState() == Status.Running, src.GetState().ToString());
        // A reconnect that reused the old transport object would fail this check.
        check("再接続 生存確認 の後にリトライ 到着(新世代)", !object.ReferenceEquals(src.Transport, originalSrc), "");
        Thread.Sleep(300);
        // After a 300 ms pause, Result must be non-null, which shows that the new transport is
        // delivering data to the processor.
        check("再接続 フレーム取り直し (DataStream 再購読)", src.Result != null, "");

        // 停止後は Idle に戻る
        pipeline.StopProcessor(0);
        // 1.5 s after StopProcessor the state must be Idle, meaning auto-reconnect did not bring
        // the stopped processor back.
        Thread.Sleep(1500);
        check("再接続 [停止指示] の後に状態が 未 + 既定行先に戻る なし", src.GetState() == Status.Idle, src.GetState().ToString());
        pipeline.Dispose();
        log.AppendLine();
        log.AppendLine("再接続: 初回 Connecting / 生存時 緑維持+再作成 / [停止指示] 復活なし / [停止指示] 後 描画ゼロ / 生存確認で再作成しない");
    }

    /// <summary>
    /// Builds a minimal detection with its mean point and centroid both at (x, y), a diameter of 10
    /// and 3 points; the filter tests feed these to TrackManager.Update.
    /// </summary>
    internal static Cluster CreateDetection(double x, double y)
    {
        var c = new Cluster();
        c.MeanPoint = new Vec2(x, y);
        c.Centroid = new Vec2(x, y);
        c.Diameter = 10;
        c.PointCount = 3;
        return c;
    }
}
