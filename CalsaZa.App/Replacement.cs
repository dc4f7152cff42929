/*
 * Decides whether a newly started copy should replace an older installed version and, once the
 * user confirms, closes the running older copy, overwrites the installed file and starts it. Run
 * drives the sequence: read the older version, check IsOffered, ask the user, TakeOver,
 * TryInstall, then Relaunch. TakeOver swaps the caller's SingleInstance through ref, so the caller
 * keeps whichever instance ends up in first place.
 */
using System.IO;
using System.Windows;
using CalsaZa.Setup;
using CalsaZa.Update;

namespace CalsaZa.App;

// Замена установленной прежней версии скачанным файлом новой версии.
internal static class Replacement
{
    private const string Title = "MELVEVEL Помощник";

    // Предлагается только выпускной сборке, запущенной как самоустановка, когда найденная
    // прежняя версия старше текущей.
    public static bool IsOffered(RunMode mode, ReleaseVersion current, ReleaseVersion? existing)
    {
        // Equal versions and an unknown older version are not offered; only a strictly older one
        // is.
        return mode == RunMode.Portable && AppVersion.IsRelease(current) && existing is { } e && e < current;
    }

    /// <summary>
    /// Returns false when nothing was replaced and no final message was shown (not offered,
    /// declined, or not reboot-surviving), and true after a failure message or a relaunch.
    /// </summary>
    public static bool Run(ref SingleInstance instance, SelfInstaller installer, string executablePath)
    {
        // Версию берём у запущенного экземпляра, а если его нет — у установленного файла.
        var existing = instance.IsFirst
            ? (installer.SurvivesReboot ? AppVersion.ReadFile(installer.InstalledExecutablePath) : null)
            : instance.ReadRunningVersion();
        if (!IsOffered(installer.DetectMode(executablePath), AppVersion.Current, existing)) return false;

        if (MessageBox.Show(
                $"Обновить MELVEVEL Помощник до версии {AppVersion.Current}?\n\n" +
                "Переписка и подключение к поддержке сохранятся. Если сейчас подключён инженер, подключение завершится.",
                Title, MessageBoxButton.OKCancel, MessageBoxImage.Question)
            != MessageBoxResult.OK)
        {
            return false;
        }

        if (!instance.IsFirst && !TakeOver(ref instance))
        {
            MessageBox.Show(
                "Прежняя версия не закрылась. Нажмите правой кнопкой на значок «MELVEVEL Помощник» рядом с часами, выберите «Выход» и запустите скачанный файл ещё раз.",
                Title, MessageBoxButton.OK, MessageBoxImage.Information);
            return true;
        }

        // Here this process already holds first place, so returning false leaves it running
        // without installing.
        if (!installer.SurvivesReboot) return false;

        if (!TryInstall(installer, executablePath))
        {
            MessageBox.Show(
                "Не удалось заменить прежнюю версию. Перезагрузите компьютер и запустите скачанный файл ещё раз.",
                Title, MessageBoxButton.OK, MessageBoxImage.Warning);
            return true;
        }

        // First place is released before relaunching so the started copy can claim it.
        instance.Dispose();
        SelfInstaller.Relaunch(installer.InstalledExecutablePath);
        return true;
    }

    // Просит запущенный экземпляр выйти и ждёт, пока первенство освободится.
    private static bool TakeOver(ref SingleInstance instance)
    {
        instance.AskExistingToExit();
        var deadline = Environment.TickCount64 + (long)ExitTimeout.TotalMilliseconds;
        while (Environment.TickCount64 < deadline)
        {
            // Each pass drops the claim and tries a fresh one; about 50 polls of 300 ms fit in 15
            // seconds. On timeout the caller holds the last, non-first instance.
            instance.Dispose();
            Thread.Sleep(ExitPoll);
            instance = new SingleInstance();
            if (instance.IsFirst) return true;
        }
        return false;
    }

    // Антивирус или проводник изредка держат файл после окончания процесса, поэтому замену
    // повторяем короткое время.
    private static bool TryInstall(SelfInstaller installer, string executablePath)
    {
        // Ten attempts with 500 ms pauses give about five seconds; exceptions other than IO or
        // access errors propagate at once.
        for (var attempt = 0; attempt < 10; attempt++)
        {
            try
            {
                installer.Install(executablePath);
                return true;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                Thread.Sleep(500);
            }
        }
        return false;
    }

    private const int ExitPoll = 300;

    private static readonly TimeSpan ExitTimeout = TimeSpan.FromSeconds(15);
}
