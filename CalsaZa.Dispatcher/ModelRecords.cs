/*
 * Immutable records for organizations, contacts, support directions, attachments and ticket
 * messages; State, DisplayName and IsOwn are computed from stored fields, and State and
 * DisplayName are left out of JSON.
 */
using System.Text.Json.Serialization;

namespace CalsaZa.Dispatcher;

/// <summary>Организация (компания заказчика).</summary>
public sealed record Organization(
    Guid? Id,
    string Name,
    string Inn,
    string Status)
{
    /// <summary>
    /// Any status other than "unverified" or "rejected", including null or unknown text, maps to
    /// Verified.
    /// </summary>
    [JsonIgnore]
    public OrgStatus State => Status switch
    {
        "unverified" => OrgStatus.Unverified,
        "rejected" => OrgStatus.Rejected,
        _ => OrgStatus.Verified,
    };

    /// <summary>
    /// Whitespace-only counts as empty: a blank Name with Inn "7701" gives "ИНН 7701", and both
    /// blank give a dash.
    /// </summary>
    [JsonIgnore]
    public string DisplayName =>
        string.IsNullOrWhiteSpace(Name) ? (string.IsNullOrWhiteSpace(Inn) ? "—" : "ИНН " + Inn) : Name;
}

public sealed record Contact(string Name, string Phone, string Email);

public sealed record SupportDirection(string Code, string Title);

public sealed record Attachment(
    Guid Id,
    string FileName,
    string MimeType,
    long SizeBytes,
    string Url);

public sealed record AttachmentTicket(string Ticket, string FileName, long SizeBytes);

/// <summary>Сообщение в истории тикета.</summary>
public sealed record Message(
    Guid Id,
    Guid? ClientMessageId,
    SenderKind Sender,
    string SenderName,
    string Text,
    DateTimeOffset CreatedAt,
    IReadOnlyList<Attachment> Attachments)
{
    /// <summary>
    /// True only for messages whose Sender is SenderKind.Client.
    /// </summary>
    public bool IsOwn => Sender == SenderKind.Client;
}
