/*
 * Registers an OpenIddict token server and token validation: EF Core storage in
 * OpenIddictDbContext, password and refresh-token flows, signing and encryption certificates, and
 * an HTTPS check for validation's HTTP client. Unless OpenIddictSettings.IsDevelopment is set,
 * signing and encryption use self-signed RSA certificates kept as password-protected PFX files
 * under AppData/OpenIdDict. These files are recreated when missing, unreadable or expired. The
 * server issuer and the validation issuer both come from settings.Host. The method also registers
 * the context factory, scoped services, an AutoMapper profile and a client-seeding hosted service,
 * then returns the authentication builder.
 */
using EvreNia.Core.Database;
using EvreNia.Core.EntityFramework;
using EvreNia.Core.Helpers;
using EvreNia.Core.Security.Authentication;
using EvreNia.OpenIddict.Web.Authorization;
using EvreNia.OpenIddict.Web.Configuration;
using EvreNia.OpenIddict.Web.Configuration.Mappers;
using EvreNia.OpenIddict.Web.Configuration.Models;
using EvreNia.OpenIddict.Web.DbContext;
using EvreNia.OpenIddict.Web.Helpers;
using EvreNia.OpenIddict.Web.Services;
using AutoMapper;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Hosting;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using OpenIddict.Server;
using OpenIddict.Server.AspNetCore;
using OpenIddict.Validation.AspNetCore;
using OpenIddict.Validation.SystemNetHttp;
using Serilog;
using System.Net.Http;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace EvreNia.OpenIddict.Web.Module;

