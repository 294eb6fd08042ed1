/*
 * Exercises AppLockerService against the in-memory registry and service classes: service start and
 * stop, a round trip of applied rules, replacement and clearing, and the two error paths. HKLM's
 * SOFTWARE tree is deleted before each test, but the in-memory service statuses are static and
 * persist between tests.
 */
using Microsoft.Win32;
using PolicyEditor.Models;
using PolicyEditor.Services;
using Xunit;

namespace PolicyEditor.Tests;

public class AppLockerServiceTests
{
    private const string SrpV2 = @"SOFTWARE\Policies\Microsoft\Windows\SrpV2";
    private readonly AppLockerService _svc = new();

    public AppLockerServiceTests() =>
        Registry.LocalMachine.DeleteSubKeyTree("SOFTWARE", throwOnMissingSubKey: false);

    /// <summary>
    /// No Id or Action is set, so both come from the model's defaults.
    /// </summary>
    private static AppLockerRule PathRule() => new()
    {
        Name = "Program Files", Description = "説明", UserOrGroup = "Everyone",
        Collection = AppLockerCollection.Exe, Path = @"%PROGRAMFILES%\*"
    };

    [Fact]
    public void StartAndStop_ChangeTheServiceAndItsStartType()
    {
        const string serviceKey = @"SYSTEM\CurrentControlSet\Services\AppIDSvc";

        Assert.True(_svc.EnsureServiceRunning().Item1);
        Assert.True(_svc.IsServiceRunning());
        // The Start value is the numeric start mode: 2 after starting, 4 after disabling.
        Assert.Equal(2, Registry.LocalMachine.OpenSubKey(serviceKey)!.GetValue("Start"));
        // The second call must skip Start, which the in-memory service rejects for a running
        // service.
        Assert.True(_svc.EnsureServiceRunning().Item1);

        Assert.True(_svc.DisableService().Item1);
        Assert.False(_svc.IsServiceRunning());
        Assert.Equal(4, Registry.LocalMachine.OpenSubKey(serviceKey)!.GetValue("Start"));
    }

    [Fact]
    public void AppliedRules_LoadBackWithTheirFieldsSidsAndCollections()
    {
        var path = PathRule();
        var publisher = new AppLockerRule
        {
            Name = "署名済み", Action = AppLockerAction.Deny, UserOrGroup = "Administrators",
            RuleType = AppLockerRuleType.Publisher, Collection = AppLockerCollection.Msi,
            PublisherName = "O=CONTOSO", ProductName = "製品", BinaryName = "setup.msi", Version = "1.2.0.0"
        };

        Assert.True(_svc.ApplyRules([path, publisher], true, false, false, false).Item1);
        var (rules, err) = _svc.GetCurrentRules();

        Assert.Null(err);
        var p = rules.Single(r => r.Id == path.Id);
        // Allow is the model's default action, and UserOrGroup comes back as the SID made from
        // "Everyone", not as the name.
        Assert.Equal((path.Name, path.Description, AppLockerAction.Allow, "S-1-1-0", AppLockerRuleType.Path, AppLockerCollection.Exe, path.Path),
            (p.Name, p.Description, p.Action, p.UserOrGroup, p.RuleType, p.Collection, p.Path));
        var q = rules.Single(r => r.Id == publisher.Id);
        Assert.Equal((AppLockerAction.Deny, "S-1-5-32-544", AppLockerRuleType.Publisher, AppLockerCollection.Msi, "O=CONTOSO", "製品", "setup.msi", "1.2.0.0"),
            (q.Action, q.UserOrGroup, q.RuleType, q.Collection, q.PublisherName, q.ProductName, q.BinaryName, q.Version));
        // Script and Appx hold no rules yet still get a mode, and only Exe was enforced.
        foreach (var (collection, mode) in new[] { ("Exe", 1), ("Msi", 0), ("Script", 0), ("Appx", 0) })
            Assert.Equal(mode, Registry.LocalMachine.OpenSubKey($@"{SrpV2}\{collection}")!.GetValue("EnforcementMode"));
    }

    [Fact]
    public void Apply_ReplacesThePolicy_AndClearLeavesNoRules()
    {
        // The first apply's two rules must vanish when the second apply writes only one.
        _svc.ApplyRules([PathRule(), PathRule()], true, false, false, false);
        var kept = PathRule();
        _svc.ApplyRules([kept], true, false, false, false);
        Assert.Equal(kept.Id, Assert.Single(_svc.GetCurrentRules().Item1).Id);

        Assert.True(_svc.ClearPolicy().Item1);
        // A cleared policy has no key, which reads as no rules and no error.
        var (rules, err) = _svc.GetCurrentRules();
        Assert.Empty(rules);
        Assert.Null(err);
    }

    [Fact]
    public void AnUntranslatableUser_IsAnErrorNamingTheRule_WithNothingWritten()
    {
        var kept = PathRule();
        _svc.ApplyRules([kept], true, false, false, false);
        var bad = PathRule();
        bad.Name = "不明なユーザー";
        bad.UserOrGroup = "NoSuchGroup";

        // Even the valid first rule is not written, because every SID is resolved before the old
        // policy is deleted.
        var (ok, msg) = _svc.ApplyRules([PathRule(), bad], true, false, false, false);

        Assert.False(ok);
        Assert.Contains("不明なユーザー", msg);
        Assert.Equal(kept.Id, Assert.Single(_svc.GetCurrentRules().Item1).Id);
    }

    [Fact]
    public void AStoredHashRule_IsNamedInTheError_WhileTheOtherRulesLoad()
    {
        var path = PathRule();
        _svc.ApplyRules([path], true, false, false, false);
        // This rule parses as XML but has no model type, so the error names it by its Name
        // attribute.
        using (var key = Registry.LocalMachine.CreateSubKey($@"{SrpV2}\Script\hash-id"))
            key.SetValue("Value", "<FileHashRule Id=\"hash-id\" Name=\"ハッシュ規則\" Description=\"\" " +
                "UserOrGroupSid=\"S-1-1-0\" Action=\"Allow\"><Conditions><FileHashCondition/></Conditions></FileHashRule>",
                RegistryValueKind.String);
        // Unparseable XML yields no Name, so the error falls back to the subkey name.
        using (var key = Registry.LocalMachine.CreateSubKey($@"{SrpV2}\Msi\broken"))
            key.SetValue("Value", "<FilePathRule", RegistryValueKind.String);

        var (rules, err) = _svc.GetCurrentRules();

        Assert.Equal(path.Id, Assert.Single(rules).Id);
        Assert.Contains("ハッシュ規則", err);
        Assert.Contains("broken", err);
    }
}
