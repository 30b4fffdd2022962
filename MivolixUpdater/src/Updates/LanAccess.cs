/*
 * Keeps one inbound Windows Firewall allow rule for the installed backend program on a chosen TCP
 * port, through the HNetCfg COM objects. Ensure looks the rule up by name and, when enabling,
 * gathers enabled inbound block rules for the same program that cover the port. If the rule
 * already matches and nothing blocks it, Ensure returns at once. Otherwise it requires
 * administrator rights and, under a file lease, creates or rewrites the rule, disables each block
 * rule, reads the rule back to verify it, and writes an audit entry. RefreshExisting replays the
 * saved host settings through Ensure, and every COM object taken is released in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;

namespace AlleRel.Updates
{
public static class LanAccess
{
    private const string Group = "AlleRel";

    /// <summary>
    /// Find, Configure and RuleMatches all use this derived name, so changing it orphans rules
    /// created under the old name.
    /// </summary>
    public static string Name(string root) { return HostStartup.Name(root) + "-LAN"; }

    public static object CreateRule(string root, string backend, int port, bool enabled)
    {
        // Only 1024 to 65535 is accepted, so port 80 is rejected before any COM object is created.
        if (port < 1024 || port > 65535) throw new ArgumentOutOfRangeException("port");
        dynamic rule = Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FWRule"));
        try
        {
            // On success the caller owns the returned COM object; on failure it is released here
            // so it does not leak.
            Configure(rule, root, backend, port, enabled);
            return rule;
        }
        catch
        {
            Release(rule);
            throw;
        }
    }

    private static void Configure(dynamic rule, string root, string backend, int port, bool enabled)
    {
        // Protocol 6 is TCP. Direction 1 is inbound; Action 1 is allow.
        rule.Enabled = false;
        rule.Name = Name(root);
        rule.Grouping = Group;
        rule.Description = "AlleRel: inbound TCP from any remote IP; " + LocalFiles.Root(root);
        rule.ApplicationName = LocalFiles.BackendPath(root, backend);
        rule.Protocol = 6;
        rule.LocalPorts = port.ToString(CultureInfo.InvariantCulture);
        rule.RemoteAddresses = "*";
        rule.Direction = 1;
        rule.Action = 1;
        // Every profile bit is set here, while RuleMatches only requires the lower three bits, so
        // a rule with fewer high bits still matches.
        rule.Profiles = int.MaxValue;
        rule.InterfaceTypes = "All";
        rule.EdgeTraversal = false;
        // The requested state is applied only after every field is written, because the rule was
        // disabled first and should not be active while half-configured.
        rule.Enabled = enabled;
    }

    public static bool RuleMatches(
        object instance, string root, string backend, int port, bool enabled)
    {
        dynamic rule = instance;
        // This checks each field Configure writes. ApplicationName and RemoteAddresses compare
        // case-insensitively, while Name and LocalPorts must match exactly.
        return (string)rule.Name == Name(root)
            && (string)rule.Grouping == Group
            && (bool)rule.Enabled == enabled
            && (int)rule.Protocol == 6
            && (int)rule.Direction == 1
            && (int)rule.Action == 1
            && ((int)rule.Profiles & 7) == 7
            && string.Equals((string)rule.ApplicationName,
                LocalFiles.BackendPath(root, backend), StringComparison.OrdinalIgnoreCase)
            && (string)rule.LocalPorts == port.ToString(CultureInfo.InvariantCulture)
            && string.Equals((string)rule.RemoteAddresses, "*", StringComparison.OrdinalIgnoreCase)
            && !(bool)rule.EdgeTraversal;
    }

    public static bool Conflicts(object instance, string executable, int port)
    {
        dynamic rule = instance;
        // A disabled block rule cannot block connections. Remote address is ignored.
        if (!(bool)rule.Enabled) return false;
        // Only inbound rules with action 0, the block rules, can conflict.
        if ((int)rule.Direction != 1 || (int)rule.Action != 0) return false;
        int protocol = rule.Protocol;
        if (protocol != 6 && protocol != 256) return false;
        bool sameProgram = string.Equals(
            (string)rule.ApplicationName, executable, StringComparison.OrdinalIgnoreCase);
        if (!sameProgram) return false;
        // A protocol 256 rule carries no port list here and is treated as covering every port.
        string ports = protocol == 256 ? "*" : (string)rule.LocalPorts;
        return IncludesPort(ports, port);
    }

    private static bool IncludesPort(string ports, int port)
    {
        // Null, empty or "*" count as all ports. For "80, 1000-2000" and port 1500, the first
        // entry fails and the second matches. Entries that don't parse are skipped.
        if (string.IsNullOrEmpty(ports) || ports == "*") return true;
        foreach (string entry in ports.Split(','))
        {
            var bounds = entry.Trim().Split('-');
            if (bounds.Length == 1 && Int32.TryParse(bounds[0], out int single) && single == port)
                return true;
            if (bounds.Length == 2 && Int32.TryParse(bounds[0], out int low) &&
                Int32.TryParse(bounds[1], out int high) && low <= port && port <= high) return true;
        }
        return false;
    }

    public static string Ensure(string root, int port, bool enabled, bool onlyIfPresent = false)
    {
        dynamic policy = null;
        dynamic rules = null, existing = null, rule = null, final = null;
        var releases = new List<object>();
        var suppressed = new List<string>();
        try
        {
            if (port < 1024 || port > 65535) throw new ArgumentOutOfRangeException("port");
            // FwPolicy2 is HNetCfg's local Windows Firewall policy manager.
            policy = Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FwPolicy2"));
            rules = policy.Rules;
            existing = Find(rules, Name(root));
            // With no rule and nothing to enable, Ensure returns without needing administrator
            // rights or touching the firewall.
            if (existing == null && (!enabled || onlyIfPresent))
                return "LAN: правило приложения отсутствует";
            string backend = LocalFiles.Installed(root).Backend;
            string executable = LocalFiles.BackendPath(root, backend);
            // Conflicting candidates stay alive in releases until the finally block, and all other
            // candidates are released at once.
            if (enabled)
                foreach (dynamic candidate in rules)
                {
                    bool kept = false;
                    try
                    {
                        if (Conflicts(candidate, executable, port))
                        {
                            releases.Add(candidate);
                            kept = true;
                        }
                    }
                    finally
                    {
                        if (!kept) Release(candidate);
                    }
                }
            // This early return needs both a matching rule and no conflicts, so a blocking rule
            // forces the rewrite path even when the allow rule is correct.
            if (existing != null && RuleMatches(existing, root, backend, port, enabled)
                && releases.Count == 0)
                return Result(port, enabled);
            HostStartup.RequireAdministrator();
            // A rule with this name but another grouping is treated as changed from outside and is
            // refused rather than overwritten.
            if (existing != null && (string)existing.Grouping != Group)
                throw new IOException("Правило " + Name(root) +
                    " изменено вне приложения; проверьте его в брандмауэре Windows");
            // Hold the firewall lease while the policy is changed.
            using (FileLease.Acquire(root, "firewall", 2000))
            {
            if (existing == null) { rule = CreateRule(root, backend, port, enabled); rules.Add(rule); }
            else Configure(existing, root, backend, port, enabled);
            // Conflicts is checked again under the lease because a rule may have changed since the
            // scan. Enabled is read back to confirm Windows applied the change.
            foreach (dynamic conflict in releases)
                if (Conflicts(conflict, executable, port))
                {
                    string releasedName = (string)conflict.Name;
                    try
                    {
                        conflict.Enabled = false;
                        if ((bool)conflict.Enabled)
                            throw new IOException("Windows не подтвердила отключение правила");
                        suppressed.Add(releasedName);
                    }
                    catch (Exception exception)
                    {
                        throw new IOException(
                            "Не удалось отключить входящую блокировку для бэкенда: " + releasedName, exception);
                    }
                }
            // The rule is fetched again by name, so a change the firewall silently dropped becomes
            // an IOException.
            final = Find(rules, Name(root));
            if (final == null || !RuleMatches(final, root, backend, port, enabled))
                throw new IOException("Брандмауэр Windows не подтвердил правило " + Name(root));
            }
            LocalFiles.Audit(root, "launcher", "network.firewall.configure", "success",
                new { enabled, port, program = executable, remote = "*", disabledProgramBlocks = suppressed });
            return Result(port, enabled);
        }
        catch (Exception exception)
        {
            // Every failure, including the port range check, leaves as an IOException whose
            // message embeds the inner one.
            throw new IOException("Не удалось настроить LAN-доступ в брандмауэре Windows: " + exception.Message, exception);
        }
        finally
        {
            // Candidates not kept were already released in the scan loop, so only kept conflicts
            // and the named objects are released here.
            foreach (object value in releases) Release(value);
            foreach (object value in new[] { final, rule, existing, rules, policy })
                Release(value);
        }
    }

    public static void RefreshExisting(string root)
    {
        try
        {
            var settings = LocalFiles.Read<HostSettings>(LocalFiles.In(root, "host-settings.json"));
            // Passing onlyIfPresent as true means a refresh never creates a rule, only updates an
            // existing one.
            Ensure(root, settings.Port, settings.Lan, true);
        }
        catch (Exception exception)
        {
            // Failures are audited instead of thrown, so a refresh never stops its caller.
            LocalFiles.Audit(root, "updater", "network.firewall.refresh",
                "error", new { error = exception.ToString() });
        }
    }

    private static string Result(int port, bool enabled)
    {
        return enabled
            ? "LAN: правило Windows Firewall настроено · TCP " + port + " · любые IP"
            : "LAN: правило приложения отключено";
    }

    private static dynamic Find(dynamic rules, string name)
    {
        // Item throws when the name is missing. Both FileNotFoundException and a COMException
        // whose low 16 bits are 2 map to null, and other errors propagate.
        try { return rules.Item(name); }
        catch (FileNotFoundException) { return null; }
        catch (COMException exception)
        {
            if ((exception.ErrorCode & 0xffff) == 2) return null;
            throw;
        }
    }

    private static void Release(object value)
    {
        // Null and non-COM values are ignored, so the finally block can pass in variables that
        // were never assigned.
        if (value != null && Marshal.IsComObject(value))
            Marshal.ReleaseComObject(value);
    }
}
}
