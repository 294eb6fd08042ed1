/*
 * Reads, writes and clears an AppLocker policy in the registry, and starts or stops the AppIDSvc
 * service that applies it. ApplyRules wipes the policy tree and writes each model rule as one XML
 * element under its collection's key. GetCurrentRules walks the same keys and parses the XML back,
 * so the two must agree on element and attribute names. The public methods catch their exceptions
 * and return a success flag with a message for the user.
 */
using System.Security.Principal;
using System.ServiceProcess;
using System.Xml.Linq;
using Microsoft.Win32;
using PolicyEditor.Models;

namespace PolicyEditor.Services;

/// <summary>
/// The policy is kept where group policy keeps AppLocker's: one key per collection under SrpV2,
/// each rule a subkey named by its Id whose "Value" holds the rule's XML.
/// </summary>
public class AppLockerService
{
    private const string ServiceName = "AppIDSvc";
    private const string ServiceKeyPath = @"SYSTEM\CurrentControlSet\Services\AppIDSvc";
    private const string PolicyKeyPath = @"SOFTWARE\Policies\Microsoft\Windows\SrpV2";
    /// <summary>
    /// Waiting longer than this throws, and the callers report that as a failed result.
    /// </summary>
    private static readonly TimeSpan ServiceTimeout = TimeSpan.FromSeconds(30);