public static class ServiceCollectionExtensions
{
    public static AuthenticationBuilder AddOpenIddictAuthenticationModule(this IServiceCollection services,
        IWebHostEnvironment environment,
        IConfiguration configuration,
        OpenIddictSettings openIddictSettings,
        Func<OpenIdDictCertificatePassword> certificatePasswordFunc,
        List<Profile> automapperProfiles)
    {
        // Checked up front even though the development branch below never calls the delegate.
        if (certificatePasswordFunc is null)
        {
            throw new ArgumentNullException(nameof(certificatePasswordFunc), "The certificatePasswordFunc is null.");
        }

        // Uses the host environment, while the certificate branch below switches on
        // openIddictSettings.IsDevelopment; the two flags can disagree.
        if (!environment.IsDevelopment())
        {
            var httpsCertificatePath = configuration.GetValue<string>("Kestrel:Certificates:Default:Path");
            var httpsCertificatePassword = configuration.GetValue<string>("Kestrel:Certificates:Default:Password");

            // Loaded only to log its details, but a missing file or wrong password throws here and
            // stops startup.
            var httpsCertificate = new X509Certificate2(httpsCertificatePath, httpsCertificatePassword);

            Log.Information($"httpsCertificate info:\n" +
                $"    httpsCertificate.FriendlyName = {httpsCertificate.FriendlyName}\n" +
                $"    httpsCertificate.Issuer = {httpsCertificate.Issuer}\n" +
                $"    httpsCertificate.IssuerName.Name = {httpsCertificate.IssuerName.Name}\n" +
                $"    httpsCertificate.Subject = {httpsCertificate.Subject}\n" +
                $"    httpsCertificate.SubjectName.Name = {httpsCertificate.SubjectName.Name}\n" +
                $"    httpsCertificate.NotBefore = {httpsCertificate.NotBefore}\n" +
                $"    httpsCertificate.NotAfter = {httpsCertificate.NotAfter}\n" +
                $"    httpsCertificate.Version = {httpsCertificate.Version}\n" +
                $"    httpsCertificate.SerialNumber = {httpsCertificate.SerialNumber}\n" +
                $"    httpsCertificate.Thumbprint = {httpsCertificate.Thumbprint}\n");
        }

        // APP_DATA_PATH overrides the default AppData folder beside the binaries; the certificate
        // files go in its OpenIdDict subfolder.
        var appDataPath = configuration["APP_DATA_PATH"] ?? Path.Combine(BinDirectoryHelper.GetBinDirectory(), "AppData");

        // The policy provider is handed the validation scheme name.
        services.AddSingleton<IAuthorizationPolicyProvider>(_ =>
            new AuthorizationPolicyProvider(OpenIddictValidationAspNetCoreDefaults.AuthenticationScheme));

        // Both the context and its options are scoped; each scope resolves the parameters and
        // builder again and connects as the Default user.
        services.AddDbContext<OpenIddictDbContext>(
            (serviceProvider, options) =>
            {
                var connectionStringParameters = serviceProvider.GetRequiredService<IConnectionStringParametersProvider>().ConnectionStringParameters;
                var connectionStringBuilder = serviceProvider.GetRequiredService<IConnectionStringBuilder>();
                options.SetupDbOptions("Default", connectionStringBuilder, connectionStringParameters, openIddictSettings);
            },
            ServiceLifetime.Scoped,
            ServiceLifetime.Scoped);

        services.AddOpenIddict()

            // Register the OpenIddict core components.
            .AddCore(builder =>
            {
                // Configure OpenIddict to use the Entity Framework Core stores and models.
                builder.UseEntityFrameworkCore()
                    .UseDbContext<OpenIddictDbContext>();

            })
            // Register the OpenIddict server components.
            .AddServer(builder =>
            {
                // Enable the password flow.
                builder
                    .AllowPasswordFlow()
                    .AllowRefreshTokenFlow()
                    .SetAccessTokenLifetime(TimeSpan.FromSeconds(openIddictSettings.AccessTokenLifetimeSeconds))
                    .SetTokenEndpointUris("connect/token")
                    .SetRevocationEndpointUris("connect/revocation")
                    .SetEndSessionEndpointUris("connect/logout")
                    .DisableRollingRefreshTokens()
                    .DisableAccessTokenEncryption();

                // Must equal the issuer set on validation below, or the tokens this server issues
                // would be rejected.
                builder.SetIssuer(openIddictSettings.Host);
                builder.RegisterScopes(openIddictSettings.SupportedScopes.ToArray());
                builder.RegisterClaims(openIddictSettings.SupportedClaims.ToArray());

                // Register the signing and encryption credentials.
                // Register the ASP.NET Core host and configure the ASP.NET Core options.
                if (openIddictSettings.IsDevelopment)
                {
                    // Uses development certificates and drops the HTTPS requirement; the return
                    // skips the password delegate and the PFX files entirely.
                    builder.AddDevelopmentEncryptionCertificate()
                           .AddDevelopmentSigningCertificate()
                           .UseAspNetCore()
                           .EnableTokenEndpointPassthrough()
                           .EnableEndSessionEndpointPassthrough()
                           .DisableTransportSecurityRequirement();
                    return;
                }

                // The delegate runs only on this non-development path, while the server options
                // are configured.
                var certificatePasswordInfo = certificatePasswordFunc();

                if (string.IsNullOrWhiteSpace(certificatePasswordInfo.Password))
                {
                    throw new ArgumentException("The certificatePassword.Password is null or whitespace.", "certificatePassword");
                }

                // Two separate files share the same password; the encryption key is marked only
                // for key encipherment and the signing key only for digital signature. If the
                // password changes, the old files can no longer be opened and are replaced with
                // new keys.
                var encryptionCertificate = CreateAndGetSelfSignedCertificate(
                    appDataPath,
                    "OpenIdDict Encryption Certificate",
                    "openIdDict-encryption.pfx",
                    certificatePasswordInfo.Password,
                    X509KeyUsageFlags.KeyEncipherment);
                var signingCertificate = CreateAndGetSelfSignedCertificate(
                    appDataPath,
                    "OpenIdDict Signing Certificate",
                    "openIdDict-signing.pfx",
                    certificatePasswordInfo.Password,
                    X509KeyUsageFlags.DigitalSignature);

                // Passthrough hands token and logout requests to the application's own endpoints
                // after OpenIddict validates them.
                builder.AddSigningCertificate(signingCertificate)
                       .AddEncryptionCertificate(encryptionCertificate)
                       .UseAspNetCore()
                       .EnableTokenEndpointPassthrough()
                       .EnableEndSessionEndpointPassthrough();

            })

            // Register the OpenIddict validation components.
            .AddValidation(options =>
            {
                options.SetIssuer(openIddictSettings.Host);

                // Tokens are accepted only when they carry ApiName as an audience.
                options.AddAudiences(openIddictSettings.ApiName);

                // Register the System.Net.Http integration.
                options.UseSystemNetHttp()
                       .ConfigureHttpClientHandler(handler =>
                       {
                           // Applies to the HTTP client that validation uses to reach the issuer.
                           handler.ServerCertificateCustomValidationCallback =
                           (httpRequest, certificate, chain, sslPolicyErrors) =>
                           {
                               return ValidateCertificate(httpRequest, certificate, chain, sslPolicyErrors,
                                   environment, configuration);
                           };
                       });

                // Register the ASP.NET Core host.
                options.UseAspNetCore();
            });

        // Registered so OpenIddictDbContextFactory can receive the same settings object.
        services.AddSingleton(openIddictSettings);

        // Singleton factory; it resolves IConnectionStringBuilder from the root provider on each
        // CreateDbContext call.
        services.AddSingleton<IUserSpecificDbContextFactory<OpenIddictDbContext>, OpenIddictDbContextFactory>();
        services.AddScoped<IAuditLogEventService, AuditLogEventService>();
        services.AddScoped<IInternalUserService, InternalUserService>();
        services.AddScoped<ITokensUnitOfWork, TokensUnitOfWork>();

        // Adds to the caller's list, so the caller must build its AutoMapper configuration after
        // this call.
        automapperProfiles.Add(new AutoMapperProfile());

        services.AddHostedService<ClientSeeder>();

        return services.AddAuthentication();
    }

