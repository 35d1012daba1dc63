// Stand-in for the maker's EvreNia.Ldap library. The directory is a sign-in service that is not
// rebuilt here: user names and passwords come from the "Ldap:Accounts" settings map.
using Microsoft.Extensions.Configuration;

namespace EvreNia.Ldap;

public interface ILdapService
{
    LdapService.LdapLoginError LogInUser(string userName, string password);
}

public class LdapService : ILdapService
{
    public enum LdapLoginError
    {
        Success,
        WrongCredentials,
        ADUnavailable,
        ADLockedOutUser,
    }

    private readonly IConfigurationSection _accounts;

    public LdapService(IConfiguration configuration)
    {
        _accounts = configuration.GetSection("Ldap:Accounts");
    }

    /// <summary>
    /// ADUnavailable when no directory account with a password is configured, otherwise Success or WrongCredentials.
    /// </summary>
    public LdapLoginError LogInUser(string userName, string password)
    {
        if (!_accounts.GetChildren().Any(account => !string.IsNullOrEmpty(account.Value)))
        {
            return LdapLoginError.ADUnavailable;
        }

        return _accounts[userName] == password ? LdapLoginError.Success : LdapLoginError.WrongCredentials;
    }
}
