using System.Collections.Generic;

namespace ScreenTimeLimit.Core;

/// <summary>
/// What the tray's "Check status" page shows. <see cref="DiagnosticsInfo"/> is the
/// same data as plain text — kept for the support export
/// — but <see cref="Build"/> turns it into the page's
/// two parts: the plain-language summary and the list of checks behind it.
/// Everything is derived from state already stored for the other screens and in the
/// diagnostics package: no collectors, no personal data.
/// </summary>
public sealed record DiagnosticsView(
    bool HasProblem,
    string Title,
    string Text,
    IReadOnlyList<DiagnosticsRow> Rows)
{
    /// <param name="state">null while the agent service can't be reached.</param>
    public static DiagnosticsView Build(Strings s, StateMessage? state, bool serviceReachable)
    {
        // State rows are shown only when the service answered. Otherwise they read "unknown"
        // rather than stale values.
        var hasState = serviceReachable && state is not null;

        // Row order is fixed, because Info reads service, internet, server and pairing by index
        // 0–3. Reordering breaks the export.
        var rows = new[]
        {
            new DiagnosticsRow(s.Get("diag.row.service"),
                serviceReachable ? s.Get("diag.value.running") : s.Get("diag.value.notRunning"),
                serviceReachable ? StatusTone.Positive : StatusTone.Negative),
            hasState ? InternetRow(s, state!) : Unknown(s, "diag.row.internet"),
            hasState ? ServerRow(s, state!) : Unknown(s, "diag.row.server"),
            hasState ? PairingRow(s, state!) : Unknown(s, "diag.row.pairing"),
        };

        // A down link, any stored error code, or a pairing not fully Paired, Connecting included,
        // counts as a problem.
        var problem = !serviceReachable
            || state is null || (UiRouter.NeedsAttention(state)
                || state.Server == LinkStatus.Down
                || state.Internet == LinkStatus.Down
                || state.LastErrorCode is not null
                || state.Pairing != PairingStatus.Paired);

        return problem
            ? new DiagnosticsView(true, s.Get("diag.title"),
                ProblemText(s, state, serviceReachable), rows)
            : new DiagnosticsView(false, s.Get("diag.ok.title"), s.Get("diag.ok.text"), rows);
    }

    /// <summary>The diagnostics as a support ticket: what the
    /// status window shows, plus the raw values (version, sync time) and the
    /// warnings it alerts on — the rows are display text, unparseable to a backoffice.</summary>
    public static DiagnosticsInfo Info(Strings s, StateMessage? state,
        DiagnosticsReportMessage? report, bool serviceReachable)
    {
        var view = Build(s, state, serviceReachable);
        var warnings = new List<string>();
        if (state?.LastErrorCode is not null)
        {
            warnings.Add(state.LastErrorCode);
        }
        // The NO_CONNECTION reason is added once, so it is not listed twice when it is also the
        // error code.
        if (state?.Reason == "NO_CONNECTION" && !warnings.Contains("NO_CONNECTION"))
        {
            warnings.Add("NO_CONNECTION");
        }
        // Without an agent report, the version is "unknown" and the OS version is taken from the
        // process building the report.
        return new DiagnosticsInfo(
            AgentVersion: report?.AgentVersion ?? "unknown",
            OsVersion: report?.OsVersion ?? Environment.OSVersion.VersionString,
            DeviceId: report?.DeviceId,
            Pairing: view.Rows[3].Value,
            Internet: view.Rows[1].Value,
            Server: view.Rows[2].Value,
            AgentService: view.Rows[0].Value,
            LastSyncAt: state?.LastSyncAt,
            ErrorCodes: warnings,
            LogLines: report?.LogLines ?? Array.Empty<string>());
    }

    public static string VersionText(Strings s, string version) => s.Get("diag.version", version);

    private static DiagnosticsRow Unknown(Strings s, string labelKey) =>
        new(s.Get(labelKey), s.Get("diag.value.unknown"), StatusTone.Neutral);

    private static DiagnosticsRow InternetRow(Strings s, StateMessage state) => state.Internet switch
    {
        LinkStatus.Ok => new DiagnosticsRow(s.Get("diag.row.internet"),
            s.Get("diag.value.available"), StatusTone.Positive),
        LinkStatus.Down => new DiagnosticsRow(s.Get("diag.row.internet"),
            s.Get("diag.value.notAvailable"), StatusTone.Negative),
        _ => Unknown(s, "diag.row.internet"),
    };

    /// <summary>
    /// An unknown server state reads "not checked", not "can't connect".
    /// </summary>
    private static DiagnosticsRow ServerRow(Strings s, StateMessage state) => state.Server switch
    {
        LinkStatus.Ok => new DiagnosticsRow(s.Get("diag.row.server"),
            s.Get("home.connected"), StatusTone.Positive),
        LinkStatus.Down => new DiagnosticsRow(s.Get("diag.row.server"),
            s.Get("diag.value.cantConnect"), StatusTone.Negative),
        _ => new DiagnosticsRow(s.Get("diag.row.server"),
            s.Get("diag.value.notChecked"), StatusTone.Neutral),
    };

    private static DiagnosticsRow PairingRow(Strings s, StateMessage state)
    {
        var label = s.Get("diag.row.pairing");
        // AuthRejected is checked only after the Unpaired and Connecting cases, so it changes the
        // paired row alone.
        return state.Pairing switch
        {
            PairingStatus.Unpaired =>
                new DiagnosticsRow(label, s.Get("diag.value.notLinked"), StatusTone.Negative),
            PairingStatus.Connecting =>
                new DiagnosticsRow(label, s.Get("diag.value.linking"), StatusTone.Neutral),
            // Paired with a last error means the cloud doesn't recognise the device anymore.
            _ when state.LastErrorCode == ErrorCodes.AuthRejected =>
                new DiagnosticsRow(label, s.Get("diag.value.relink"), StatusTone.Negative),
            _ => new DiagnosticsRow(label, s.Get("diag.value.linked"), StatusTone.Positive),
        };
    }

    /// <summary>
    /// First match wins: service down, AuthRejected, unpaired, then no internet. Anything else,
    /// including Connecting with working links, reads as server trouble.
    /// </summary>
    private static string ProblemText(Strings s, StateMessage? state, bool serviceReachable)
    {
        if (!serviceReachable || state is null)
        {
            return s.Get("diag.text.serviceDown");
        }
        if (state.LastErrorCode == ErrorCodes.AuthRejected)
        {
            return s.Get("diag.text.relink");
        }
        if (state.Pairing == PairingStatus.Unpaired)
        {
            return s.Get("diag.text.pairFailed");
        }
        if (state.LastErrorCode == ErrorCodes.NoInternet || state.Internet == LinkStatus.Down)
        {
            return s.Get("diag.text.noInternet");
        }
        return s.Get("diag.text.noServer");
    }
}
