/*
 * Database option markers, credential interfaces and provider types, most of them without members.
 * ConfiguracionDeBd has helpers that add scoped registrations and return the same instance, so
 * calls can be chained. ConfiguracionDeEF only runs actions added through its inherited Usa.
 */
namespace Dalrazo.Bd.Configuraciones
{
	public class OpcionesDeBd { }
	public class OpcionesDeCredencialesBDSuplantadas { }
	public class OpcionesDeCredencialesBDImpersonadas { }
	public class OpcionesDeCredencialesBDDalrazo { }

	public class ConfiguracionDeBd : AccionesDeInyeccion
	{
		/// <summary>
		/// Registers T as a scoped connection first, then passes this same configuration to the
		/// callback so it can add credentials or other registrations.
		/// </summary>
		public void Usa<T>(Action<ConfiguracionDeBd> p_opciones) where T: class => p_opciones(this.UsaConexion<T>());
		public ConfiguracionDeBd UsaCredenciales<TImplementacion, TServicio>() where TServicio: class where TImplementacion: class, TServicio
		{
			// The registration is deferred and is added to the collection only when ConfiguraBd
			// applies the list.
			this.Usa(s => s.AddScoped<TServicio, TImplementacion>());
			return this;
		}
		public ConfiguracionDeBd UsaCadenaConexion<T>() where T: class => this.UsaCredenciales<T, T>();
		/// <summary>
		/// Registers exactly as UsaCadenaConexion does: T as a scoped service of its own type.
		/// </summary>
		public ConfiguracionDeBd UsaConexion<T>() where T: class => this.UsaCredenciales<T, T>();
		public static void ConfiguraBd(IServiceCollection p_servicios, ProveedorDeOpcionesDeInyeccion p_opciones) => p_opciones.Bd().Aplica(p_servicios);
	}

	public class ConfiguracionDeEF : AccionesDeInyeccion
	{
		public static void ConfiguraEF(IServiceCollection p_servicios, ProveedorDeOpcionesDeInyeccion p_opciones) => p_opciones.EF().Aplica(p_servicios);
	}
}

namespace Dalrazo.Bd.Modelos
{
	public interface ICredencialesBD { }
	public interface ICredencialesBDSuplantadas { }
}

namespace Dalrazo.Bd.Servicios
{
	public class ProveedorDeConexion { }
	public class ProveedorDeCredencialesBDDalrazo : Modelos.ICredencialesBD { }
	public class ProveedorDeCredencialesBDSuplantadas : Modelos.ICredencialesBDSuplantadas { }
	public class ConstructorDeCadenaConexionOracleManagedDA { }
	public class ConstructorDeConexionOracleManagedDA { }
	public class ProveedorDeRutasDeApiBD : Redes.Servicios.IProveedorDeRutasDeApi { }
}
