/*
 * Keeps the device registration in one JSON file beside the outbox. Saving writes a temporary
 * file and moves it over the old one, the way the outbox does, so an interrupted write leaves the
 * previous registration whole. A missing or unreadable file reads as no registration.
 */
using System.Text.Json;

namespace CalsaZa.Dispatcher;

/// <summary>
/// Хранилище реквизиты рабочего места в папке помощника (LocalApplicationData/PELBENIA/CalsaZa).
/// </summary>
public sealed class DeviceCredentialStore
{
    private readonly string _path = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "PELBENIA", "CalsaZa", "device.json");

    public bool Exists => File.Exists(_path);

    public DeviceRegistration? TryLoad()
    {
        try
        {
            if (!File.Exists(_path))
                return null;
            // Invalid JSON and an unreadable file both count as not activated.
            return JsonSerializer.Deserialize<DeviceRegistration>(File.ReadAllBytes(_path), DispatcherJson.Options);
        }
        catch (Exception ex) when (ex is IOException or JsonException)
        {
            return null;
        }
    }

    public void Save(DeviceRegistration registration)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        var temp = _path + ".tmp";
        File.WriteAllBytes(temp, JsonSerializer.SerializeToUtf8Bytes(registration, DispatcherJson.Options));
        File.Move(temp, _path, overwrite: true);
    }

    public void Clear()
    {
        // Clearing twice is harmless: a missing file is left alone.
        if (File.Exists(_path))
            File.Delete(_path);
    }
}
