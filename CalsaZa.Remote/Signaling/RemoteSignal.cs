/*
 * One signalling message from the other side that passed the envelope check: its number, its type
 * and its body, kept as raw JSON for the page.
 */
using System.Text.Json;

namespace CalsaZa.Remote.Signaling;

/// <summary>A checked message of the other side: offer, answer, candidate or bye.</summary>
public sealed record RemoteSignal(long Seq, string Type, JsonElement Body);
