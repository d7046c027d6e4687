/*
 * Collects startup configuration as ordered lists of deferred actions and applies them later to
 * their real targets. Modules that implement IModulo fill the areas of two providers: one for
 * services and option binding, one for the request pipeline. Each area is created on first request
 * and then kept, so every call to the same area adds to one list. A static Configura method per
 * area runs that list against an IServiceCollection, an IApplicationBuilder or an options tuple.
 * Nothing is registered before that.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.AspNetCore.Hosting;
using Dalrazo.Autenticacion.Configuraciones;
using Dalrazo.Blazor.Server.Configuraciones;
using Dalrazo.Bd.Configuraciones;
using Dalrazo.Jsons.Conversores;
using Dalrazo.Mvc.Configuraciones;
using Dalrazo.Redes.Configuraciones;
using Dalrazo.Tareas.Configuraciones;
using Dalrazo.Trazas.Configuraciones;

namespace Dalrazo.Inyecciones.Atributos
{
	[AttributeUsage(AttributeTargets.Class, AllowMultiple=true)]
	public class ServicioAttribute(Type p_para) : Attribute
	{
		public Type Para { get; }=p_para;
		public ServiceLifetime Ambito { get; set; }=ServiceLifetime.Scoped;
		public Type[] TiposGenericos { get; set; }
	}
}

namespace Dalrazo.Inyecciones.Modelos
{
	public interface IModulo
	{
		/// <summary>
		/// The service phase receives the injection provider, the configuration and the environment
		/// name as a plain string.
		/// </summary>
		void ConfiguraServicios(ProveedorDeOpcionesDeInyeccion p_opciones, IConfiguration p_configuracion, string p_entorno);
		void ConfiguraAplicacion(ProveedorDeOpcionesDeConfiguracion p_opciones, IWebHostEnvironment p_entorno);
	}

	public abstract class ProveedorDeOpciones
	{
		private readonly Dictionary<Type, object> areas=new();
		/// <summary>
		/// Looks the area up by its type. On first use it creates the area with new T() and stores
		/// it, so later calls return the same instance and see the actions already added.
		/// </summary>
		protected T Area<T>() where T: new() => (T)(this.areas.TryGetValue(typeof(T), out object v_area) ? v_area : this.areas[typeof(T)]=new T());
	}

	public class ProveedorDeOpcionesDeInyeccion : ProveedorDeOpciones
	{
		public ConfiguracionDeOpciones Opciones() => this.Area<ConfiguracionDeOpciones>();
		public ConfiguracionDeTareas Tareas() => this.Area<ConfiguracionDeTareas>();
		public ConfiguracionDeBd Bd() => this.Area<ConfiguracionDeBd>();
		public ConfiguracionDeEF EF() => this.Area<ConfiguracionDeEF>();
		public OpcionesDeInyeccionDeAutorizacion Autorizacion() => this.Area<OpcionesDeInyeccionDeAutorizacion>();
		public ConfiguracionDeAutenticacion Autenticacion() => this.Area<ConfiguracionDeAutenticacion>();
		public ConfiguracionDeConversoresJson ConversoresJson() => this.Area<ConfiguracionDeConversoresJson>();
		public ConfiguracionDeFiltros Filtros() => this.Area<ConfiguracionDeFiltros>();
		public ConfiguracionDeRedes Redes() => this.Area<ConfiguracionDeRedes>();
		public ConfiguracionDeUnidadesDeTrabajo UnidadesDeTrabajo() => this.Area<ConfiguracionDeUnidadesDeTrabajo>();
		public ConfiguracionDeServicios Servicios() => this.Area<ConfiguracionDeServicios>();
		public ConfiguracionDeIdiomas Idiomas() => this.Area<ConfiguracionDeIdiomas>();
		public ConfiguracionDeCors Cors() => this.Area<ConfiguracionDeCors>();
		public ConfiguracionDeInyecciones Inyecciones() => this.Area<ConfiguracionDeInyecciones>();
	}

	public class ProveedorDeOpcionesDeConfiguracion : ProveedorDeOpciones
	{
		public ConfiguracionDeMiddlewares Middlewares() => this.Area<ConfiguracionDeMiddlewares>();
		/// <summary>
		/// Shares its name with the injection-side Idiomas but is a different type: this one adds
		/// the request localization middleware, while the other registers localization services.
		/// </summary>
		public OpcionesDeConfiguracionDeIdiomas Idiomas() => this.Area<OpcionesDeConfiguracionDeIdiomas>();
		public ConfiguracionDeTrazas Trazas() => this.Area<ConfiguracionDeTrazas>();
		public ConfiguracionDeArchivosEstaticos ArchivosEstaticos() => this.Area<ConfiguracionDeArchivosEstaticos>();
		public ConfiguracionDeConfiguraciones Configuraciones() => this.Area<ConfiguracionDeConfiguraciones>();
	}
}

namespace Dalrazo.Inyecciones.Configuraciones
{
	public class ListaDeAcciones<T>
	{
		private readonly List<(int Orden, Action<T> Accion)> acciones=new();
		public void Usa(Action<T> p_accion, int p_orden=0) => this.acciones.Add((p_orden, p_accion));
		/// <summary>
		/// OrderBy is stable, so actions sort by Orden and keep insertion order within a tie:
		/// Usa(A, 3), Usa(B), Usa(C) run as B, C, A. The list is not cleared, so a second Aplica
		/// runs every action again.
		/// </summary>
		internal void Aplica(T p_destino) => this.acciones.OrderBy(a => a.Orden).ToList().ForEach(a => a.Accion(p_destino));
	}

	public class AccionesDeInyeccion : ListaDeAcciones<IServiceCollection> { }

	public class AccionesDeConfiguracion : ListaDeAcciones<IApplicationBuilder> { }

	/// <summary>
	/// Its actions need both the service collection and the configuration, so they receive them as
	/// one tuple.
	/// </summary>
	public class ConfiguracionDeOpciones : ListaDeAcciones<(IServiceCollection Servicios, IConfiguration Configuracion)>
	{
		private readonly Dictionary<Type, Func<IConfiguration, IConfigurationSection>> secciones=new();
		public void Incluye<T>(Action<T> p_accion) where T: class => this.Usa(d => d.Servicios.Configure(p_accion));
		/// <summary>
		/// Stores the section selector for CargaOpciones, and defers the Configure call until
		/// Aplica supplies the real configuration.
		/// </summary>
		public void Incluye<T>(Func<IConfiguration, IConfigurationSection> p_seccion) where T: class
		{
			this.secciones[typeof(T)]=p_seccion;
			this.Usa(d => d.Servicios.Configure<T>(p_seccion(d.Configuracion)));
		}
		/// <summary>
		/// Binds the section into the existing object right away, for values needed during startup.
		/// T must first be included through the section overload, or the dictionary lookup throws
		/// KeyNotFoundException.
		/// </summary>
		public void CargaOpciones<T>(ref T p_opciones, IConfiguration p_configuracion) => this.secciones[typeof(T)](p_configuracion).Bind(p_opciones);
		public static void ConfiguraOpciones(IServiceCollection p_servicios, ProveedorDeOpcionesDeInyeccion p_opciones, IConfiguration p_configuracion) => p_opciones.Opciones().Aplica((p_servicios, p_configuracion));
	}

	public class ConfiguracionDeServicios : AccionesDeInyeccion
	{
		public void IncluyeScoped<TServicio, TImplementacion>() where TServicio: class where TImplementacion: class, TServicio => this.Usa(s => s.AddScoped<TServicio, TImplementacion>());
		public void IncluyeSingleton<T>(Func<IServiceProvider, T> p_fabrica) where T: class => this.Usa(s => s.AddSingleton(p_fabrica));
		public static void ConfiguraServicios(IServiceCollection p_servicios, ProveedorDeOpcionesDeInyeccion p_opciones) => p_opciones.Servicios().Aplica(p_servicios);
	}

	public class ConfiguracionDeUnidadesDeTrabajo : AccionesDeInyeccion
	{
		public void Usa<T>() where T: class => this.Usa(s => s.AddScoped<T>());
		public static void ConfiguraUnidadesDeTrabajo(IServiceCollection p_servicios, ProveedorDeOpcionesDeInyeccion p_opciones) => p_opciones.UnidadesDeTrabajo().Aplica(p_servicios);
	}

	public class ConfiguracionDeInyecciones : AccionesDeInyeccion
	{
		public static void ConfiguraInyecciones(IServiceCollection p_servicios, ProveedorDeOpcionesDeInyeccion p_opciones) => p_opciones.Inyecciones().Aplica(p_servicios);
	}

	public class ConfiguracionDeMiddlewares : AccionesDeConfiguracion
	{
		/// <summary>
		/// Each middleware takes an explicit order because ASP.NET Core needs UseCors between
		/// UseRouting and UseEndpoints; orders 1, 2 and 3 give that sequence.
		/// </summary>
		public void IncluyeRouting(int p_orden) => this.Usa(a => a.UseRouting(), p_orden);
		public void IncluyeCors(int p_orden) => this.Usa(a => a.UseCors(), p_orden);
		public void IncluyeEndpoints(int p_orden, Action<Microsoft.AspNetCore.Routing.IEndpointRouteBuilder> p_endpoints) => this.Usa(a => a.UseEndpoints(p_endpoints), p_orden);
		public static void ConfiguraMiddlewares(IApplicationBuilder p_aplicacion, ProveedorDeOpcionesDeConfiguracion p_opciones) => p_opciones.Middlewares().Aplica(p_aplicacion);
	}

	public class ConfiguracionDeConfiguraciones : AccionesDeConfiguracion
	{
		public static void ConfiguraConfiguraciones(IApplicationBuilder p_aplicacion, ProveedorDeOpcionesDeConfiguracion p_opciones) => p_opciones.Configuraciones().Aplica(p_aplicacion);
	}
}
