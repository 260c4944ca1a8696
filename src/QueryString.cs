/*
 * Reads one parameter from a URL's query. Everything after the first '?' is split on '&' and each
 * pair at its first '='. '+' becomes a space, escapes are decoded, and keys ignore case.
 */
using System;
using System.Collections.Generic;

namespace FairyTailAwakened.Launcher {
internal static class QueryString {
    public static int GetInt(string url, string key, int defaultValue) {
        int value;
        // A missing, empty or non-numeric value gives defaultValue; for example, "?page=x" with
        // key "page" returns defaultValue.
        return int.TryParse(Get(url, key), out value) ? value : defaultValue;
    }

    public static string Get(string url, string key) {
        string value;
        return Parse(url).TryGetValue(key, out value) ? value : string.Empty;
    }

    static Dictionary<string, string> Parse(string url) {
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if(string.IsNullOrWhiteSpace(url)) return result;
        var q = url.IndexOf('?');
        if(q < 0 || q + 1 >= url.Length) return result;
        var query = url.Substring(q + 1);
        foreach(var pair in query.Split('&')) {
            if(string.IsNullOrWhiteSpace(pair)) continue;
            var i = pair.IndexOf('=');
            var key = Uri.UnescapeDataString((i < 0 ? pair : pair.Substring(0, i)).Replace("+", " "));
            var value = Uri.UnescapeDataString((i < 0 ? string.Empty : pair.Substring(i + 1)).Replace("+", " "));
            // A repeated key keeps its last value, so "a=1&a=2" gives "2".
            result[key] = value;
        }
        return result;
    }
}
}
