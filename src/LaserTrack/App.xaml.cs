using System.Windows;

using Configuration;

namespace LaserTrack;

/// <summary>시작점: --selftest 는 자체 점검 후 실패 수로 종료, 그 밖의 인수는 프로필 이름 또는 경로.</summary>
public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        if (e.Args.Contains("--selftest"))
        {
            Shutdown(SelfTest.Run());
            return;
        }
        if (e.Args.Length > 0) AppConfig.ConfigPath = AppConfig.ResolvePath(e.Args[0]);
        MainWindow = new MainWindow();
        MainWindow.Show();
    }
}
