/*
 * Builds the short report a user can attach to a conversation: what a support engineer needs to
 * know about this copy (program version, run mode, Windows version, machine). The text the user
 * sees is exactly what is uploaded, as UTF-8.
 */
using System.Runtime.InteropServices;
using System.Text;
using CalsaZa.Setup;

namespace CalsaZa.App;

/// <summary>Отчёт о программе для службы поддержки.</summary>
public static class SupportReport
{
    /// <summary>Text of the report for a copy running in <paramref name="mode"/>.</summary>
    public static string Create(RunMode mode) => string.Join(Environment.NewLine,
        "Отчёт программы «Помощник»",
        $"Время: {DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss zzz}",
        $"Версия программы: {AppVersion.Current}",
        $"Режим запуска: {mode}",
        $"Windows: {Environment.OSVersion.VersionString}, {RuntimeInformation.OSArchitecture}",
        $"Компьютер: {Environment.MachineName}",
        $"Среда .NET: {Environment.Version}");

    /// <summary>The bytes of the attached file: the report text as UTF-8, nothing added.</summary>
    public static byte[] ToFile(string text) => Encoding.UTF8.GetBytes(text);
}
