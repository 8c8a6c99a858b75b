/*
 * Shared serializer options: camelCase names on write, case-insensitive reads, null properties
 * omitted and nesting capped at twelve.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SolriVo;

internal static class PublicJson
{
    internal static readonly JsonSerializerOptions Options = new()
    {
        PropertyNameCaseInsensitive = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        MaxDepth = 12
    };
}
