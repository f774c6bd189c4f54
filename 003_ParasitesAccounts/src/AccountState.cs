/*
 * Lists the account states as a plain enum whose default value is NotConfigured, since that member
 * is first.
 */
namespace Parasites.Accounts;

using System.Net.Http;
using System.Net.Http.Headers;
using System.Security;
using System.Text.Json;
using System.Text.Json.Serialization;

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
