/*
 * Starts the host in the Production environment over HTTPS, using a temporary folder that holds a
 * self-signed HTTPS certificate which is also the only root certificate. One test checks that the
 * signing and encryption certificates under the OpenIdDict folder keep the same thumbprints on a
 * second start with the same data path. The other checks that a logout carrying an access token is
 * refused when the trusted certificate names a different host. CreateFolder builds the folder and
 * the configuration overrides, LogoutAsync obtains a token and posts it, and each test deletes its
 * folder after the host is disposed.
 */
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace EvreNia.OpenIddict.Web.Tests;

public class ProductionStartTests
{
	[Fact]
	public async Task Production_start_writes_the_certificates_once_and_reuses_them()
	{
		var (folder, settings) = CreateFolder( "localhost" );
		// Comparing thumbprints rather than checking that the files exist shows whether a second
		// start regenerated the keys; both files are opened with the same fixed password.
		string[] Thumbprints() => new[] { "openIdDict-signing.pfx", "openIdDict-encryption.pfx" }.Select( file =>
			X509CertificateLoader.LoadPkcs12FromFile( Path.Combine( folder, "OpenIdDict", file ), "Security-Pass1" ).Thumbprint ).ToArray();

		string[] first;
		using ( var host = new ExampleHost( settings, "Production", "https" ) )
		{
			first = Thumbprints();
			Assert.Equal( HttpStatusCode.OK, await LogoutAsync( host ) );
		}

		// Same settings and so the same APP_DATA_PATH; equal thumbprint arrays mean the existing
		// certificates were loaded rather than written again.
		using ( new ExampleHost( settings, "Production", "https" ) )
		{
			Assert.Equal( first, Thumbprints() );
		}
		Directory.Delete( folder, true );
	}

	[Fact]
	public async Task Token_validation_refuses_a_trusted_certificate_issued_for_another_host()
	{
		var (folder, settings) = CreateFolder( "other.example" );
		using ( var host = new ExampleHost( settings, "Production", "https" ) )
		{
			// The certificate sits in the roots folder but names other.example instead of
			// localhost; any non-OK status passes.
			Assert.NotEqual( HttpStatusCode.OK, await LogoutAsync( host ) );
		}
		Directory.Delete( folder, true );
	}

	/// <summary>
	/// Gets an access token through the password grant and returns only the status of the logout
	/// call made with it.
	/// </summary>
	private static async Task<HttpStatusCode> LogoutAsync( ExampleHost host )
	{
		var accessToken = ( await host.PasswordGrantAsync( "alice", "Alice-Pass1" ) ).Body.GetProperty( "access_token" ).GetString();
		return ( await host.PostAsync( "connect/logout", new(), accessToken ) ).Status;
	}

	/// <summary>
	/// A folder with the Kestrel HTTPS certificate, issued for hostName, that is also the one root
	/// of Certificates:RootCertificatesPath.
	/// </summary>
	private static (string Folder, Dictionary<string, string?> Settings) CreateFolder( string hostName )
	{
		var folder = Directory.CreateTempSubdirectory( "security-production-" ).FullName;
		Directory.CreateDirectory( Path.Combine( folder, "roots" ) );
		using var rsa = RSA.Create( 2048 );
		var request = new CertificateRequest( $"CN={hostName}", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1 );
		var names = new SubjectAlternativeNameBuilder();
		names.AddDnsName( hostName );
		request.CertificateExtensions.Add( names.Build() );
		// The validity period starts a day in the past, so the certificate is already valid when
		// the host loads it.
		using var httpsCertificate = request.CreateSelfSigned( DateTimeOffset.UtcNow.AddDays( -1 ), DateTimeOffset.UtcNow.AddDays( 30 ) );
		// The PFX export carries the private key Kestrel needs to serve HTTPS.
		File.WriteAllBytes( Path.Combine( folder, "https.pfx" ), httpsCertificate.Export( X509ContentType.Pfx, "Https-Pass1" ) );
		// The Cert export holds only the public certificate, which becomes the single root.
		File.WriteAllBytes( Path.Combine( folder, "roots", "https.crt" ), httpsCertificate.Export( X509ContentType.Cert ) );
		return (folder, new Dictionary<string, string?>
		{
			["Kestrel:Certificates:Default:Path"] = Path.Combine( folder, "https.pfx" ),
			["Kestrel:Certificates:Default:Password"] = "Https-Pass1",
			["APP_DATA_PATH"] = folder,
			["Certificates:RootCertificatesPath"] = Path.Combine( folder, "roots" ),
		});
	}
}
