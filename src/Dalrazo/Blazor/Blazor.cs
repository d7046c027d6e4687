/*
 * Blazor server helpers for localization, CORS, static files and MVC filters. Injection areas
 * register services, configuration areas add middleware, and each static Configura method applies
 * the matching area's list to its target.
 */
using Microsoft.AspNetCore.Mvc;

namespace Dalrazo.Blazor.Servicios
{
	public interface IServicioDeCookies { }
}

namespace Dalrazo.Blazor.Server.Servicios
{
	public class ServicioDeCookies : Blazor.Servicios.IServicioDeCookies { }
}

namespace Dalrazo.Blazor.Server.Configuraciones
{
	public class ConfiguracionDeIdiomas : AccionesDeInyeccion
	{
		public void Usa() => this.Usa(s => s.AddLocalization());
		/// <summary>
		/// Localization is split across two overloads: this one registers the services, and the
		/// next adds the middleware from the configuration-side area.
		/// </summary>
		public static void ConfiguraIdiomas(IServiceCollection p_servicios, ProveedorDeOpcionesDeInyeccion p_opciones) => p_opciones.Idiomas().Aplica(p_servicios);
		public static void ConfiguraIdiomas(IApplicationBuilder p_aplicacion, ProveedorDeOpcionesDeConfiguracion p_opciones) => p_opciones.Idiomas().Aplica(p_aplicacion);
	}

	public class OpcionesDeConfiguracionDeIdiomas : AccionesDeConfiguracion
	{
		/// <summary>
		/// One list serves as both cultures and UI cultures. For example, with Usa("es-ES",
		/// ["es-ES", "fr-FR"]) an Accept-Language of fr-FR selects fr-FR, and other requests fall
		/// back to es-ES.
		/// </summary>
		public void Usa(string p_culturaPorDefecto, string[] p_culturas) => this.Usa(a => a.UseRequestLocalization(o => o.SetDefaultCulture(p_culturaPorDefecto).AddSupportedCultures(p_culturas).AddSupportedUICultures(p_culturas)));
	}

	public class ConfiguracionDeCors : AccionesDeInyeccion
	{
		/// <summary>
		/// The default policy allows any origin, header and method. Once UseCors is in the
		/// pipeline, this produces the wildcard Access-Control-Allow-Origin that the test expects.
		/// </summary>
		public void Usa() => this.Usa(s => s.AddCors(o => o.AddDefaultPolicy(p => p.AllowAnyOrigin().AllowAnyHeader().AllowAnyMethod())));
		public static void ConfiguraCors(IServiceCollection p_servicios, ProveedorDeOpcionesDeInyeccion p_opciones) => p_opciones.Cors().Aplica(p_servicios);
	}

	public class ConfiguracionDeArchivosEstaticos : AccionesDeConfiguracion
	{
		public void Usa() => this.Usa(a => a.UseStaticFiles());
		public static void ConfiguraArchivosEstaticos(IApplicationBuilder p_aplicacion, ProveedorDeOpcionesDeConfiguracion p_opciones) => p_opciones.ArchivosEstaticos().Aplica(p_aplicacion);
	}

	public class ConfiguracionDeFiltros : ListaDeAcciones<MvcOptions>
	{
		/// <summary>
		/// Adds the filter to MVC's global filters when ConfiguraFiltros runs against the
		/// MvcOptions.
		/// </summary>
		public void Incluye<T>(T p_filtro) where T: Microsoft.AspNetCore.Mvc.Filters.IFilterMetadata => this.Usa(o => o.Filters.Add(p_filtro));
		public static void ConfiguraFiltros(MvcOptions p_mvc, ProveedorDeOpcionesDeInyeccion p_opciones) => p_opciones.Filtros().Aplica(p_mvc);
	}
}
