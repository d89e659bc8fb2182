/*
 * Holds the saved view state of one object: its fit and ephemeris results with the options and
 * hashes kept beside them, the series, element-range and encounter settings, exclusions, per-row
 * sigmas and the table's selection and sort. System.Text.Json serializes it, except for the one
 * property marked to be ignored. SavedControl pairs a control kind with its value as text.
 */
using System.Text.Json.Serialization;

namespace FindOrbGui;

/// <summary>
/// Record equality compares Excluded, Sigmas and SelectedRows by reference, so two states with
/// equal contents in fresh collections are not equal.
/// </summary>
internal sealed record ObjectViewState
{
    public string Key { get; init; } = "";
    public CalculationResult? Fit { get; set; }
    public CalculationOptions? FitOptions { get; set; }
    public string FitModel { get; set; } = "";
    public string ProviderStamp { get; set; } = "";
    public string FitHash { get; set; } = "";
    public string AppliedInputHash { get; set; } = "";
    public CalculationResult? Ephemeris { get; set; }
    public CalculationOptions? EphemerisOptions { get; set; }
    public string EphemerisKey { get; set; } = "";
    public string EphemerisFilesHash { get; set; } = "";
    public string SeriesPath { get; set; } = "";
    public string SeriesKey { get; set; } = "";
    public string SeriesRequestKey { get; set; } = "";
    public string SeriesHash { get; set; } = "";
    public string SeriesUncertaintyHash { get; set; } = "";
    public string SeriesDescription { get; set; } = "";
    public double? ElementStart { get; set; }
    public double? ElementEnd { get; set; }
    public bool ElementAuto { get; set; }
    /// <summary>
    /// Never written by the serializer, so this is false after a state is read back.
    /// </summary>
    [JsonIgnore]
    public bool ElementUntilLimit { get; set; }   // runtime only
    /// <summary>
    /// The default sigma limit is 0.1 AU.
    /// </summary>
    public double ElementSigmaLimitAu { get; set; } = .1;
    public bool ElementAutoLeftStopped { get; set; }
    public bool ElementAutoRightStopped { get; set; }
    public string ElementAutoStop { get; set; } = "";
    public string EncountersPath { get; set; } = "";
    public string EncountersKey { get; set; } = "";
    public string EncountersHash { get; set; } = "";
    public double? EncounterStart { get; set; }
    public double? EncounterEnd { get; set; }
    /// <summary>
    /// Starts empty rather than null.
    /// </summary>
    public string[] Excluded { get; set; } = [];
    public Dictionary<string, double> Sigmas { get; set; } = new();
    public string[] SelectedRows { get; set; } = [];
    public int Sort { get; set; } = -1;
    public bool SortDescending { get; set; }
}

/// <summary>
/// The value is stored as a string whatever the control kind.
/// </summary>
internal sealed record SavedControl(string Kind, string Value);
