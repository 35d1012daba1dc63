/*
 * EF Core context with no members of its own; the options passed in supply the database provider
 * and OpenIddict entities.
 */
using Microsoft.EntityFrameworkCore;

namespace EvreNia.OpenIddict.Web.DbContext;

public class OpenIddictDbContext : Microsoft.EntityFrameworkCore.DbContext
{
    public OpenIddictDbContext(DbContextOptions<OpenIddictDbContext> dbContextOptions) : base(dbContextOptions)
    {
    }
}
