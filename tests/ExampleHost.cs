using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;

[assembly: CollectionBehavior( DisableTestParallelization = true )]

namespace EvreNia.OpenIddict.Web.Tests;

/// <summary>
/// The example host as it is joined, listening on a real socket at its APP_HOST, with settings
/// laid over its appsettings.
/// </summary>
public sealed class ExampleHost : WebApplicationFactory<Program>
{
	public const int Port = 57990;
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
				listen.UseHttps();
			}
		} ) );
		StartServer();
	}

	public string Url { get; }

	protected override void ConfigureWebHost( IWebHostBuilder builder )
	{
		builder.UseEnvironment( _environment );
		foreach ( var (key, value) in _settings )
		{
			builder.UseSetting( key, value );
		}
	}
}
