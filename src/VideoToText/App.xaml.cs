using System.Windows;

namespace VideoToText;

/// <summary>程序入口：启动后打开 MainWindow（见 App.xaml 的 StartupUri）。</summary>
public partial class App : Application
{
}
