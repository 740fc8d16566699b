/*
 * Writes timestamped log entries to up to three app.log files: one under the common application
 * data folder, one in the program files folder if it exists and is writable, and one in the base
 * directory if writable. The static constructor builds the target list once and then records
 * startup lines. Every public level method funnels into Write, which formats the entry, then
 * rotates and appends to each target under one lock.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;

namespace FenraRio.App.Services;

public static class LoggerService
{
    /// <summary>
    /// Serializes rotation and appending so entries from different threads never interleave within
    /// a file.
    /// </summary>
    private static readonly object _lock = new();
    /// <summary>
    /// Filled only by the static constructor; its order is the order in which each entry is
    /// written.
    /// </summary>
    private static readonly System.Collections.Generic.List<string> _targetLogFiles = new();

    static LoggerService()
    {
        // If any step throws, the paths added so far are kept and logging still goes ahead,
        // possibly with no target files at all.
        try
        {
            // 1. Prioritária: ProgramData (Gravação 100% garantida sem UAC / Admin)
            string dataDir = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "FenraRio");
            Directory.CreateDirectory(dataDir);
            _targetLogFiles.Add(System.IO.Path.Combine(dataDir, "app.log"));

            // 2. Secundária: Program Files (Se instalado por Admin e tiver permissão de escrita)
            string programFilesDir = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "FenraRio");
            if (Directory.Exists(programFilesDir))
            {
                string pfLogFile = System.IO.Path.Combine(programFilesDir, "app.log");
                if (CanWriteToFile(pfLogFile))
                {
                    _targetLogFiles.Add(pfLogFile);
                }
            }

            // 3. Opcional: Base Directory / Bin (caso exista em modo sobreposição ou desenvolvimento)
            string baseLogFile = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "app.log");
            // The case-insensitive check keeps the base directory from being added twice when it
            // is the same folder as an earlier target, which would double every entry.
            if (!_targetLogFiles.Contains(baseLogFile, StringComparer.OrdinalIgnoreCase) && CanWriteToFile(baseLogFile))
            {
                _targetLogFiles.Add(baseLogFile);
            }
        }
        catch { /* Segurança de inicialização */ }

        // These calls come after the list is built, so the startup lines reach every chosen file.
        LogInfo("System", $"=== TELVINO Acesso Remoto iniciado v{UpdateService.CurrentVersion} ===");
        LogInfo("System", $"OS: {Environment.OSVersion} | 64-bit OS: {Environment.Is64BitOperatingSystem} | Process: {Environment.ProcessPath}");
        LogInfo("System", $"Arquivos de Log ativos: {string.Join(" ; ", _targetLogFiles)}");
    }

    /// <summary>
    /// Wrapped read-only, so callers can see the targets but cannot change them.
    /// </summary>
    public static System.Collections.Generic.IReadOnlyList<string> LogFilePaths => _targetLogFiles.AsReadOnly();

    public static void LogInfo(string tag, string message) => Write("INFO", tag, message, null);
    public static void LogWarning(string tag, string message) => Write("WARN", tag, message, null);
    public static void LogError(string tag, string message, Exception? ex = null) => Write("ERROR", tag, message, ex);
    public static void LogFatal(string tag, string message, Exception? ex = null) => Write("FATAL", tag, message, ex);

    /// <summary>
    /// The whole entry is built before any file is touched. A failure on one file does not stop the
    /// others, and the outer catch means logging never throws to its caller.
    /// </summary>
    private static void Write(string level, string tag, string message, Exception? ex)
    {
        try
        {
            var sb = new StringBuilder();
            sb.Append($"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] ");
            // Left-padding to five characters lines levels up, e.g. "INFO " and "ERROR" take the
            // same width.
            sb.Append($"[{level,-5}] ");
            sb.Append($"[T:{Environment.CurrentManagedThreadId:D2}] ");
            sb.Append($"[{tag}] ");
            sb.Append(message);

            if (ex != null)
            {
                sb.AppendLine();
                sb.Append($"   Exceção: {ex.GetType().FullName}: {ex.Message}");
                sb.AppendLine();
                sb.Append($"   StackTrace:\n{ex.StackTrace}");

                var inner = ex.InnerException;
                // Walks the chain until it reaches the innermost exception, adding the type,
                // message and stack trace for each.
                while (inner != null)
                {
                    sb.AppendLine();
                    sb.Append($"   InnerException: {inner.GetType().FullName}: {inner.Message}\n{inner.StackTrace}");
                    inner = inner.InnerException;
                }
            }

            var line = sb.ToString();

            lock (_lock)
            {
                foreach (string logFile in _targetLogFiles)
                {
                    try
                    {
                        // Rotação simples: se > 10MB, renomeia para .old e recria
                        RotateIfTooLarge(logFile);
                        File.AppendAllText(logFile, line + Environment.NewLine, Encoding.UTF8);
                    }
                    catch { /* Ignora erros de acesso simultâneo */ }
                }
            }
        }
        catch { /* Absolutamente silencioso */ }
    }

    private static void RotateIfTooLarge(string logFile)
    {
        try
        {
            var fi = new System.IO.FileInfo(logFile);
            // The limit is 10,485,760 bytes. Only one .old copy is kept, because any earlier copy
            // is deleted before the move.
            if (fi.Exists && fi.Length > 10 * 1024 * 1024) // 10 MB
            {
                var oldPath = logFile + ".old";
                if (File.Exists(oldPath)) File.Delete(oldPath);
                File.Move(logFile, oldPath);
            }
        }
        catch { }
    }

    private static bool CanWriteToFile(string filePath)
    {
        try
        {
            string? dir = System.IO.Path.GetDirectoryName(filePath);
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir)) Directory.CreateDirectory(dir);

            // Append mode creates the file if it is missing, so a successful probe can leave an
            // empty log behind. Any open failure yields false.
            using (var fs = new FileStream(filePath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite))
            {
                return true;
            }
        }
        catch
        {
            return false;
        }
    }
}
