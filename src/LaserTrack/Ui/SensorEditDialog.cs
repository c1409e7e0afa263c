/*
 * Edits one SensorConfig live. The constructor fills the controls from the config while _loading
 * is set, then wires every text box, combo and checkbox to Commit. Commit writes all fields back
 * and calls the onChanged callback. Input that is invalid or out of range leaves the previous
 * config value in place instead of failing. Picking a model can switch the source combo, and the
 * source index decides which connection panel is visible. Because edits are written immediately,
 * Cancel does not undo them; only Result tells OK apart.
 */
using System;
using System.Windows;
using System.Windows.Controls;

using Configuration;

using Devices;

namespace LaserTrack.Ui;

/// <summary>실시간 센서 설정 편집(프리셋 셀렉터 + 세부 입력). 변경 즉시 Commit.</summary>
public partial class SensorEditDialog : Window
{
    private readonly SensorConfig _cfg;
    private readonly Action _onChanged;
    /// <summary>
    /// True during construction so that Commit ignores any change event raised while the controls
    /// are still being filled from the config.
    /// </summary>
    private bool _loading;
    public bool Result { get; private set; }

    public SensorEditDialog(SensorConfig cfg, string title, Action onChanged)
    {
        InitializeComponent();
        _cfg = cfg; _onChanged = onChanged;
        Title = title;
        _loading = true;

        // Item positions double as SensorType values: index 1 is treated as Ethernet and index 2
        // as serial, and Commit casts the selected index straight back to the enum.
        CmbSource.Items.Add(StringCodec.Decode("CTIxKDI+FA4Q")); CmbSource.Items.Add(StringCodec.Decode("")); CmbSource.Items.Add(StringCodec.Decode(""));
        foreach (var p in SensorPresets.All) CmbModel.Items.Add(p.GetName());
        RefreshCom();

        TxtName.Text = cfg.Name;
        CmbSource.SelectedIndex = (int)cfg.SensorType;
        SelectModel(cfg.ModelPreset);
        TxtHost.Text = cfg.Host; TxtPort.Text = cfg.TcpPort.ToString();
        // A saved port that is not currently enumerated is still added, so the saved selection
        // survives instead of being dropped.
        if (cfg.ComPort.Length > 0 && !CmbCom.Items.Contains(cfg.ComPort)) CmbCom.Items.Add(cfg.ComPort);
        CmbCom.SelectedItem = cfg.ComPort; TxtBaud.Text = cfg.Baud.ToString();
        ChkScip.IsChecked = cfg.SendScip2Switch;
        TxtPosX.Text = cfg.PosX.ToString(StringCodec.Decode("ag=="), Inv);
        TxtPosY.Text = cfg.PosY.ToString(StringCodec.Decode("ag=="), Inv);
        TxtRot.Text = cfg.RotationDeg.ToString(StringCodec.Decode(""), Inv);
        ChkMirror.IsChecked = cfg.Mirror;
        ChkBilateral.IsChecked = cfg.BilateralFilter;
        TxtDeviation.Text = cfg.MaxTouchDeviationMm.ToString(StringCodec.Decode("ag=="), Inv);
        TxtSegments.Text = cfg.MinTouchSegments.ToString();
        TxtTouchAge.Text = cfg.MinTouchAge.ToString();
        UpdatePanels();

        // Every keystroke commits, so partly typed numbers reach Commit; its parse-or-keep rules
        // hold the last valid value until the text parses again.
        foreach (var tb in new[] { TxtName, TxtHost, TxtPort, TxtBaud, TxtPosX, TxtPosY, TxtRot,
                                   TxtDeviation, TxtSegments, TxtTouchAge })
            tb.TextChanged += (_, __) => Commit();
        // A model chosen by the user first aligns the source combo with the model, then commits.
        CmbModel.SelectionChanged += (_, __) => { if (!_loading) SyncSourceToModel(); Commit(); };
        CmbCom.SelectionChanged += (_, __) => Commit();
        ChkScip.Checked += (_, __) => Commit(); ChkScip.Unchecked += (_, __) => Commit();
        ChkMirror.Checked += (_, __) => Commit(); ChkMirror.Unchecked += (_, __) => Commit();
        ChkBilateral.Checked += (_, __) => Commit(); ChkBilateral.Unchecked += (_, __) => Commit();
        _loading = false;
    }

    private static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;

    private const int SourceEthernet = 1;
    private const int SourceSerial = 2;

    /// <summary>
    /// Rebuilds the list from the ports currently enumerated but keeps the current selection even
    /// if that port has gone. With no prior selection the first port is chosen, and with no ports
    /// nothing is selected.
    /// </summary>
    private void RefreshCom()
    {
        string? cur = CmbCom.SelectedItem as string;
        CmbCom.Items.Clear();
        foreach (string n in SerialTransport.GetPortNames()) CmbCom.Items.Add(n);
        if (cur != null && !CmbCom.Items.Contains(cur)) CmbCom.Items.Add(cur);
        if (cur != null) CmbCom.SelectedItem = cur;
        else if (CmbCom.Items.Count > 0) CmbCom.SelectedIndex = 0;
    }

