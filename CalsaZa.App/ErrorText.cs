/*
 * Maps a dispatcher error to a message for a person: unauthorized and throttled errors get fixed
 * texts, and anything else, including null, gets the caller's fallback.
 */
using CalsaZa.Dispatcher;

namespace CalsaZa.App;

/// <summary>Перевод ошибок клиента диспетчеризации в текст для человека.</summary>
internal static class ErrorText
{
    public static string For(DispatcherException? error, string fallback) => error switch
    {
        { IsUnauthorized: true } => "Компьютер отключён от службы поддержки.",
        { IsTooManyRequests: true } => "Служба поддержки временно недоступна.",
        _ => fallback,
    };
}
