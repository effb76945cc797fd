using System;
using System.Windows;
using InsightAiOffice.App.Licensing;
using InsightAiOffice.App.ViewModels;
using InsightAiOffice.App.Views;
using InsightCommon.License;
using Microsoft.Extensions.DependencyInjection;

namespace InsightAiOffice.App;

/// <summary>
/// 起動：サービス構成 → ライセンス／試用ゲート初期化 → メインウィンドウ。
/// </summary>
public partial class App : Application
{
    /// <summary>
    /// Null until OnStartup assigns it, so nothing may resolve services before startup runs.
    /// </summary>
    public static IServiceProvider Services { get; private set; } = null!;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        Services = ServiceConfiguration.ConfigureServices();
        // The container must exist before the gate is initialised and before MainViewModel is
        // resolved.
        EntitlementGate.Init(Services.GetRequiredService<InsightLicenseManager>());

        var window = new MainWindow { DataContext = Services.GetRequiredService<MainViewModel>() };
        MainWindow = window;
        window.Show();
    }
}
