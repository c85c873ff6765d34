// Stand-in for the maker's own Lib.Serialize library, on System.Text.Json.
using System.Text.Json;

namespace Lib.Serialize;

public static class Serialize
{
    public static string ToJson(object value, bool indented)
    {
        return JsonSerializer.Serialize(value, new JsonSerializerOptions { WriteIndented = indented });
    }
}
