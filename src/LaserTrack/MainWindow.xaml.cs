using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;

using Configuration;

using LaserTrack.Processing;
using LaserTrack.Ui;

namespace LaserTrack;

/// <summary>주 창: 센서 목록과 시작/정지/추가/편집/삭제, 설정, 창 옵션, 트레이, 로그와 상태 표시.</summary>
public partial class MainWindow : Window
{
    private readonly AppConfig _config = AppConfig.Load();
    private readonly TrackEngine _engine;
    private TrayIcon? _tray;
    private bool _exiting;
    private int _statusQueued;

    public MainWindow()
    {
        InitializeComponent();
        _engine = new TrackEngine(_config) { Monitor = new Debouncer(new LicenseManager()) };
        _engine.OnStatus += (message, isError) => Dispatcher.BeginInvoke(() => Log(message, isError));
        _engine.FrameReady += r =>
        {
            if (Interlocked.Exchange(ref _statusQueued, 1) == 0)
                Dispatcher.BeginInvoke(() => { _statusQueued = 0; ShowStatus(r); });
        };
        RefreshSensors();

        if (_config.StartMinimized) WindowState = WindowState.Minimized;
        Loaded += (_, __) =>
        {
            if (_config.Autoplay)
                for (int i = 0; i < _config.Sensors.Count; i++)
                    if (_config.Sensors[i].Enabled) StartSensor(i);
            if (WindowState == WindowState.Minimized && _config.MinimizeToTray) HideToTray();
        };
    }

    private int Selected => LstSensors.SelectedIndex;

    private async void StartSensor(int index)
    {
        try { await _engine.ProcessAsync(index, CancellationToken.None); }
        catch (Exception ex) { Log($"[{_config.Sensors[index].Name}] {ex.Message}", true); }
        RefreshSensors();
    }

    private void Start_Click(object s, RoutedEventArgs e) { if (Selected >= 0) StartSensor(Selected); }

    private void Stop_Click(object s, RoutedEventArgs e) { if (Selected >= 0) { _engine.StopProcessor(Selected); RefreshSensors(); } }

    private void Add_Click(object s, RoutedEventArgs e)
    {
        var sensor = new SensorConfig();
        int index = _engine.AddLaser(sensor);
        RefreshSensors();
        LstSensors.SelectedIndex = index;
        EditSensor(index);
    }

    private void Edit_Click(object s, RoutedEventArgs e) { if (Selected >= 0) EditSensor(Selected); }

    private void EditSensor(int index)
    {
        var sensor = _config.Sensors[index];
        new SensorEditDialog(sensor, sensor.Name, SaveProfile) { Owner = this }.ShowDialog();
        RefreshSensors();
    }

    private void Remove_Click(object s, RoutedEventArgs e)
    {
        if (Selected < 0) return;
        _engine.RemoveProcessor(Selected);
        SaveProfile();
        RefreshSensors();
    }

    /// <summary>설정 창: 각 설정 부분의 공개 bool·숫자·문자열 속성을 양방향 바인딩으로 채운다.</summary>
    private void Settings_Click(object s, RoutedEventArgs e)
    {
        var dialog = new SettingsDialog(Title) { Owner = this };
        foreach (object section in new object[] { _config, _config.Output, _config.Detection, _config.Tracker })
        {
            dialog.Host.Children.Add(new TextBlock { Text = section.GetType().Name, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 8, 0, 4) });
            foreach (PropertyInfo p in section.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                if (!p.CanRead || !p.CanWrite) continue;
                var binding = new Binding(p.Name) { Source = section, Mode = BindingMode.TwoWay };
                if (p.PropertyType == typeof(bool))
                {
                    var box = new CheckBox { Content = p.Name, Margin = new Thickness(0, 0, 0, 6) };
                    box.SetBinding(ToggleButton.IsCheckedProperty, binding);
                    dialog.Host.Children.Add(box);
                }
                else if (p.PropertyType == typeof(string) || p.PropertyType == typeof(int) || p.PropertyType == typeof(double))
                {
                    var text = new TextBox { Margin = new Thickness(0, 2, 0, 6) };
                    text.SetBinding(TextBox.TextProperty, binding);
                    dialog.Host.Children.Add(new TextBlock { Text = p.Name });
                    dialog.Host.Children.Add(text);
                }
            }
        }
        dialog.ShowDialog();
        _config.Normalize();
        _engine.ApplyOutputs();
        SaveProfile();
    }

    private void WindowOptions_Click(object s, RoutedEventArgs e)
        => new WindowOptionsDialog(_config, SaveProfile) { Owner = this }.ShowDialog();

    private void SaveProfile()
    {
        try { _config.Save(); }
        catch (Exception ex) { Log(ex.Message, true); }
    }

    private void RefreshSensors()
    {
        int selected = LstSensors.SelectedIndex;
        LstSensors.Items.Clear();
        for (int i = 0; i < _engine.ProcessorCount; i++)
            LstSensors.Items.Add($"{_config.Sensors[i].Name}  [{_engine.GetProcessor(i)?.GetState()}]");
        LstSensors.SelectedIndex = Math.Min(selected, LstSensors.Items.Count - 1);
    }

    private void ShowStatus(Recording r)
    {
        TxtStatus.Text = $"{r.Fps:0} fps  ·  {r.LiveCount} live  ·  {r.Tracks.Count} contacts";
        for (int i = 0; i < r.Frames.Count && i < LstSensors.Items.Count; i++)
        {
            if (LstSensors.Items[i] is string item && !item.EndsWith($"[{r.Frames[i].State}]"))
            {
                RefreshSensors();
                break;
            }
        }
    }

    private void Log(string message, bool isError)
    {
        TxtLog.AppendText($"{DateTime.Now:HH:mm:ss} {(isError ? "!" : " ")} {message}\n");
        TxtLog.ScrollToEnd();
    }

    private void HideToTray()
    {
        if (_tray == null)
        {
            _tray = new TrayIcon(this, Title);
            _tray.DoubleClicked += RestoreFromTray;
            _tray.RightClicked += () =>
            {
                var exit = new MenuItem { Header = "종료" };
                exit.Click += (_, __) => { _exiting = true; Close(); };
                var menu = new ContextMenu();
                menu.Items.Add(exit);
                menu.IsOpen = true;
            };
        }
        _tray.Show();
        Hide();
    }

    private void RestoreFromTray()
    {
        Show();
        WindowState = WindowState.Normal;
        Activate();
        _tray?.Hide();
    }

    protected override void OnStateChanged(EventArgs e)
    {
        base.OnStateChanged(e);
        if (WindowState == WindowState.Minimized && _config.MinimizeToTray && IsLoaded) HideToTray();
    }

    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        base.OnClosing(e);
        if (_config.CloseToTray && !_exiting)
        {
            e.Cancel = true;
            HideToTray();
        }
    }

    protected override void OnClosed(EventArgs e)
    {
        base.OnClosed(e);
        SaveProfile();
        _engine.Dispose();
        _tray?.Dispose();
    }
}
