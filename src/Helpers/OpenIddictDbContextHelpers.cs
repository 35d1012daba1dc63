/*
 * Two SetupDbOptions overloads that register the OpenIddict entities on the options and then
 * choose the SQL provider. One builds the connection from stored parameters for a user type; the
 * other uses a given connection and provider kind. Both pass the AssemblyNames from the settings
 * to UseSqlProvider.
 */
using EvreNia.Core.EntityFramework;
using EvreNia.OpenIddict.Web.Configuration.Models;
using EvreNia.OpenIddict.Web.DbContext;
using Microsoft.EntityFrameworkCore;
using System.Data;

namespace EvreNia.OpenIddict.Web.Helpers;

public static class OpenIddictDbContextHelpers
{
    public static void SetupDbOptions(
        this DbContextOptionsBuilder optionsBuilder,
        string userType,
        IConnectionStringBuilder connectionStringBuilder,
        ConnectionStringParameters connectionStringParameters,
        OpenIddictSettings oiSettings)
    {
        optionsBuilder.UseOpenIddict();
        optionsBuilder.UseSqlProvider(connectionStringBuilder, connectionStringParameters, userType,
            oiSettings.AssemblyNames);
    }

    public static void SetupDbOptions(
        this DbContextOptionsBuilder optionsBuilder,
        IDbConnection dbConnection,
        EfCoreProvider provider,
        OpenIddictSettings oiSettings)
    {
        optionsBuilder.UseOpenIddict();
        optionsBuilder.UseSqlProvider(dbConnection, provider, oiSettings.AssemblyNames);
    }
}
