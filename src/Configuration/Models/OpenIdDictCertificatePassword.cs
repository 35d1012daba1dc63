/*
 * A record holding an optional certificate password, which may be null.
 */
namespace EvreNia.OpenIddict.Web.Configuration.Models;

public record OpenIdDictCertificatePassword
{
	public string? Password { get; set; }
}
