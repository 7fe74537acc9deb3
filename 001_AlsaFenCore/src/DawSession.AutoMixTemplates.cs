using AlsaFen.Core.AutoMix;

namespace AlsaFen.Core;

public sealed partial class DawSession
{
    // ────────────── Auto Mix template files ──────────────

    /// <summary>One of the user's own Auto Mix templates as a JSON file.</summary>
    private static class AutoMixTemplateFile
    {
        /// <summary>Writes the template beside the target first, then moves it over it.</summary>
        public static void Write(string path, AutoMixUserTemplate template)
        {
            if (string.IsNullOrWhiteSpace(path)) throw new ArgumentException("Give a file to write.");
            var temp = path + ".tmp";
            File.WriteAllText(temp, System.Text.Json.JsonSerializer.Serialize(template,
                Persistence.ProjectJsonContext.Default.AutoMixUserTemplate));
            File.Move(temp, path, true);
        }

        /// <summary>Reads a template file; a file that holds no named template is refused.</summary>
        public static AutoMixUserTemplate Read(string path)
        {
            AutoMixUserTemplate? template;
            try
            {
                template = System.Text.Json.JsonSerializer.Deserialize(File.ReadAllText(path),
                    Persistence.ProjectJsonContext.Default.AutoMixUserTemplate);
            }
            catch (System.Text.Json.JsonException)
            {
                template = null;
            }
            if (template is null || string.IsNullOrWhiteSpace(template.Name) || template.Levels is null)
                throw new ArgumentException($"{Path.GetFileName(path)} is not an Auto Mix template.");
            return template;
        }
    }
}
