/*
 * Derives the certificate password from the password of the one Default user in the connection
 * parameters, passed through IConnectionStringBuilder.GetPassword.
 */
using EvreNia.Core.EntityFramework;
using EvreNia.Core.Helpers;
using EvreNia.OpenIddict.Web.Configuration.Models;
using Microsoft.Extensions.DependencyInjection;

namespace EvreNia.OpenIddict.Web.Helpers;

public static class OpenIdDictCertificatePasswordBuilder
{
    public static OpenIdDictCertificatePassword BuildCertificatePasswordFromConnectionParameters(
        IServiceCollection services,
        ConnectionStringParameters connectionStringParameters)
    {
        // Builds a separate service provider from the registrations present at this moment.
        var connectionStringBuilder = services.BuildServiceProvider().GetRequiredService<IConnectionStringBuilder>();

        // Single throws when there is no Default user or more than one.
        var defaultUser = connectionStringParameters.Users.Single(u => u.Type == "Default");

        return new OpenIdDictCertificatePassword
        {
            Password = connectionStringBuilder.GetPassword("Default", defaultUser.Password)
        };
    }
}
