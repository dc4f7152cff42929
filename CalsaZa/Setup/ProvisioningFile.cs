/*
 * Reads and writes provisioning.json, the snake_case JSON form of AgentProvisioning. A missing,
 * unreadable or malformed file surfaces as AgentProvisioningException. WriteTemporary hands the
 * settings to the elevated process through a fresh file in the temporary folder.
 */
namespace CalsaZa.Setup;

using System.IO;
using System.Text.Json;

/// <summary>
/// Reads and writes provisioning files.
/// </summary>
public static class ProvisioningFile
{
	/// <summary>The provisioning file name.</summary>
	public const string FileName = "provisioning.json";

	private static readonly JsonSerializerOptions Options = new()
	{
		PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
		WriteIndented = true,
	};

	/// <summary>
	/// Reads provisioning from a file.
	/// </summary>
	/// <param name="path">The file path.</param>
	/// <returns>The provisioning.</returns>
	/// <exception cref="AgentProvisioningException">The file cannot be read or parsed.</exception>
	public static AgentProvisioning Read(string path)
	{
		try
		{
			return JsonSerializer.Deserialize<AgentProvisioning>(File.ReadAllText(path), Options)
				?? throw new AgentProvisioningException("Файл настроек агента пуст.");
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
		{
			throw new AgentProvisioningException("Не удалось прочитать файл настроек агента.", ex);
		}
	}

	/// <summary>
	/// Writes provisioning to a file.
	/// </summary>
	/// <param name="path">The file path.</param>
	/// <param name="provisioning">The provisioning.</param>
	public static void Write(string path, AgentProvisioning provisioning)
	{
		File.WriteAllText(path, JsonSerializer.Serialize(provisioning, Options));
	}

	/// <summary>
	/// Writes provisioning to a new temporary file.
	/// </summary>
	/// <param name="provisioning">The provisioning.</param>
	/// <returns>The temporary file's path.</returns>
	public static string WriteTemporary(AgentProvisioning provisioning)
	{
		var path = Path.Combine(Path.GetTempPath(), $"calsaza-provisioning-{Guid.NewGuid():N}.json");
		Write(path, provisioning);
		return path;
	}
}
