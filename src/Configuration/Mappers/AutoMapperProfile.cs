/*
 * Registers one AutoMapper map, from the OpenIddict EF Core token entity to its DTO type.
 */
using EvreNia.Core.Security.Authentication;
using AutoMapper;
using OpenIddict.EntityFrameworkCore.Models;

namespace EvreNia.OpenIddict.Web.Configuration.Mappers;


public class AutoMapperProfile : Profile
{
	public AutoMapperProfile()
	{
		CreateMap<OpenIddictEntityFrameworkCoreToken, OpenIddictEntityFrameworkCoreTokenDto>();
	}
}
