using System.Text.Json;

namespace FenneVia.Core;

/// <summary>One of the user's own lists of hymns, by NumeroHimno.</summary>
public sealed class UserList
{
    public string Name { get; set; } = "";
    public List<string> Hymns { get; set; } = new();
}

/// <summary>
/// The user's own lists, kept as JSON in <see cref="AppSettings.UserListsJson"/> (per hymnal).
/// Favourites live apart, in FavoritesCsv.
/// </summary>
public sealed class UserListsStore(AppSettings settings)
{
    public const int MaxNameLength = 40;

    private readonly AppSettings _settings = settings;

    /// <summary>The lists as stored; an empty or broken value reads as none.</summary>
    private List<UserList> Load()
    {
        try { return JsonSerializer.Deserialize<List<UserList>>(_settings.UserListsJson) ?? new(); }
        catch (JsonException) { return new(); }
    }

    private void Save(List<UserList> lists) => _settings.UserListsJson = JsonSerializer.Serialize(lists);

    public IReadOnlyList<string> Names => Load().Select(l => l.Name).ToList();

    public bool IsInAnyListBesidesFavorites(string numero) => Load().Any(l => l.Hymns.Contains(numero));

    public bool Contains(string list, string numero) => Load().Any(l => l.Name == list && l.Hymns.Contains(numero));

    /// <summary>Creates an empty list. Returns null, or the string key of the name rule it breaks.</summary>
    public string? Create(string name)
    {
        name = name.Trim();
        var lists = Load();
        if (name.Length == 0) return "user_lists_name_empty";
        if (name.Length > MaxNameLength) return "user_lists_name_too_long";
        if (lists.Any(l => l.Name.Equals(name, StringComparison.CurrentCultureIgnoreCase))) return "user_lists_name_duplicate";
        lists.Add(new UserList { Name = name });
        Save(lists);
        return null;
    }

    public void Add(string list, string numero) => Change(list, l => { if (!l.Hymns.Contains(numero)) l.Hymns.Add(numero); });

    public void Remove(string list, string numero) => Change(list, l => l.Hymns.Remove(numero));

    private void Change(string list, Action<UserList> change)
    {
        var lists = Load();
        if (lists.Find(l => l.Name == list) is not { } found) return;
        change(found);
        Save(lists);
    }
}
