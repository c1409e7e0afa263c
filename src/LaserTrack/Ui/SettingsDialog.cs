using System.Windows;
using System.Windows.Controls;

namespace LaserTrack.Ui;

/// <summary>통합 설정 창. 내용물은 호출부에서 <see cref="Host"/> 스택에 채운다.</summary>
public partial class SettingsDialog : Window
{
    public SettingsDialog(string title)
    {
        InitializeComponent();
        Title = title;
    }

    public StackPanel Host => Panel;

    private void Close_Click(object s, RoutedEventArgs e) => Close();
}
