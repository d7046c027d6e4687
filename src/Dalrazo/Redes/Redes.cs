/*
 * Registration helpers for network clients. Each helper builds its ServiceDescriptor at call time,
 * and the descriptor is added to the collection only when ConfiguraRedes applies the list.
 */
namespace Dalrazo.Redes.Configuraciones
{
	public class OpcionesDeRutasDeApi { }

	public class ConfiguracionDeRedes : AccionesDeInyeccion
	{
		/// <summary>
		/// Registers T as a scoped client, then hands this same configuration to the callback so it
		/// can chain further registrations.
		/// </summary>
		public void UsaPeticionesSpyApi<T>(Action<ConfiguracionDeRedes> p_opciones) where T: class => p_opciones(this.UsaProveedorDeCliente<T>(ServiceLifetime.Scoped));
		public ConfiguracionDeRedes UsaProveedorDeAutorizacion<T>(Func<IServiceProvider, T> p_fabrica, ServiceLifetime p_ambito) where T: class => this.Encadena(new ServiceDescriptor(typeof(T), p_fabrica, p_ambito));
		public ConfiguracionDeRedes UsaProveedorDeCliente<T>(ServiceLifetime p_ambito) => this.Encadena(new ServiceDescriptor(typeof(T), typeof(T), p_ambito));
		private ConfiguracionDeRedes Encadena(ServiceDescriptor p_descriptor)
		{
			this.Usa(s => s.Add(p_descriptor));
			return this;
		}
		public static void ConfiguraRedes(IServiceCollection p_servicios, ProveedorDeOpcionesDeInyeccion p_opciones) => p_opciones.Redes().Aplica(p_servicios);
	}
}

namespace Dalrazo.Redes.Servicios
{
	public class ServicioDePeticionesWeb { }
	public class ProveedorDeClienteHttp { }
	public interface IServicioDeAutorizacionSpyApi { }
	public interface IProveedorDeRutasDeApi { }
}
