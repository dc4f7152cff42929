/*
 * What stays on disk after activation: the device id, its long-lived credential and the address
 * of the service that issued them.
 */
namespace CalsaZa.Dispatcher;

/// <summary>Регистрация рабочего места: идентификатор, долговечная реквизита и адрес службы поддержки.</summary>
public sealed record DeviceRegistration(Guid DeviceId, string Credential, string ApiBaseAddress);
