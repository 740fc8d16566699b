using FenraRio.App.Services;

namespace FenraRio.Tests;

public class FavoritesServiceTests : IDisposable
{
    /// <summary>
    /// A new folder for each test instance keeps tests from sharing saved favorites. Dispose
    /// deletes it.
    /// </summary>
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "fenrario-tests", Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(_folder)) Directory.Delete(_folder, true);
    }

    [Fact]
    public void AddOrUpdate_KeepsOneEntryPerCode_WithTheLastAlias_AcrossInstances()
    {
        var favorites = new FavoritesService(_folder);
        favorites.AddOrUpdate("123 456 789", "Escritório");
        // The spaced and unspaced forms of one code are the same entry, so this call only replaces
        // the alias.
        favorites.AddOrUpdate("123456789", "Recepção");

        // A second instance reads what the first one saved, so the change must have reached the
        // folder.
        var saved = Assert.Single(new FavoritesService(_folder).GetAll());
        Assert.Equal("123456789", saved.DeviceId);
        Assert.Equal("Recepção", saved.DisplayName);
        Assert.Equal("123 456 789", saved.FormattedId);
    }

    [Fact]
    public void UpdateLastAccessed_PutsThatEntryFirst()
    {
        var favorites = new FavoritesService(_folder);
        favorites.AddOrUpdate("111111111", "Antigo");
        favorites.AddOrUpdate("222222222", "Novo");
        Assert.Equal("222222222", favorites.GetAll()[0].DeviceId);

        favorites.UpdateLastAccessed("111 111 111");

        Assert.Equal("111111111", favorites.GetAll()[0].DeviceId);
    }

    [Fact]
    public void Remove_IsFavorite_AndDisplayNameFallingBackToTheCode()
    {
        var favorites = new FavoritesService(_folder);
        // An empty alias makes DisplayName fall back to the code in its spaced form.
        favorites.AddOrUpdate("987654321", "");
        Assert.True(favorites.IsFavorite("987 654 321"));
        Assert.Equal("987 654 321", favorites.Get("987654321")!.DisplayName);

        favorites.Remove("987 654 321");

        Assert.False(favorites.IsFavorite("987654321"));
        Assert.Empty(favorites.GetAll());
    }
}
