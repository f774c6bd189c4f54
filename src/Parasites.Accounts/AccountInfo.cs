/*
 * Immutable records holding account data; AccountInfo bundles identity, entitlement and
 * confirmation time with optional tier, profile, membership and credit.
 */
namespace Parasites.Accounts;

public sealed record AccountTier(string Id, string Name);

/// <summary>
/// Tier may be omitted, leaving it null.
/// </summary>
public sealed record AccountMembership(string Kind, AccountTier? Tier = null);

public sealed record AccountProfile(string DisplayName, string AvatarUrl);

public sealed record AccountInfo(
    string UserId,
    string Entitlement,
    bool RefreshRequired,
    DateTimeOffset ConfirmedAt,
    AccountTier? Tier = null,
    AccountProfile? Profile = null,
    AccountMembership? Membership = null,
    SupporterCredit? SupporterCredit = null);
