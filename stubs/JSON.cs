// Stand-in for the JSON helper (outside code): hands on to System.Text.Json.
using System.Text.Json;

public static class JSON
{
    public static string JsonEncode(object value)
    {
        return JsonSerializer.Serialize(value);
    }
}
