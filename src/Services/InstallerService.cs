using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Principal;

namespace FenraRio.App.Services;

/// <summary>
/// Windows only: installs the running single-file exe into Program Files\FenraRio, with a desktop
/// shortcut, a firewall rule and a start at logon.
/// </summary>
public static class InstallerService
{
    private const string AppName = "TELVINO Acesso Remoto";

    private static string CurrentExePath => Environment.ProcessPath ?? string.Empty;

    public static string InstalledExePath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "FenraRio", Path.GetFileName(CurrentExePath));

    public static bool IsRunningInstalled() => string.Equals(CurrentExePath, InstalledExePath, StringComparison.OrdinalIgnoreCase);

    public static bool IsAdministrator()
    {
        using var identity = WindowsIdentity.GetCurrent();
        return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
    }

    /// <summary>
    /// Starts this exe again through UAC with the given arguments; a refused elevation is logged.
    /// </summary>
    public static void ElevateProcess(string arguments)
    {
        try
        {
            Process.Start(new ProcessStartInfo(CurrentExePath, arguments) { UseShellExecute = true, Verb = "runas" });
        }
        catch (Exception ex)
        {
            LoggerService.LogError("Installer", "Elevação recusada ou falhou", ex);
        }
    }

    /// <summary>
    /// Needs admin rights. An older installed copy that is still running (the one an update
    /// replaces) is given time to exit before its file is overwritten.
    /// </summary>
    public static bool PerformInstallationDirect()
    {
        try
        {
            string target = InstalledExePath;
            LoggerService.LogInfo("Installer", $"Instalando {CurrentExePath} em {target}");

            if (!IsRunningInstalled())
            {
                foreach (var process in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(target)).Where(p => p.Id != Environment.ProcessId))
                {
                    try
                    {
                        if (string.Equals(process.MainModule?.FileName, target, StringComparison.OrdinalIgnoreCase))
                            process.WaitForExit(15000);
                    }
                    catch { /* Processo sem acesso ou já encerrado */ }
                }

                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                File.Copy(CurrentExePath, target, true);
            }

            CreateDesktopShortcut(target);
            RunHidden("netsh", $"advfirewall firewall delete rule name=\"{AppName}\"");
            RunHidden("netsh", $"advfirewall firewall add rule name=\"{AppName}\" dir=in action=allow program=\"{target}\" enable=yes");

            using (var run = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run"))
            {
                run.SetValue("FenraRio", $"\"{target}\" --startup");
            }

            LoggerService.LogInfo("Installer", "Instalação concluída.");
            return true;
        }
        catch (Exception ex)
        {
            LoggerService.LogError("Installer", "Falha na instalação", ex);
            return false;
        }
    }

    private static void CreateDesktopShortcut(string target)
    {
        string shortcutPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory), $"{AppName}.lnk");
        dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell")!)!;
        dynamic shortcut = shell.CreateShortcut(shortcutPath);
        shortcut.TargetPath = target;
        shortcut.WorkingDirectory = Path.GetDirectoryName(target);
        shortcut.Save();
    }

    private static void RunHidden(string fileName, string arguments)
    {
        using var process = Process.Start(new ProcessStartInfo(fileName, arguments) { CreateNoWindow = true, UseShellExecute = false });
        process?.WaitForExit(15000);
    }
}
