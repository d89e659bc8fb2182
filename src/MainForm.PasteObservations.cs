/*
 * Refreshes the NEOCP / PCCP confirmation lists and merges pasted OBS80 / ADES text into the open
 * observation document, plus small records for named objects and object history. A paste writes
 * the text to its own file under the imports folder and snapshots it. It appends that snapshot to
 * any open document, re-reads the objects and restores the earlier selection, exclusions and sigma
 * overrides. It then carries the previous fit over unchanged. The flags confirmationRefreshing and
 * importPending block re-entry while an await is in flight, and each is cleared in a finally block
 * so a failure cannot leave it stuck.
 */
global using ConfirmationObject = FindOrbGui.MpcNamedObject;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Windows.Forms;
using WinDrawing = System.Drawing;
using WinForms = System.Windows.Forms;

namespace FindOrbGui;

internal sealed partial class MainForm : Form
{
    private async Task EnsureConfirmationEntriesAsync()
    {
        // A second refresh started while one is running returns at once; it does not wait for the
        // first to finish.
        if (confirmationRefreshing) return;
        confirmationRefreshing = true;
        using var progress = status.Work("Downloading current NEOCP / PCCP lists…");
        try
        {
            var entries = await MpcObservations.ListsAsync();
            // The form can be closed during the download, so controls are left untouched once it
            // is disposed.
            if (IsDisposed) return;
            confirmationEntries = entries;
            if (objectWindow?.ConfirmationMode == true)
            {
                objectWindow.SetConfirmations(entries);
                // Reselects the first selected object's key, or passes an empty string when
                // nothing is selected.
                objectWindow.SelectConfirmation(objectDocument?.SelectedObjects.FirstOrDefault()?.Key ?? "");
            }
            status.Text = $"NEOCP / PCCP: {entries.Length} current objects.";
        }
        catch (Exception error)
        {
            AppLog.Error("MPC-SIDEBAR", error);
            var failure = UserFailures.Record(error, "NEOCP / PCCP lists", "The previous list and observations are retained. Use Refresh NEOCP / PCCP to retry.");
            if (!IsDisposed)
            {
                status.Text = failure.Inline;
                // The placeholder replaces the list only when no earlier list exists, so a failed
                // refresh keeps previously downloaded entries visible.
                if (objectWindow?.ConfirmationMode == true && confirmationEntries.Length == 0)
                    objectWindow.SetConfirmations([], "NEOCP / PCCP\nUnavailable · Refresh to retry");
            }
        }
        finally { confirmationRefreshing = false; }
    }
    private async Task PromptPasteObservationsAsync(string text)
    {
        // The busy check returns before importPending is set, so that path has no flag to reset.
        if (importPending) return;
        if (isBusy)
        {
            status.Text = "Stop the current calculation before pasting observations. Clipboard and observations are retained.";
            return;
        }
        importPending = true;
        elementPrefetchDelay.Stop();
        var previousStatus = status.Text;
        using var progress = status.Work("Reading pasted OBS80 / ADES observations…");
        try
        {
            var importDirectory = Path.Combine(AppPaths.Home, "work", "imports");
            Directory.CreateDirectory(importDirectory);
            // The "N" GUID format gives 32 hex digits without hyphens, so each paste gets a new
            // file and never overwrites an earlier one.
            var raw = Path.Combine(importDirectory, "clipboard-" + Guid.NewGuid().ToString("N") + ".txt");
            await File.WriteAllTextAsync(raw, text, new UTF8Encoding(false));
            var snapshot = await Task.Run(() => MpcObservations.SnapshotSource(raw));
            // A null snapshot restores the previous status and leaves the document, selection and
            // fit untouched.
            if (snapshot is null)
            {
                status.Text = previousStatus;
                return;
            }
            var previouslySelected = objectDocument?.SelectedObjects.Select(o => o.Key)
                .ToHashSet(StringComparer.Ordinal) ?? [];
            // Exclusions and sigma overrides are copied here and re-applied after
            // ActivateWorkspaceObject, so the user's edits survive the switch to the merged
            // document.
            var retainedExclusions = excluded.ToArray();
            var retainedSigma = new Dictionary<string, double>(sigmaOverrides);
            // Captures the current workspace before the document is replaced, while ActiveObject
            // still points at the old object state.
            CaptureWorkspace();
            var previousState = ActiveObject;
            // With no open document, the pasted snapshot alone becomes the whole source.
            var combined = objectDocument is null
                ? snapshot
                : await Task.Run(() => objectDocument.Append(snapshot));
            var loaded = await Task.Run(() => ObservationObjects.Read(combined));
            var selected = loaded.Objects.Select((o, i) => (o, i))
                .Where(p => previouslySelected.Contains(p.o.Key)).Select(p => p.i).ToArray();
            // Example: with A and C previously selected and merged objects [A, B, C], selected is
            // [0, 2]; if no key matches, the first object is selected.
            if (selected.Length == 0) selected = [0];
            loaded.Select(selected);
            objectRevision++;
            requestedAutomaticView = null;
            objectDocument = loaded;
            currentFile = combined;
            sourceHash = FitSolutionCache.Hash(combined);
            originalSource = combined;
            ConfigureObjectWindow();
            ActivateWorkspaceObject();
            excluded.UnionWith(retainedExclusions);
            foreach (var item in retainedSigma) sigmaOverrides[item.Key] = item.Value;
            // Paste never changes the selected epoch. Retain the exact prior
            // result.
            if (previousState?.Fit is not null)
            {
                // Read again because ActiveObject now refers to the state for the merged
                // document, not previousState.
                var activeState = ActiveObject;
                if (activeState is not null)
                {
                    activeState.Fit = previousState.Fit;
                    activeState.FitOptions = previousState.FitOptions;
                    activeState.FitHash = previousState.FitHash;
                    activeState.AppliedInputHash = previousState.AppliedInputHash;
                    activeState.ProviderStamp = previousState.ProviderStamp;
                    // This label marks the carried-over fit as not reflecting the merged
                    // observations, since no fit is run here.
                    activeState.FitModel = "<observations changed>";
                    currentResult = activeState.Fit;
                    elements.Text = activeState.Fit.ClassicElements;
                }
            }
            ShowObservationView();
            // Passes the prior fit's rows, or null when there was no previous fit.
            FillPendingObservations(previousState?.Fit?.Rows);
            RecordActiveObject();
            QueueSessionSave();
            status.Text = "Pasted observations added · residuals marked — are not calculated. Full step applies the complete source.";
            AppLog.Write("PASTE-OBS", "complete_source=" + combined +
                "; selected_measurements=" + rows.Count +
                "; original source and companion records retained; no fit performed");
        }
        catch (Exception error)
        {
            AppLog.Error("PASTE-OBS", error);
            // Only the failure's inline text is shown; the document, results and pending flag are
            // left for the finally block.
            status.Text = UserFailures.Record(error, "Paste observations",
                "Previous observations and results are retained. Correct the OBS80/ADES text and paste again.").Inline;
        }
        finally { importPending = false; }
    }
}

// Observation object workspace
// ---------------------------------------------------------------------------
internal sealed record MpcNamedObject(string Designation, string Name, string Category)
{
    /// <summary>
    /// Formats as "(designation) name · category", with the category passed through UiText.T.
    /// </summary>
    public override string ToString() => $"({Designation}) {Name} · {UiText.T(Category)}";
}
internal sealed record ObjectHistoryEntry(string Key, string Name, DesktopSession Session);
internal sealed record ObjectHistoryDocument(
    ObjectHistoryEntry[] Entries, string[] Visits, int Cursor);
