using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Serialization;

namespace FenraRio.App.Services;

public class FavoriteItem
{
    /// <summary>
    /// The code without spaces.
    /// </summary>
    public string DeviceId { get; set; } = string.Empty;
    public string Alias { get; set; } = string.Empty;
    public DateTime LastAccessed { get; set; }

    [JsonIgnore]
    public string DisplayName => string.IsNullOrWhiteSpace(Alias) ? FormattedId : Alias;

    /// <summary>
    /// A 9-digit code in groups of three, e.g. "123 456 789"; any other code as it is.
    /// </summary>
    [JsonIgnore]
    public string FormattedId => DeviceId.Length == 9 ? $"{DeviceId[..3]} {DeviceId.Substring(3, 3)} {DeviceId[6..]}" : DeviceId;
}

/// <summary>
/// Favourites kept in favorites.json under AppData\FenraRio; the file is read on every call, since
/// the main window and the viewer each use their own instance.
/// </summary>
public class FavoritesService
{
    private readonly string _file;

    public FavoritesService(string? folder = null)
    {
        folder ??= Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "FenraRio");
        _file = Path.Combine(folder, "favorites.json");
    }

    /// <summary>
    /// Most recently accessed first.
    /// </summary>
    public List<FavoriteItem> GetAll() => Load().OrderByDescending(f => f.LastAccessed).ToList();

    public FavoriteItem? Get(string deviceId)
    {
        string id = Clean(deviceId);
        return Load().FirstOrDefault(f => f.DeviceId == id);
    }

    public bool IsFavorite(string deviceId) => Get(deviceId) != null;

    /// <summary>
    /// A known code keeps its entry and gets the new alias.
    /// </summary>
    public void AddOrUpdate(string deviceId, string alias)
    {
        string id = Clean(deviceId);
        var items = Load();
        var item = items.FirstOrDefault(f => f.DeviceId == id);
        if (item == null)
        {
            item = new FavoriteItem { DeviceId = id, LastAccessed = DateTime.Now };
            items.Add(item);
        }
        item.Alias = alias;
        Save(items);
    }

    public void Remove(string deviceId)
    {
        string id = Clean(deviceId);
        var items = Load();
        if (items.RemoveAll(f => f.DeviceId == id) > 0) Save(items);
    }

    public void UpdateLastAccessed(string deviceId)
    {
        string id = Clean(deviceId);
        var items = Load();
        var item = items.FirstOrDefault(f => f.DeviceId == id);
        if (item == null) return;
        item.LastAccessed = DateTime.Now;
        Save(items);
    }

    private static string Clean(string deviceId) => (deviceId ?? string.Empty).Replace(" ", "").Trim();

    private List<FavoriteItem> Load() => JsonFileStore.Load<List<FavoriteItem>>(_file, "Favorites");

    private void Save(List<FavoriteItem> items) => JsonFileStore.Save(_file, items, "Favorites");
}
