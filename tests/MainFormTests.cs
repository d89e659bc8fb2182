/*
 * Opens MainForm on the sample file, waits for its fit and checks what the window shows. Open
 * waits through Ui.Pump until the private currentResult field is set and the status mentions RMS,
 * and the status text becomes the failure message otherwise. One test checks rows, list items,
 * elements and status, and the other runs an ephemeris for a chosen station.
 */
using System.Reflection;
using System.Windows.Forms;
using FindOrbGui;
using Xunit;

namespace Tests;

/// <summary>The main window created as Program.Main does, opened on the sample observations and driven.</summary>
public class MainFormTests
{
    static readonly string Observations = Path.Combine(AppContext.BaseDirectory, "data", "K24T01X.obs");

    static T Field<T>(MainForm form, string name) => (T)typeof(MainForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(form)!;

    /// <summary>Shows the window on the sample file and waits for its fit.</summary>
    static MainForm Open()
    {
        var form = new MainForm(Observations);
        form.Show();
        Assert.True(Ui.Pump(() => Field<CalculationResult?>(form, "currentResult") is not null && Field<ActivityStatus>(form, "status").Text.Contains("RMS")),
            Field<ActivityStatus>(form, "status").Text);
        return form;
    }

    [Fact]
    public void Open_fits_and_shows_residuals_elements_and_rms() => Ui.Run(() =>
    {
        using var form = Open();
        var result = Field<CalculationResult>(form, "currentResult");
        Assert.Equal(30, Field<List<ObservationRow>>(form, "rows").Count);
        Assert.Equal(30, Field<ObservationList>(form, "observations").Items.Count);
        Assert.Contains("Orbital elements: 2024 TX1", Field<RichTextBox>(form, "elements").Text);
        Assert.Equal("Current fitted orbit · 30 observations · 30 used · RMS " + ResidualLineFormat.Angle(result.Rms, false, UnitMode.Automatic), Field<ActivityStatus>(form, "status").Text);
    });

    [Fact]
    public void Ephemeris_runs_for_the_chosen_station() => Ui.Run(() =>
    {
        using var form = Open();
        Field<TextBox>(form, "ephemStation").Text = "568";
        var text = Field<TextBox>(form, "ephemerisText");
        // The ephemeris text is cleared first, so old output cannot satisfy the check.
        text.Text = "";
        // RunEphemeris is private and its task is not awaited. The test instead pumps until the
        // text names the station in brackets.
        _ = (Task)typeof(MainForm).GetMethod("RunEphemeris", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(form, null)!;
        Assert.True(Ui.Pump(() => text.Text.Contains("(568)")), text.Text);
    });
}
