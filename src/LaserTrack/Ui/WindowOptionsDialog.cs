/*
 * Shows five window and startup options of an AppConfig and writes them back on each change,
 * followed by the changed callback. _loading keeps the initial checkbox assignments from
 * triggering that write-back.
 */
using System;
using System.Windows;
using System.Windows.Controls;

using Configuration;

namespace LaserTrack.Ui;

/// <summary>창(트레이/윈도우) 옵션. 체크 즉시 설정에 반영.</summary>
public partial class WindowOptionsDialog : Window
{
    private readonly AppConfig _cfg;
    private readonly Action _changed;
    private bool _loading;

    public WindowOptionsDialog(AppConfig cfg, Action changed)
    {
        InitializeComponent();
        _cfg = cfg;
        _changed = changed;
        _loading = true;
        ChkMinTray.IsChecked = cfg.MinimizeToTray;
        ChkCloseTray.IsChecked = cfg.CloseToTray;
        ChkStartMin.IsChecked = cfg.StartMinimized;
        ChkAutoplay.IsChecked = cfg.Autoplay;
        ChkAutoReconnect.IsChecked = cfg.AutoReconnect;
        _loading = false;
    }

    /// <summary>
    /// Rewrites all five options from the checkboxes at once, so toggling one also re-stores the
    /// current state of the others.
    /// </summary>
    private void Changed(object s, RoutedEventArgs e)
    {
        if (_loading) return;
        _cfg.MinimizeToTray = ChkMinTray.IsChecked == true;
        _cfg.CloseToTray = ChkCloseTray.IsChecked == true;
        _cfg.StartMinimized = ChkStartMin.IsChecked == true;
        _cfg.Autoplay = ChkAutoplay.IsChecked == true;
        _cfg.AutoReconnect = ChkAutoReconnect.IsChecked == true;
        _changed();
    }

    private void Close_Click(object s, RoutedEventArgs e) => Close();
}