    /// <summary>
    /// Outside development, builds the server chain against the .crt files in
    /// Certificates:RootCertificatesPath and logs every chain element when the build fails; a
    /// certificate issued for another host is refused whatever its chain.
    /// </summary>
    private static bool ValidateCertificate(
        HttpRequestMessage httpRequest,
        X509Certificate2 certificate,
        X509Chain chain,
        SslPolicyErrors sslPolicyErrors,
        IWebHostEnvironment environment,
        IConfiguration configuration)
    {
        // In development any server certificate is accepted and nothing below runs.
        if (environment.IsDevelopment()) return HttpClientHandler.DangerousAcceptAnyServerCertificateValidator(httpRequest, certificate, chain, sslPolicyErrors);

        // 1. Get certificateRootPath from config
        var certificateRootPath = configuration.GetValue<string>("Certificates:RootCertificatesPath");

        // 2. Enumerate root certificates and add them in chain custom TrustStore (chain.ChainPolicy.CustomTrustStore)
        var rootCertificateAdded = false;
        // Directory.GetFiles throws when the setting is missing or the folder does not exist, and
        // that exception leaves the callback.
        Directory.GetFiles(certificateRootPath, "*.crt").ToList().ForEach(file =>
        {
            try
            {
                // A file that cannot be read is logged and skipped; the remaining files are still
                // loaded.
                var rootCertificate = X509Certificate.CreateFromCertFile(file);
                chain.ChainPolicy.CustomTrustStore.Add(new X509Certificate2(rootCertificate));
                rootCertificateAdded = true;
            }
            catch (Exception exception)
            {
                Log.Error(exception, $"AddJwtBearer.BackchannelHttpHandler.ServerCertificateCustomValidationCallback failed to add root certificate from file: {file}");
            }
        });

        // 3. Set chain.ChainPolicy.TrustMode to CustomRootTrust
        if (rootCertificateAdded)
        {
            // Custom store entries only take effect under CustomRootTrust; if no file loaded, the
            // chain keeps the system trust store.
            chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
        }

        // 4. Build chain
        var isCertificateValid = chain.Build(certificate);

        // 5. If not valid, then log certificate info
        if (!isCertificateValid)
        {
            var stringBuilder = new StringBuilder();
            stringBuilder.AppendLine("AddJwtBearer.BackchannelHttpHandler.ServerCertificateCustomValidationCallback certification validation error");
            stringBuilder.AppendLine($"httpRequest.RequestUri = {httpRequest.RequestUri}");
            stringBuilder.AppendLine("chain.ChaimElements:");
            foreach (var chainElement in chain.ChainElements)
            {
                stringBuilder.AppendLine($"chainElement: \"{chainElement.Information}\", Statuses: {string.Join(',', chainElement.ChainElementStatus.Select(s => $"[{s.Status}, {s.StatusInformation}]"))}");
                stringBuilder.AppendLine($"    chainElement.Certificate.FriendlyName: {chainElement.Certificate.FriendlyName}");
                stringBuilder.AppendLine($"    chainElement.Certificate.Issuer: {chainElement.Certificate.Issuer}");
                stringBuilder.AppendLine($"    chainElement.Certificate.Subject: {chainElement.Certificate.Subject}");
                stringBuilder.AppendLine($"    chainElement.Certificate.NotBefore: {chainElement.Certificate.NotBefore}");
                stringBuilder.AppendLine($"    chainElement.Certificate.NotAfter: {chainElement.Certificate.NotAfter}");
                stringBuilder.AppendLine($"    chainElement.Certificate.Version: {chainElement.Certificate.Version}");
                stringBuilder.AppendLine($"    chainElement.Certificate.SerialNumber: {chainElement.Certificate.SerialNumber}");
                stringBuilder.AppendLine($"    chainElement.Certificate.Thumbprint: {chainElement.Certificate.Thumbprint}");
            }

            Log.Error(stringBuilder.ToString());
        }

        // The chain is rebuilt here, so the incoming chain-error flags are not consulted; only the
        // name check is taken from sslPolicyErrors. For example, a certificate that chains to a
        // configured root but was issued for another host yields valid && false, which is false.
        return isCertificateValid && !sslPolicyErrors.HasFlag(SslPolicyErrors.RemoteCertificateNameMismatch);
    }

