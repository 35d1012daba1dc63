/*
 * Configures and runs the web host. Serilog is set up first so startup can log, then the builder
 * reads the environment, the OpenIddict settings and the database connection parameters. The
 * services come next: an in-memory account store, directory sign-in, audit logging, the current
 * user, SignalR, controllers and the OpenIddict module. The AutoMapper profile list is filled by
 * the module call and read by AddAutoMapper after it. Once the app is built, accounts from the
 * "Accounts" section are seeded before the pipeline is mapped and the server starts.
 */
using AutoMapper;
using EvreNia.Core.AuditLogging;
using EvreNia.Core.Abstractions;
using EvreNia.Core.Database;
using EvreNia.Core.Entities;
using EvreNia.Core.EntityFramework;
using EvreNia.Core.User;
using EvreNia.Core.Web.Account;
using EvreNia.Core.Web.ApplicationStartup.Models;
using EvreNia.Core.Web.SignalR;
using EvreNia.Ldap;
using EvreNia.OpenIddict.Web.Configuration.Models;
using EvreNia.OpenIddict.Web.Helpers;
using EvreNia.OpenIddict.Web.Module;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.SignalR;
using Microsoft.EntityFrameworkCore;
using Serilog;
using Serilog.Events;

// Entity Framework Core messages below Warning are dropped. The logger is built before the
// builder, so log calls during startup already have a target.
Log.Logger = new LoggerConfiguration()
    .MinimumLevel.Override("Microsoft.EntityFrameworkCore", LogEventLevel.Warning)
    .WriteTo.Console()
    .CreateLogger();

var builder = WebApplication.CreateBuilder(args);
// With no argument, AddSerilog sends the host's logging through the static Log.Logger set above.
builder.Services.AddSerilog();

var environmentVariableOptions = new EnvironmentVariableOptions
{
    IsDevelopmentEnvironment = builder.Environment.IsDevelopment(),
    APP_HOST = builder.Configuration["APP_HOST"] ?? "",
};
var openIddictSettings = OpenIddictSettings.CreateOpenIddictSettings(builder.Configuration.GetSection(OpenIddictSettings.OpenIddict), environmentVariableOptions);

// The provider is built by hand, not only registered, because its parameters are also needed at 55
// while the container is still being configured.
var connectionStringParametersProvider = new ConnectionStringParametersProvider(builder.Configuration);
builder.Services.AddSingleton<IConnectionStringParametersProvider>(connectionStringParametersProvider);
builder.Services.AddSingleton<IConnectionStringBuilder, UnprotectedPasswordConnectionStringBuilder>();

// The in-memory "Accounts" store lives only as long as the process, so the accounts are seeded
// again from settings at 61 on each start.
builder.Services.AddDbContext<AccountDbContext>(options => options.UseInMemoryDatabase("Accounts"));
builder.Services.AddIdentity<ApplicationUser, IdentityRole>().AddEntityFrameworkStores<AccountDbContext>();
builder.Services.AddScoped<IAccountManager, AccountManager>();
builder.Services.AddSingleton<ILdapService, LdapService>();
builder.Services.AddSingleton<IAuditLogService, AuditLogService>();
builder.Services.AddHttpContextAccessor();
builder.Services.AddScoped<ICurrentUserProvider, CurrentUserProvider>();
builder.Services.AddSignalR();
// Registered after AddSignalR, this replaces the default way SignalR maps a connection to a user
// id when sending to a user.
builder.Services.AddSingleton<IUserIdProvider, SubjectUserIdProvider>();
builder.Services.AddSingleton<ISignalR, SignalRSender>();
builder.Services.AddControllers();

var automapperProfiles = new List<Profile>();
// The lambda defers building the certificate password until the module invokes it.
builder.Services.AddOpenIddictAuthenticationModule(builder.Environment, builder.Configuration, openIddictSettings,
    () => OpenIdDictCertificatePasswordBuilder.BuildCertificatePasswordFromConnectionParameters(builder.Services, connectionStringParametersProvider.ConnectionStringParameters),
    automapperProfiles);
builder.Services.AddAutoMapper(configuration => configuration.AddProfiles(automapperProfiles));

// Seeding must come after Build, since it resolves the Identity managers from app.Services.
var app = builder.Build();

await AccountManager.FillFromSettingsAsync(app.Services, app.Configuration.GetSection("Accounts"));

// Authentication must come before authorization, so that authorization sees the user taken from
// the request's token.
app.UseAuthentication();
app.UseAuthorization();
app.MapControllers();
app.MapHub<NotificationHub>("/hubs/notifications");

app.Run();
