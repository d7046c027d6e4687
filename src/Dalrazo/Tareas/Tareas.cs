/*
 * Registers a task service type and its state type, each as a singleton under its own type, when
 * ConfiguraServicioDeTareas applies the list. The other types have no members.
 */
namespace Dalrazo.Tareas.Configuraciones
{
	public class OpcionesDeTareasEncoladasIlimitadas { }

	public class ConfiguracionDeTareas : AccionesDeInyeccion
	{
		public void Usa<TServicio, TEstado>() where TServicio: class where TEstado: class => this.Usa(s => s.AddSingleton<TServicio>().AddSingleton<TEstado>());
		public static void ConfiguraServicioDeTareas(IServiceCollection p_servicios, ProveedorDeOpcionesDeInyeccion p_opciones) => p_opciones.Tareas().Aplica(p_servicios);
	}
}

namespace Dalrazo.Tareas.Servicios
{
	public class ServicioDeTareasEncoladasIlimitadas { }
	public class ServicioDeEstadoDeTareasSpyApi { }
}