    /// <summary>
    /// Returns the certificate loaded from the PFX file, creating the file first when it is absent,
    /// cannot be opened with the password, or has expired.
    /// </summary>
    private static X509Certificate2 CreateAndGetSelfSignedCertificate(string appDataPath, string certificateName, string certificateFileName, string password, X509KeyUsageFlags keyUsage)
    {
        var openIdDictAppDataPath = Path.Combine(appDataPath, "OpenIdDict");

        if (!Directory.Exists(openIdDictAppDataPath))
        {
            Directory.CreateDirectory(openIdDictAppDataPath);
        }
        var fullFileName = Path.Combine(openIdDictAppDataPath, certificateFileName);

        Log.Information($"CreateAndGetSelfSignedCertificate {fullFileName} started");

        if (TryGetCertificate(fullFileName, password, out var certificate))
        {
            // NotAfter is in local time, so it is compared with DateTime.Now; a certificate
            // created with one year of validity is replaced on the first start after that year
            // ends.
            if (certificate!.NotAfter < DateTime.Now)
            {
                Log.Information($"CreateAndGetSelfSignedCertificate {fullFileName} certificate.NotAfter < DateTime.Now");
                DeleteFileIfExists(fullFileName);
                // new certificate will be created
                CreateSelfSignedCertificateAndWriteToFile(certificateName, fullFileName, password, keyUsage);
            }
        }
        else
        {
            // Covers both a missing file and one the password cannot open, for example after the
            // password changes.
            DeleteFileIfExists(fullFileName);
            // new certificate will be created
            CreateSelfSignedCertificateAndWriteToFile(certificateName, fullFileName, password, keyUsage);
        }

        // The file is read again on every path, so the returned certificate is always the one on
        // disk, including one just written.
        if (!TryGetCertificate(fullFileName, password, out certificate))
        {
            Log.Error($"CreateAndGetSelfSignedCertificate {fullFileName} failed, certificate was not created");
            throw new InvalidOperationException("Certificate has not been created.");
        }

        Log.Information($"CreateAndGetSelfSignedCertificate {fullFileName} completed");

        return certificate!;
    }

    private static void DeleteFileIfExists(string fileName)
    {
        if (File.Exists(fileName))
        {
            File.Delete(fileName);
        }
    }

    private static void CreateSelfSignedCertificateAndWriteToFile(
        string certificateName,
        string certificateFileName,
        string password,
        X509KeyUsageFlags keyUsage)
    {
        // 2048-bit RSA key, SHA-256 with PKCS#1 padding, a critical key-usage extension limited to
        // the given usage, and one year of validity starting now in UTC.
        using var rsa = System.Security.Cryptography.RSA.Create(2048);

        var request = new CertificateRequest(
            $"CN={certificateName}",
            rsa,
            System.Security.Cryptography.HashAlgorithmName.SHA256,
            System.Security.Cryptography.RSASignaturePadding.Pkcs1);

        request.CertificateExtensions.Add(
            new X509KeyUsageExtension(keyUsage, critical: true));

        var certificate = request.CreateSelfSigned(
            DateTimeOffset.UtcNow,
            DateTimeOffset.UtcNow.AddYears(1));

        // The PFX export includes the private key, protected by the given password.
        File.WriteAllBytes(
            certificateFileName,
            certificate.Export(X509ContentType.Pfx, password));

        Log.Information($"CreateAndGetSelfSignedCertificate {certificateFileName} CreateSelfSignedCertificateAndWriteToFile succeded");
    }

    /// <summary>
    /// Any failure to open the file, whether it is missing, corrupt or has the wrong password, is
    /// reported as false with a null certificate.
    /// </summary>
    private static bool TryGetCertificate(string fileName, string password, out X509Certificate2? certificate)
    {
        try
        {
            certificate = new X509Certificate2(fileName, password);

            Log.Information($"CreateAndGetSelfSignedCertificate {fileName} TryGetCertificate succeded");

            return true;
        }
        catch
        {
            Log.Information($"CreateAndGetSelfSignedCertificate {fileName} TryGetCertificate failed");
            certificate = null;
            return false;
        }
    }
}
