/*
 * Adds a middleware that awaits the rest of the pipeline and then logs the method, path and final
 * status code, resolving the logger from each request's services.
 */
using Microsoft.Extensions.Logging;

namespace Dalrazo.Trazas.Configuraciones
{
	public class OpcionesDeTrazas { }

	public class ConfiguracionDeTrazas : AccionesDeConfiguracion
	{
		public void Usa() => this.Usa(a => a.Use(async (c, n) =>
			{
				// If a later middleware throws, the await rethrows and no line is logged.
				await n();
				c.RequestServices.GetRequiredService<ILogger<ConfiguracionDeTrazas>>().LogInformation("{Metodo} {Ruta} {Estado}", c.Request.Method, c.Request.Path, c.Response.StatusCode);
			}));
		public static void ConfiguraTrazas(IApplicationBuilder p_aplicacion, ProveedorDeOpcionesDeConfiguracion p_opciones) => p_opciones.Trazas().Aplica(p_aplicacion);
	}
}
