/*
 * Drives the MPC observation dialog inside Ui.Run. It first waits for the entry list to load. It
 * then enters a designation the service does not know and checks that the find button turns into
 * an enabled retry with the full error text. Finally it enters 433 and waits for the dialog to
 * close with OK. The downloaded text is handled as its caller handles it: written to a file,
 * prepared for import and read into objects, where one object with 30 observations is expected.
 */
using System.Text;
using System.Windows.Forms;
using FindOrbGui;
using Xunit;

namespace Tests;

/// <summary>MPC observations as the dialog and its caller get them, from the stand-in on 127.0.0.1.</summary>
public class MpcTests
{
    [Fact]
    public void Dialog_loads_the_lists_refuses_a_bad_designation_and_downloads_observations_into_objects() => Ui.Run(() =>
    {
        using var dialog = new MpcObservationDialog();
        dialog.Show();
        var controls = dialog.Controls.Cast<Control>().ToArray();
        var status = controls.OfType<ActivityStatus>().Single();
        var designation = controls.OfType<TextBox>().Single();
        var find = controls.OfType<Button>().Single(button => button.Text == "Find at MPC");
        Assert.True(Ui.Pump(() => status.Text.EndsWith("current entries. Select one to use its designation.")), status.Text);
        Assert.StartsWith("3 current entries", status.Text);

        designation.Text = "2099 ZZ99";
        find.PerformClick();
        Assert.True(Ui.Pump(() => find.Text == "Retry at MPC" && find.Enabled), status.Text);
        Assert.EndsWith("MPC get-obs: The remote service reported: not found. Current observations and ephemerides are retained. The requested resource is missing or has moved. Retry after checking the provider/data source.", status.Text);

        designation.Text = "433";
        find.PerformClick();
        Assert.True(Ui.Pump(() => dialog.DialogResult == DialogResult.OK), status.Text);
        // As the caller does (MainForm.DownloadMpcObservations): lines to a file, native import, objects.
        string path = Path.Combine(Directory.CreateDirectory(AppPaths.Home).FullName, "433.obs");
        // Carriage returns are stripped and empty lines dropped before writing, so the ASCII file
        // holds one observation per line.
        File.WriteAllLines(path, dialog.DownloadedObservations.Replace("\r", "").Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries), Encoding.ASCII);
        var objects = ObservationObjects.Read(ObservationImport.Prepare(path)!).Objects;
        Assert.Equal(30, Assert.Single(objects).Count);
    });
}
