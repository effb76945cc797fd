/*
 * Builds the application's dependency-injection container: licensing, prompt presets and recent
 * files are singletons bound to the "IAOF" product code, five format-specific diff services share
 * one interface alongside a resolver, and the two view models are transient, each drawing its
 * dependency from the singletons above.
 */
using Microsoft.Extensions.DependencyInjection;
using System;
using InsightCommon.License;
using InsightCommon.AI;
using InsightAiOffice.App.ViewModels;
using InsightAiOffice.App.Helpers;
using InsightAiOffice.Core.Services.Compare;

namespace InsightAiOffice.App;

public static class ServiceConfiguration
{
    public static IServiceProvider ConfigureServices()
    {
        var services = new ServiceCollection();

        // Licensing
        services.AddSingleton<InsightLicenseManager>(_ => new InsightLicenseManager("IAOF", "Insight Office"));

        // Prompt preset service (IAOF-specific built-in presets)
        services.AddSingleton(_ => new PromptPresetService("IAOF", BuiltInPresets.GetAll));

        // Recent files persistence
        services.AddSingleton(_ => new RecentFilesService("IAOF"));

        // Diff services — 形式ごとの差分比較サービス群
        services.AddSingleton<IDocumentDiffService, TextDiffService>();
        // All five registrations of IDocumentDiffService are kept; a consumer requesting
        // IEnumerable<IDocumentDiffService> receives every one in registration order, while a
        // single resolve returns the last, PdfDiffService.
        services.AddSingleton<IDocumentDiffService, WordDiffService>();
        services.AddSingleton<IDocumentDiffService, ExcelDiffService>();
        services.AddSingleton<IDocumentDiffService, PptxDiffService>();
        services.AddSingleton<IDocumentDiffService, PdfDiffService>();
        services.AddSingleton<DiffServiceResolver>();

        // ViewModels
        services.AddTransient(sp => new MainViewModel(sp.GetRequiredService<InsightLicenseManager>()));
        // Transient, so each resolve yields a fresh view model sharing the single
        // DiffServiceResolver.
        services.AddTransient(sp => new CompareViewModel(sp.GetRequiredService<DiffServiceResolver>()));

        return services.BuildServiceProvider();
    }
}