    public bool IsServiceRunning()
    {
        // Any exception, such as one for a service that is not installed, reads as not running.
        try
        {
            using var sc = new ServiceController(ServiceName);
            return sc.Status == ServiceControllerStatus.Running;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// The service manager refuses to change the start type of this protected service, so the
    /// start type is set through its registry value.
    /// </summary>
    public (bool, string) EnsureServiceRunning()
    {
        try
        {
            // Automatic is set before the start because a disabled service cannot be started, and
            // it stays set even if the start then fails.
            SetServiceStart(ServiceStartMode.Automatic);
            using var sc = new ServiceController(ServiceName);
            // A running service is left alone, so repeated calls succeed.
            if (sc.Status != ServiceControllerStatus.Running)
            {
                sc.Start();
                sc.WaitForStatus(ServiceControllerStatus.Running, ServiceTimeout);
            }
            return (true, "AppIDSvc を開始しました。");
        }
        catch (Exception e)
        {
            return (false, "AppIDSvc を開始できませんでした: " + e.Message);
        }
    }

    public (bool, string) DisableService()
    {
        try
        {
            using (var sc = new ServiceController(ServiceName))
            {
                if (sc.Status != ServiceControllerStatus.Stopped)
                {
                    sc.Stop();
                    sc.WaitForStatus(ServiceControllerStatus.Stopped, ServiceTimeout);
                }
            }
            // Disabled is written only after the stop has finished, so a failed stop leaves the
            // start type as it was.
            SetServiceStart(ServiceStartMode.Disabled);
            return (true, "AppIDSvc を停止しました。");
        }
        catch (Exception e)
        {
            return (false, "AppIDSvc を停止できませんでした: " + e.Message);
        }
    }

    private static void SetServiceStart(ServiceStartMode start)
    {
        // CreateSubKey creates the service key if it is missing, and the enum's value is the
        // number written: Automatic as 2, Disabled as 4.
        using var key = Registry.LocalMachine.CreateSubKey(ServiceKeyPath);
        key.SetValue("Start", (int)start, RegistryValueKind.DWord);
    }

    /// <summary>
    /// A rule that the model cannot hold, or that cannot be read, is left out and named in the
    /// error text; the other rules are still returned.
    /// </summary>
    public (List<AppLockerRule>, string?) GetCurrentRules()
    {
        var rules = new List<AppLockerRule>();
        var errors = new List<string>();
        try
        {
            using var policy = Registry.LocalMachine.OpenSubKey(PolicyKeyPath);
            // No policy key means no rules and no error.
            if (policy is null) return (rules, null);
            foreach (var collection in Enum.GetValues<AppLockerCollection>())
            {
                using var key = policy.OpenSubKey(collection.ToString());
                foreach (var id in key?.GetSubKeyNames() ?? [])
                {
                    // The error names the rule by its subkey Id until the XML parses, then by its
                    // Name attribute. So unreadable XML is reported by Id and an unsupported rule
                    // type by name.
                    string name = id;
                    try
                    {
                        using var ruleKey = key!.OpenSubKey(id)!;
                        var xml = XElement.Parse((string)ruleKey.GetValue("Value")!);
                        name = xml.Attribute("Name")?.Value ?? id;
                        rules.Add(ReadRule(xml, collection));
                    }
                    catch (Exception e)
                    {
                        errors.Add($"ルール「{name}」: {e.Message}");
                    }
                }
            }
        }
        catch (Exception e)
        {
            // A failure outside a single rule ends the walk but keeps the rules read so far.
            errors.Add(e.Message);
        }
        return (rules, errors.Count == 0 ? null : string.Join(" / ", errors));
    }

    private static AppLockerRule ReadRule(XElement xml, AppLockerCollection collection)
    {
        // Only path and publisher rules map to the model; any other element, such as a hash rule,
        // throws.
        var ruleType = xml.Name.LocalName switch
        {
            "FilePathRule"      => AppLockerRuleType.Path,
            "FilePublisherRule" => AppLockerRuleType.Publisher,
            _ => throw new NotSupportedException($"{xml.Name.LocalName} には対応していません。")
        };
        // Only the first condition is read; a missing or empty Conditions element throws.
        var condition = xml.Element("Conditions")!.Elements().First();
        string Attr(XElement e, string name) => e.Attribute(name)?.Value ?? "";
        // A missing attribute reads as an empty string, so a path rule gets empty publisher fields
        // and, lacking a version range, a Version of "*". UserOrGroup gets the stored SID, not the
        // name it was written from. An absent or unknown Action makes Enum.Parse throw.
        return new AppLockerRule
        {
            Id            = Attr(xml, "Id"),
            Name          = Attr(xml, "Name"),
            Description   = Attr(xml, "Description"),
            Action        = Enum.Parse<AppLockerAction>(Attr(xml, "Action")),
            UserOrGroup   = Attr(xml, "UserOrGroupSid"),
            RuleType      = ruleType,
            Collection    = collection,
            Path          = Attr(condition, "Path"),
            PublisherName = Attr(condition, "PublisherName"),
            ProductName   = Attr(condition, "ProductName"),
            BinaryName    = Attr(condition, "BinaryName"),
            Version       = condition.Element("BinaryVersionRange")?.Attribute("LowSection")?.Value ?? "*"
        };
    }

    /// <summary>
    /// Replaces the whole policy with the list. The flags follow AppLockerCollection's order: a
    /// collection whose flag is true is enforced (EnforcementMode 1), the others are audited (0).
    /// </summary>
    public (bool, string) ApplyRules(List<AppLockerRule> rules, bool enforceExe, bool enforceMsi,
        bool enforceScript, bool enforceAppx)
    {
        // The array is indexed by each collection's integer value, so AppLockerCollection's
        // members must be 0 to 3 in this parameter order.
        bool[] enforce = [enforceExe, enforceMsi, enforceScript, enforceAppx];
        var values = new List<(AppLockerRule Rule, string Xml)>();
        // Every name becomes a SID before the registry is touched, so a single failure aborts the
        // call with the old policy intact.
        foreach (var rule in rules)
        {
            var sid = ToSid(rule.UserOrGroup);
            if (sid is null)
                return (false, $"ルール「{rule.Name}」のユーザー/グループ「{rule.UserOrGroup}」を SID に変換できません。");
            values.Add((rule, WriteRule(rule, sid).ToString(SaveOptions.DisableFormatting)));
        }

        try
        {
            // The whole old policy, rules and modes alike, is removed, so the list replaces it
            // rather than adding to it; a missing tree is no error.
            Registry.LocalMachine.DeleteSubKeyTree(PolicyKeyPath, throwOnMissingSubKey: false);
            foreach (var collection in Enum.GetValues<AppLockerCollection>())
            {
                using var key = Registry.LocalMachine.CreateSubKey($@"{PolicyKeyPath}\{collection}");
                // Every collection gets a mode, even one without rules: flags (true, false, false,
                // false) give Exe 1 and the other three 0.
                key.SetValue("EnforcementMode", enforce[(int)collection] ? 1 : 0, RegistryValueKind.DWord);
                key.SetValue("AllowWindows", 0, RegistryValueKind.DWord);
                foreach (var (rule, xml) in values.Where(v => v.Rule.Collection == collection))
                {
                    // Rules sharing an Id in one collection share this subkey, and the later
                    // rule's XML wins.
                    using var ruleKey = key.CreateSubKey(rule.Id);
                    ruleKey.SetValue("Value", xml, RegistryValueKind.String);
                }
            }
        }
        catch (Exception e)
        {
            return (false, "ポリシーを書き込めませんでした: " + e.Message);
        }
        return (true, $"ポリシーを適用しました ({rules.Count} 件)");
    }

    /// <summary>
    /// Any type other than Publisher is written as a path rule. A publisher rule's version range
    /// runs from Version to "*" and is read back through LowSection. Action is written by its enum
    /// name, the form Enum.Parse reads.
    /// </summary>
    private static XElement WriteRule(AppLockerRule rule, string sid) => new(
        rule.RuleType == AppLockerRuleType.Publisher ? "FilePublisherRule" : "FilePathRule",
        new XAttribute("Id", rule.Id),
        new XAttribute("Name", rule.Name),
        new XAttribute("Description", rule.Description),
        new XAttribute("UserOrGroupSid", sid),
        new XAttribute("Action", rule.Action),
        new XElement("Conditions", rule.RuleType == AppLockerRuleType.Publisher
            ? new XElement("FilePublisherCondition",
                new XAttribute("PublisherName", rule.PublisherName),
                new XAttribute("ProductName", rule.ProductName),
                new XAttribute("BinaryName", rule.BinaryName),
                new XElement("BinaryVersionRange",
                    new XAttribute("LowSection", rule.Version),
                    new XAttribute("HighSection", "*")))
            : new XElement("FilePathCondition", new XAttribute("Path", rule.Path))));

    /// <summary>
    /// "Everyone" and "Administrators" are the names that the model's default and the default
    /// rules use; another name is translated, and null means it could not be.
    /// </summary>
    private static string? ToSid(string userOrGroup)
    {
        // Anything starting with "S-1-" is taken as a SID without further checks.
        if (userOrGroup.StartsWith("S-1-", StringComparison.Ordinal)) return userOrGroup;
        // Only exact, case-sensitive matches are caught here; other spellings go through
        // translation.
        if (userOrGroup == "Everyone") return "S-1-1-0";
        if (userOrGroup == "Administrators") return "S-1-5-32-544";
        try
        {
            return new NTAccount(userOrGroup).Translate(typeof(SecurityIdentifier)).Value;
        }
        catch (SystemException)
        {
            return null;
        }
    }

    public (bool, string) ClearPolicy()
    {
        try
        {
            // A policy that is already absent counts as cleared.
            Registry.LocalMachine.DeleteSubKeyTree(PolicyKeyPath, throwOnMissingSubKey: false);
            return (true, "ポリシーをクリアしました。");
        }
        catch (Exception e)
        {
            return (false, "ポリシーをクリアできませんでした: " + e.Message);
        }
    }
}
