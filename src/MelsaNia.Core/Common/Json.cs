using System.Text.Json;

namespace MelsaNia.Core;

/// The API's JSON: snake_case names, as the request bodies already write them.
public static class Json
{
    /// <summary>
    /// Web defaults make reading case-insensitive. Snake case maps properties such as AccessToken
    /// to access_token.
    /// </summary>
    static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web) { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };
    public static T Read<T>(string json) => JsonSerializer.Deserialize<T>(json, Options) ?? throw new InvalidDataException();
    /// <summary>
    /// Serializing by runtime type keeps every property of anonymous bodies and of values typed as
    /// object.
    /// </summary>
    public static string Write(object value) => JsonSerializer.Serialize(value, value.GetType(), Options);
}
