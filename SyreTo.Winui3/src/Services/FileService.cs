/*
 * Reads, writes and deletes JSON files of any type in a given folder. Read and Save share one set
 * of serializer options, so property names match case-insensitively on load and saved files are
 * indented.
 */
using System.Text;
using System.Text.Json;

using SyreTo.Winui3.Contracts.Services;

namespace SyreTo.Winui3.Services;

public class FileService : IFileService
{
    public T? Read<T>(string folderPath, string fileName)
    {
        var path = Path.Combine(folderPath, fileName);
        if (File.Exists(path))
        {
            var json = File.ReadAllText(path);
            return JsonSerializer.Deserialize<T>(json, DefaultOptions);
        }

        // A missing file yields default(T), which is null for reference types, instead of an
        // exception.
        return default;
    }

    public void Save<T>(string folderPath, string fileName, T content)
    {
        // Creates the folder first so that WriteAllText does not fail on a missing directory.
        if (!Directory.Exists(folderPath))
            Directory.CreateDirectory(folderPath);

        var fileContent = JsonSerializer.Serialize(content, DefaultOptions);
        File.WriteAllText(Path.Combine(folderPath, fileName), fileContent, Encoding.UTF8);
    }

    public void Delete(string folderPath, string fileName)
    {
        // A null file name or a missing file is skipped without error.
        if (fileName != null && File.Exists(Path.Combine(folderPath, fileName)))
            File.Delete(Path.Combine(folderPath, fileName));
    }

    private static readonly JsonSerializerOptions DefaultOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        WriteIndented = true,
    };
}
