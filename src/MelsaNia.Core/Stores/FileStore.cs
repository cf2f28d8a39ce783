/*
 * Every Get and Put rereads the whole file and Put rewrites it, creating the folder first; a
 * missing file reads as empty and a null value removes the key.
 */
namespace MelsaNia.Core;

/// Settings of this installation: a small JSON file of key → string.
public sealed class FileStore(string path) : IStore
{
    Dictionary<string, string> Load() => File.Exists(path) ? Json.Read<Dictionary<string, string>>(File.ReadAllText(path)) : [];
    public string? Get(string key) => Load().GetValueOrDefault(key);
    public void Put(string key, string? value)
    {
        var values = Load();
        if (value == null) values.Remove(key); else values[key] = value;
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        File.WriteAllText(path, Json.Write(values));
    }
}
