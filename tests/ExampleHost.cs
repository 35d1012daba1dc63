/*
 * Test fixture that starts the example Program for real, with Kestrel on a fixed localhost port,
 * rather than on the in-memory test server. The constructor stores the URL, environment and
 * settings first, because StartServer builds the host and that triggers ConfigureWebHost, which
 * reads them. ConfigureWebHost swaps the audit log service for one that records each entry into
 * AuditEntries, where tests can inspect it. PostAsync sends form posts with an optional bearer
 * token and parses JSON replies, and PasswordGrantAsync builds a password-grant token request on
 * top of it. Every instance binds the same port, so tests in this assembly run one at a time.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;
using EvreNia.Core.AuditLogging;
using EvreNia.Core.Entities;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;

[assembly: CollectionBehavior( DisableTestParallelization = true )]

namespace EvreNia.OpenIddict.Web.Tests;

/// <summary>
/// The example host as it is joined, listening on a real socket at its APP_HOST, with settings
/// laid over its appsettings and the audit entries recorded.
/// </summary>
public sealed class ExampleHost : WebApplicationFactory<Program>
{
	/// <summary>
	/// A fixed port makes APP_HOST, and so the issuer URL, predictable. It is also why two hosts
	/// cannot run at once.
	/// </summary>
	public const int Port = 57990;
	public const string Scopes = "openid profile email roles offline_access bralator_csoport_api";
	private readonly Dictionary<string, string?> _settings;
	private readonly string _environment;

	public ExampleHost( Dictionary<string, string?>? settings = null, string environment = "Development", string scheme = "http" )
	{
		Url = $"{scheme}://localhost:{Port}";
		_environment = environment;
		_settings = new Dictionary<string, string?>( settings ?? new() ) { ["APP_HOST"] = Url };
		UseKestrel( options => options.ListenLocalhost( Port, listen =>
		{
			if ( scheme == "https" )
			{
				// With no certificate argument, Kestrel uses its default development certificate.
				listen.UseHttps();
			}
		} ) );
		// This must follow the assignments above, because building the host calls
		// ConfigureWebHost, which reads _environment and _settings.
		StartServer();
		// The client accepts any server certificate, so the https variant can connect to the
		// default certificate.
		Http = new HttpClient( new HttpClientHandler { ServerCertificateCustomValidationCallback = HttpClientHandler.DangerousAcceptAnyServerCertificateValidator } )
		{
			BaseAddress = new Uri( Url ),
		};
	}

	public string Url { get; }

	public HttpClient Http { get; }

	/// <summary>
	/// A concurrent queue is used because request threads enqueue entries while the test thread
	/// reads them.
	/// </summary>
	public ConcurrentQueue<(string Type, string? Data, string? Subject)> AuditEntries { get; } = new();

	public async Task<(HttpStatusCode Status, JsonElement Body)> PostAsync( string path, Dictionary<string, string> form, string? bearer = null )
	{
		using var request = new HttpRequestMessage( HttpMethod.Post, path ) { Content = new FormUrlEncodedContent( form ) };
		// A null bearer sends no Authorization header at all.
		request.Headers.Authorization = bearer == null ? null : new AuthenticationHeaderValue( "Bearer", bearer );
		using var response = await Http.SendAsync( request );
		var body = await response.Content.ReadAsStringAsync();
		// An empty body gives a default JsonElement, whose ValueKind is Undefined. A non-empty
		// body that is not JSON throws. Clone makes the element independent of the parsed
		// document.
		return (response.StatusCode, body.Length == 0 ? default : JsonDocument.Parse( body ).RootElement.Clone());
	}

	public async Task<string> UserId( string userName )
	{
		using var scope = Services.CreateScope();
		// The null-forgiving operator assumes the user exists; an unknown name ends in a
		// NullReferenceException.
		return ( await scope.ServiceProvider.GetRequiredService<UserManager<ApplicationUser>>().FindByNameAsync( userName ) )!.Id;
	}

	public Task<(HttpStatusCode Status, JsonElement Body)> PasswordGrantAsync( string userName, string password ) =>
		PostAsync( "connect/token", new()
		{
			["grant_type"] = "password", ["client_id"] = "web", ["username"] = userName, ["password"] = password, ["scope"] = Scopes,
		} );

	protected override void ConfigureWebHost( IWebHostBuilder builder )
	{
		builder.UseEnvironment( _environment );
		foreach ( var (key, value) in _settings )
		{
			builder.UseSetting( key, value );
		}
		// ConfigureTestServices runs after Program's registrations, so this recording singleton is
		// the IAuditLogService that gets resolved.
		builder.ConfigureTestServices( services => services.AddSingleton<IAuditLogService>( new RecordingAuditLog( AuditEntries ) ) );
	}

	protected override void Dispose( bool disposing )
	{
		// The client is disposed first, then the server is stopped by the base Dispose.
		Http.Dispose();
		base.Dispose( disposing );
	}

	private sealed class RecordingAuditLog( ConcurrentQueue<(string, string?, string?)> entries ) : IAuditLogService
	{
		/// <summary>
		/// Stores the event name, data and subject in the tuple order that AuditEntries declares:
		/// Type, Data, Subject.
		/// </summary>
		public void CreateLog( AuditLogEventType eventType, string? eventData = null, string? subjectId = null ) =>
			entries.Enqueue( (eventType.Name, eventData, subjectId) );
	}
}
