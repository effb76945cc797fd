using System.Text.Json;
using InsightAiOffice.App.Licensing;
using InsightAiOffice.Core.Services;
using InsightCommon.AI;
using InsightCommon.License;

namespace InsightAiOffice.Tests;

public class SharedServiceTests
{
    [Fact]
    public void PromptPresets_ListBuiltInsThenOwn_AddDeleteAndPersist()
    {
        // Built-ins are supplied by the caller on each construction, not read from storage.
        IReadOnlyList<PromptEntry> BuiltIns() => [new PromptEntry("builtin_summary", "要約", "要約して", "文書", DateTime.MinValue)];
        IPromptService prompts = new PromptPresetService("PRMT", BuiltIns);

        prompts.AddPrompt("翻訳", "英訳して", "自分用");
        var added = prompts.GetPrompts()[1];
        // Built-ins are listed first, followed by user prompts in the order they were added.
        Assert.Equal(["builtin_summary", added.Id], prompts.GetPrompts().Select(p => p.Id));
        // User prompts get ids prefixed "user_". They are stored under "PRMT", and a new instance
        // reads them back.
        Assert.StartsWith("user_", added.Id);
        Assert.True(added.CreatedAt > DateTime.Now.AddMinutes(-1));

        IPromptService reopened = new PromptPresetService("PRMT", BuiltIns);
        Assert.Equal("英訳して", reopened.GetPrompts()[1].Content);
        // Deleting a built-in id has no effect; only the user prompt is removed.
        reopened.DeletePrompt("builtin_summary");
        reopened.DeletePrompt(added.Id);
        Assert.Equal(["builtin_summary"], new PromptPresetService("PRMT", BuiltIns).GetPrompts().Select(p => p.Id));
    }

    [Fact]
    public void TrialGate_FirstRunIsEntitled_ExpiredOrDamagedTrialRefuses_FutureStartAddsNoDays()
    {
        var license = new InsightLicenseManager("TRIAL", "Trial Test");
        // With no trial file yet, Init starts a 30-day trial and creates the folder the file is
        // later written to.
        EntitlementGate.Init(license);
        Assert.True(EntitlementGate.IsEntitled);
        Assert.Equal(30, EntitlementGate.TrialDaysLeft);
        Assert.False(EntitlementGate.IsPaidActive);
        Assert.True(EntitlementGate.RequireEntitled("compare_export"));

        // On Linux, LocalApplicationData follows XDG_DATA_HOME, so this path is inside the temp
        // folder TestEnvironment chose.
        var trialFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "JalneDor", "TRIAL", "trial.json");
        // A start 31 days ago is one day past the 30-day trial.
        File.WriteAllText(trialFile, JsonSerializer.Serialize(DateTime.Today.AddDays(-31)));
        EntitlementGate.Init(license);
        var asked = new List<string>();
        // The gate is static, so the handler is removed in finally to keep it from outliving this
        // test.
        EntitlementGate.UpgradeRequested += asked.Add;
        try
        {
            Assert.False(EntitlementGate.IsTrialActive);
            Assert.Equal(0, EntitlementGate.TrialDaysLeft);
            // A refused feature raises UpgradeRequested once, carrying its key.
            Assert.False(EntitlementGate.RequireEntitled("pdf_ocr"));
            Assert.Equal(["pdf_ocr"], asked);
        }
        finally { EntitlementGate.UpgradeRequested -= asked.Add; }

        File.WriteAllText(trialFile, "{damaged");  // a damaged file does not start a new trial
        EntitlementGate.Init(license);
        Assert.False(EntitlementGate.IsEntitled);
        // A start date in the future still gives 30 days, not more.
        File.WriteAllText(trialFile, JsonSerializer.Serialize(DateTime.Today.AddYears(1)));
        EntitlementGate.Init(license);
        Assert.Equal(30, EntitlementGate.TrialDaysLeft);
    }
}
