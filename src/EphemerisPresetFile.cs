/*
 * Validates ephemeris settings JSON, then writes it to a uniquely named temporary file beside the
 * target and moves that file over the target.
 */
using System.Text.Json;

namespace FindOrbGui;

internal static class EphemerisPresetFile
{
    internal static void ValidateVersion(JsonElement value)
    {
        int version = value.GetProperty("version").GetInt32();
        // Accepts only versions 1 and 2; a missing or non-integer version throws from GetProperty
        // or GetInt32.
        if (version is < 1 or > 2)
            throw new InvalidDataException("Unsupported ephemeris settings version.");
    }

    internal static void Save(string path, string text)
    {
        // Parsing first makes malformed text throw before any file is written.
        using (var document = JsonDocument.Parse(text))
            ValidateVersion(document.RootElement);
        path = Path.GetFullPath(path);
        string temporary = path + "." + Guid.NewGuid().ToString("N") + ".new";
        try
        {
            File.WriteAllText(temporary, text, new System.Text.UTF8Encoding(false));
            File.Move(temporary, path, true);
        }
        finally
        {
            try
            {
                if (File.Exists(temporary)) File.Delete(temporary);
            }
            catch (Exception ex)
            {
                AppLog.Error("PRESET-TEMP-CLEANUP", ex);
            }
        }
    }
}
