using System;
using System.IO;
using System.Text.Json;

namespace FenraRio.App.Services;

/// <summary>
/// Reads and writes the small JSON files of the settings and favourites; a failure is logged, and
/// a file that can't be read gives a new T.
/// </summary>
internal static class JsonFileStore
{
    private static readonly JsonSerializerOptions _options = new() { WriteIndented = true };

    public static T Load<T>(string file, string tag) where T : new()
    {
        try
        {
            if (File.Exists(file))
                return JsonSerializer.Deserialize<T>(File.ReadAllText(file)) ?? new T();
        }
        catch (Exception ex)
        {
            LoggerService.LogError(tag, $"Falha ao ler {file}", ex);
        }
        return new T();
    }

    public static void Save<T>(string file, T value, string tag)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            File.WriteAllText(file, JsonSerializer.Serialize(value, _options));
        }
        catch (Exception ex)
        {
            LoggerService.LogError(tag, $"Falha ao salvar {file}", ex);
        }
    }
}
