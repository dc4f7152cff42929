namespace CalsaZa.Update;

/// <summary>Immutable identity and policy for one update client.</summary>
public sealed record UpdateOptions(
    string Product,
    string Channel,
    Uri FeedBase,
    ReleaseVersion CurrentVersion,
    string ExecutableName);
