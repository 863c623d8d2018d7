using System;
using System.Collections.Generic;
using System.Linq;

namespace NorraVia.Core;

// Helpers over a parsed body. Absent and null read alike; a value of the wrong kind is a BadRequest.
public static class JsonFields
{
    static T Get<T>(Dictionary<string, object> map, string key, string kind) where T : class
    {
        if (!map.TryGetValue(key, out var v) || v == null) return null;
        return v as T ?? throw BridgeError.BadRequest("\"" + key + "\" must be " + kind);
    }

    static BridgeError Missing(string key) => BridgeError.BadRequest("Missing \"" + key + "\"");

    public static bool Has(Dictionary<string, object> map, string key) =>
        map.TryGetValue(key, out var v) && v != null;

    public static string Str(Dictionary<string, object> map, string key, string fallback = null) =>
        Get<string>(map, key, "a string") ?? fallback;

    public static string NeedStr(Dictionary<string, object> map, string key) =>
        Str(map, key) ?? throw Missing(key);

    public static double Num(Dictionary<string, object> map, string key, double fallback) =>
        !Has(map, key) ? fallback
        : map[key] is double d ? d
        : throw BridgeError.BadRequest("\"" + key + "\" must be a number");

    public static double NeedNum(Dictionary<string, object> map, string key) =>
        Has(map, key) ? Num(map, key, 0) : throw Missing(key);

    public static bool Flag(Dictionary<string, object> map, string key, bool fallback = false) =>
        !Has(map, key) ? fallback
        : map[key] is bool b ? b
        : throw BridgeError.BadRequest("\"" + key + "\" must be true or false");

    public static Dictionary<string, object> Map(Dictionary<string, object> map, string key) =>
        Get<Dictionary<string, object>>(map, key, "an object");

    public static List<object> Items(Dictionary<string, object> map, string key) =>
        Get<List<object>>(map, key, "a list");

    public static List<Guid> Ids(Dictionary<string, object> map, string key) =>
        Items(map, key)?.Select(i => i is string s && Guid.TryParse(s, out var id) ? id
            : throw BridgeError.BadRequest("\"" + key + "\" must be a list of ids")).ToList();

    public static double[] Numbers(Dictionary<string, object> map, string key, int count)
    {
        var items = Items(map, key);
        if (items == null) return null;
        if (items.Count < count || items.Any(i => i is not double))
            throw BridgeError.BadRequest("\"" + key + "\" must be at least " + count + " numbers");
        return items.Cast<double>().ToArray();
    }
}
