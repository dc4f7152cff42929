/*
 * The one set of JSON options for everything the dispatcher client writes or reads: request and
 * answer bodies, the outbox file and the watch-state file. Property names are snake_case, and
 * enums travel as strings: a member's JsonStringEnumMemberName when it has one, otherwise its
 * name in snake_case.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CalsaZa.Dispatcher;

/// <summary>Параметры JSON, общие для запросов к службе поддержки и локальных файлов помощника.</summary>
public static class DispatcherJson
{
    /// <summary>
    /// Web defaults make reading case-insensitive; writing uses snake_case names and string enums.
    /// </summary>
    public static JsonSerializerOptions Options { get; } = new(JsonSerializerDefaults.Web)
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.SnakeCaseLower) },
    };
}
