/*
 * This is string key-value storage, and Put accepts null values.
 */
namespace MelsaNia.Core;

public interface IStore
{
    string? Get(string key);
    void Put(string key, string? value);
}
