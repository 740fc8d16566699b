using System.Globalization;
using FenraRio.App.Services;
using FenraRio.App.Views;
using FenraRio.Core.Security;

namespace FenraRio.Tests;

/// <summary>
/// Each test gets a new instance from xUnit, so the culture change below is set only on the thread
/// running that test.
/// </summary>
public class BasicsTests
{
    [Fact]
    public void CryptoHelper_VerifiesOnlyTheRightPassword_WithASaltPerHash()
    {
        string hash = CryptoHelper.HashPassword("senha forte");

        Assert.True(CryptoHelper.VerifyPassword("senha forte", hash));
        Assert.False(CryptoHelper.VerifyPassword("senha fraca", hash));
        // Hashing the same password twice must give two different strings, which shows each hash
        // carries its own salt.
        Assert.NotEqual(hash, CryptoHelper.HashPassword("senha forte"));
    }

    [Fact]
    public void FormattedSize_ShowsTheFolderMarker_Bytes_AndRoundsIntoKilobytes()
    {
        // Pins the decimal separator to '.' so the expected strings match on any machine culture.
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;

        // A folder shows the marker whatever its size.
        Assert.Equal("<PASTA>", new FileItemViewModel { IsDirectory = true, SizeBytes = 5000 }.FormattedSize);
        Assert.Equal("500.0 B", new FileItemViewModel { SizeBytes = 500 }.FormattedSize);
        // 1000 bytes already shows in KB: 1000 / 1024 ≈ 0.98, which rounds to 1.0 at one decimal.
        Assert.Equal("1.0 KB", new FileItemViewModel { SizeBytes = 1000 }.FormattedSize);
        // 1536 * 1024 = 1,572,864 bytes; divided by 1024 twice that is exactly 1.5. A divisor of
        // 1000 would give 1.6 MB instead.
        Assert.Equal("1.5 MB", new FileItemViewModel { SizeBytes = 1536 * 1024 }.FormattedSize);
    }

    [Fact]
    public void Logger_WritesLevelTagMessage_AndTheInnerExceptionChain()
    {
        string message = $"mensagem {Guid.NewGuid():N}";
        var error = new InvalidOperationException("externa", new ArgumentException("interna", new IOException("mais interna")));

        LoggerService.LogError("Teste", message, error);

        Assert.NotEmpty(LoggerService.LogFilePaths);
        // Every log file must hold the full entry, not just one of them.
        foreach (string path in LoggerService.LogFilePaths)
        {
            // FileShare.ReadWrite lets the test read while the logger may still hold the file open
            // for writing.
            using var reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
            string log = reader.ReadToEnd();
            Assert.Contains($"[ERROR] ", log);
            Assert.Contains($"[Teste] {message}", log);
            Assert.Contains("Exceção: System.InvalidOperationException: externa", log);
            Assert.Contains("InnerException: System.ArgumentException: interna", log);
            Assert.Contains("InnerException: System.IO.IOException: mais interna", log);
        }
    }
}
