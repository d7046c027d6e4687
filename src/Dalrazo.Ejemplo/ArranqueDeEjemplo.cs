/*
 * Example host: a startup with no extra modules, and an entry point that builds the default web
 * host with it and runs it until shutdown.
 */
using Dalrazo.Blazor.Aplicacion.Server;

namespace Dalrazo.Ejemplo
{
	public class ArranqueDeEjemplo(IConfiguration p_configuracion, IWebHostEnvironment p_entorno) : Arranque(p_configuracion, p_entorno)
	{
		protected override IEnumerable<Inyecciones.Modelos.IModulo> Modulos => [];

		public static void Main(string[] p_argumentos) =>
			Host.CreateDefaultBuilder(p_argumentos).ConfigureWebHostDefaults(w => w.UseStartup<ArranqueDeEjemplo>()).Build().Run();
	}
}
