/*
 * Lists the account states as a plain enum whose default value is NotConfigured, since that member
 * is first.
 */
namespace Parasites.Accounts;

public enum AccountState
{
    NotConfigured,
    SignedOut,
    Checking,
    WaitingForBrowser,
    Eligible,
    Ineligible,
    Unknown,
    ReauthRequired,
    Offline,
    Error,
    StorageError
}
