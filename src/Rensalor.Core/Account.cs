using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace Rensalor.Core;

/// <summary>What you're signed in as. `Apps` maps each enabled flag name to itself.</summary>
public sealed record Account(
    string Username,
    string Name,
    IReadOnlyDictionary<string, bool> Flags,
    IReadOnlyDictionary<string, string> Apps)
{
    /// <summary>Parses the `user` object from `POST /account/api/login` or `GET
    /// /account/api/me`.</summary>
    public static Account? FromUser(JsonElement user)
    {
        var username = user.Text("username");
        // An empty or missing username means the reply has no usable account, so callers get null
        // rather than a nameless account.
        if (string.IsNullOrEmpty(username)) return null;
        var flags = new Dictionary<string, bool>(StringComparer.Ordinal);
        // A `flags` value that is not an object leaves the flags empty, and entries that are not
        // true or false are skipped.
        if (user.Field("flags").ValueKind == JsonValueKind.Object)
            foreach (var flag in user.Field("flags").EnumerateObject())
                if (flag.Value.ValueKind is JsonValueKind.True or JsonValueKind.False)
                    flags[flag.Name] = flag.Value.GetBoolean();
        var name = user.Text("name");
        // `Name` falls back to the username, and `Apps` keeps only the flags set to true, each
        // mapped to its own name.
        return new Account(
            username,
            string.IsNullOrEmpty(name) ? username : name,
            flags,
            flags.Where(flag => flag.Value).ToDictionary(flag => flag.Key, flag => flag.Key, StringComparer.Ordinal));
    }

    /// <summary>Parses `GET /account/api/apps` — id → human title, falling back to the id when
    /// there is no title.</summary>
    public static IReadOnlyDictionary<string, string>? ParseApps(JsonElement body)
    {
        var list = body.Field("apps");
        // A missing or non-array `apps` gives null, which is kept apart from an empty list.
        if (list.ValueKind != JsonValueKind.Array) return null;
        var apps = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var app in list.EnumerateArray())
        {
            // An entry may be a bare id string or an object with `id`. Blank ids are skipped, and
            // a repeated id keeps the last title.
            var id = app.ValueKind == JsonValueKind.String ? app.GetString() : app.Text("id");
            if (string.IsNullOrWhiteSpace(id)) continue;
            var title = app.Text("title");
            apps[id] = string.IsNullOrEmpty(title) ? id : title;
        }
        return apps;
    }
}
