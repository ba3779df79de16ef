/*
 * Immutable records for a child account's names and an update offer's download details.
 */
namespace ScreenTimeLimit.Core.Models;

public sealed record ChildAccountResponse(
    string ChildName,
    string AccountName);

public sealed record UpdateOffer(
    string Version,
    string Url,
    string Sha256,
    long SizeBytes);
