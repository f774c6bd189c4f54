/*
 * Defines a single method that is handed a URI to open.
 */
namespace Parasites.Accounts;

using System;

public interface ILoginBrowser
{
    void Open(Uri uri);
}