    /// <summary>
    /// Selects the model whose display name equals name exactly; an unknown or empty name falls
    /// back to the first preset.
    /// </summary>
    private void SelectModel(string name)
    {
        foreach (var it in CmbModel.Items)
            if ((string)it == name) { CmbModel.SelectedItem = it; return; }
        if (CmbModel.Items.Count > 0) CmbModel.SelectedIndex = 0;
    }

    private void CmbSource_Changed(object s, SelectionChangedEventArgs e) { UpdatePanels(); Commit(); }
    private void BtnRefreshCom_Click(object s, RoutedEventArgs e) => RefreshCom();

    /// <summary>
    /// Leaves source index 0 untouched. Otherwise, a model name containing the first decoded marker
    /// selects Ethernet, one containing the second selects serial, and a name with neither leaves
    /// the source as it is.
    /// </summary>
    private void SyncSourceToModel()
    {
        if (CmbSource.SelectedIndex == 0) return;
        string? m = CmbModel.SelectedItem as string;
        if (m == null) return;
        int want = m.Contains(StringCodec.Decode("Hy80OCwxBRU=")) ? SourceEthernet
                 : m.Contains(StringCodec.Decode("Dwge"))         ? SourceSerial : -1;
        if (want >= 0 && CmbSource.SelectedIndex != want) CmbSource.SelectedIndex = want;
    }

    private void UpdatePanels()
    {
        // No selection (-1) is clamped to 0, which hides both connection panels.
        int src = Math.Max(0, CmbSource.SelectedIndex);
        PanelEth.Visibility = src == SourceEthernet ? Visibility.Visible : Visibility.Collapsed;
        PanelSerial.Visibility = src == SourceSerial ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Parses with invariant culture so the text is read the same way under every locale. Empty or
    /// unparsable text returns the fallback; for example, "abc" with fb 12.5 yields 12.5.
    /// </summary>
    private static double D(TextBox t, double fb) => double.TryParse(t.Text, System.Globalization.NumberStyles.Any, Inv, out double x) ? x : fb;

    /// <summary>
    /// Copies every control into the config, then notifies. Guarded fields keep their old value on
    /// bad input: the port must be 1 to 65535, baud above 0, segments at least 1 and touch age at
    /// least 0. The host is always taken as typed, trimmed.
    /// </summary>
    private void Commit()
    {
        if (_loading) return;
        // A blank name is skipped, so clearing the box does not wipe the stored name.
        if (!string.IsNullOrWhiteSpace(TxtName.Text)) _cfg.Name = TxtName.Text.Trim();
        _cfg.SensorType = (Alignment)Math.Max(0, CmbSource.SelectedIndex);
        if (CmbModel.SelectedItem is string m) _cfg.ModelPreset = m;
        _cfg.Host = TxtHost.Text.Trim();
        if (int.TryParse(TxtPort.Text, out int port) && port > 0 && port <= 65535) _cfg.TcpPort = port;
        if (CmbCom.SelectedItem is string com) _cfg.ComPort = com;
        if (int.TryParse(TxtBaud.Text, out int baud) && baud > 0) _cfg.Baud = baud;
        _cfg.SendScip2Switch = ChkScip.IsChecked == true;
        _cfg.PosX = D(TxtPosX, _cfg.PosX);
        _cfg.PosY = D(TxtPosY, _cfg.PosY);
        _cfg.RotationDeg = D(TxtRot, _cfg.RotationDeg);
        _cfg.Mirror = ChkMirror.IsChecked == true;
        _cfg.BilateralFilter = ChkBilateral.IsChecked == true;
        // Deviation is clamped to at least 1 mm: entering 0.3 stores 1.0, while unparsable text
        // keeps the old value.
        _cfg.MaxTouchDeviationMm = Math.Max(1.0, D(TxtDeviation, _cfg.MaxTouchDeviationMm));
        if (int.TryParse(TxtSegments.Text, out int sg) && sg >= 1) _cfg.MinTouchSegments = sg;
        if (int.TryParse(TxtTouchAge.Text, out int ta) && ta >= 0) _cfg.MinTouchAge = ta;
        // Runs on every commit, even when no value actually changed.
        _onChanged();
    }

    /// <summary>
    /// Goes through the text boxes, so each assignment raises TextChanged and commits the position
    /// like a user edit.
    /// </summary>
    public void SetWorldPos(double x, double y)
    { TxtPosX.Text = x.ToString(StringCodec.Decode("ag=="), Inv); TxtPosY.Text = y.ToString(StringCodec.Decode("ag=="), Inv); }

    /// <summary>
    /// Each assignment that changes a box's text triggers its own Commit and callback.
    /// </summary>
    private void ResetPos_Click(object s, RoutedEventArgs e)
    { TxtPosX.Text = StringCodec.Decode("ag=="); TxtPosY.Text = StringCodec.Decode("ag=="); TxtRot.Text = StringCodec.Decode("ag=="); }

    /// <summary>
    /// Result only records that OK was used; the edits were already committed.
    /// </summary>
    private void Ok_Click(object s, RoutedEventArgs e) { Result = true; Close(); }
    private void Cancel_Click(object s, RoutedEventArgs e) => Close();
}
