/*
 * Base ASP.NET Core startup for a Blazor Server host that builds its setup in two stages, first a
 * set of options and then a call to each area's helper that applies them. ConfigureServices
 * collects service options in this order: defaults, then each module from Modulos, then the
 * adjustment hook, then the JWT options load. It passes the result to the Configuracion* helpers,
 * adds MVC with the module assemblies, and registers every public type marked with
 * ServicioAttribute in the loaded assemblies. Configure does the same for the middleware pipeline.
 * Modulos is read several times, so it is enumerated once for each stage.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Components.Server;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Dalrazo.Autenticacion.Configuraciones;
using Dalrazo.Autenticacion.Servicios;
using Dalrazo.Blazor.Server.Configuraciones;
using Dalrazo.Blazor.Server.Servicios;
using Dalrazo.Blazor.Servicios;
using Dalrazo.Bd.Configuraciones;
using Dalrazo.Bd.Modelos;
using Dalrazo.Bd.Servicios;
using Dalrazo.CasosDeUso.Modelos;
using Dalrazo.EF.Servicios;
using Dalrazo.Inyecciones.Configuraciones;
using Dalrazo.Inyecciones.Modelos;
using Dalrazo.Jsons.Conversores;
using Dalrazo.Redes.Configuraciones;
using Dalrazo.Redes.Servicios;
using Dalrazo.Tareas.Configuraciones;
using Dalrazo.Tareas.Servicios;
using Dalrazo.Trazas.Configuraciones;

namespace Dalrazo.Blazor.Aplicacion.Server
{
	/// <summary>
	/// Subclasses supply only Modulos and may override the option builders or fill in the two
	/// Ajustar hooks.
	/// </summary>
	public abstract class Arranque
	{
		/// <summary>
		/// Kept from the constructor for ConfigureServices. Configure uses its own environment
		/// parameter, not this field.
		/// </summary>
		private readonly IConfiguration configuracion;
		private readonly IWebHostEnvironment entorno;

		/// <summary>
		/// Each module gets to change both option sets, and its assembly is added to MVC as an
		/// application part.
		/// </summary>
		protected abstract IEnumerable<IModulo> Modulos { get; }

		public Arranque(IConfiguration p_configuracion, IWebHostEnvironment p_entorno)
		{
			this.configuracion=p_configuracion;
			this.entorno=p_entorno;
		}

		/// <summary>
		/// The host finds ConfigureServices and Configure by name on the startup class. Options are
		/// fully built before any service is registered.
		/// </summary>
		public void ConfigureServices(IServiceCollection p_servicios)
		{
			ProveedorDeOpcionesDeInyeccion v_opciones=DameOpcionesDeInyeccionDeServicios(this.configuracion, this.entorno, this.Modulos);

			this.ConfiguraServicios(p_servicios, v_opciones);
		}
		/// <summary>
		/// An override replaces all of the defaults below. Because the default builder is private,
		/// the override must also call the modules and the hook itself.
		/// </summary>
		protected virtual ProveedorDeOpcionesDeInyeccion DameOpcionesDeInyeccionDeServicios(IConfiguration p_configuracion, IWebHostEnvironment p_entorno, IEnumerable<IModulo> p_modulos) =>
			this.DameOpcionesDeInyeccionDeServiciosPorDefecto(p_configuracion, p_entorno, p_modulos);

		/// <summary>
		/// Empty by default. It runs after every module and before the JWT options are loaded, so
		/// it sees and can change what the modules did.
		/// </summary>
		protected virtual void AjustarOpcionesDeInyeccionDeServiciosPorDefecto(ProveedorDeOpcionesDeInyeccion p_opciones, IConfiguration p_configuracion, IWebHostEnvironment p_entorno, IEnumerable<IModulo> p_modulos)
		{
		}
		private ProveedorDeOpcionesDeInyeccion DameOpcionesDeInyeccionDeServiciosPorDefecto(IConfiguration p_configuracion, IWebHostEnvironment p_entorno, IEnumerable<IModulo> p_modulos)
		{
			// This same instance is passed by reference to UsaJwtBearer and, last of all, to
			// CargaOpciones, so both calls work on one variable.
			OpcionesDeJwt v_opcionesJwt=new OpcionesDeJwt();

			ProveedorDeOpcionesDeInyeccion v_opciones=new ProveedorDeOpcionesDeInyeccion();

			// Outside Development every MVC action requires HTTPS. This matches the HTTPS
			// redirection and HSTS added in ConfiguraAplicacion.
			if(! p_entorno.IsDevelopment())
				v_opciones.Opciones().Incluye<MvcOptions>(p_opciones => p_opciones.Filters.Add(new RequireHttpsAttribute()));

			// Each Incluye binds an options type to a section of the configuration, named as it
			// appears in the settings file.
			v_opciones.Opciones().Incluye<OpcionesDeRutasDeApi>(p_configuracion => p_configuracion.GetSection("RutasDeApi"));
			v_opciones.Opciones().Incluye<OpcionesDeJwt>(p_configuracion => p_configuracion.GetSection("Jwt"));
			v_opciones.Opciones().Incluye<OpcionesDeSid>(p_configuracion => p_configuracion.GetSection("Sid"));

			v_opciones.Opciones().Incluye<OpcionesDeBd>(p_configuracion => p_configuracion.GetSection("BasesDeDatos"));
			// These three credential sets are nested subsections under BasesDeDatos.
			v_opciones.Opciones().Incluye<OpcionesDeCredencialesBDSuplantadas>(p_configuracion => p_configuracion.GetSection("BasesDeDatos").GetSection("CredencialesSuplantadas"));
			v_opciones.Opciones().Incluye<OpcionesDeCredencialesBDImpersonadas>(p_configuracion => p_configuracion.GetSection("BasesDeDatos").GetSection("CredencialesImpersonadas"));
			v_opciones.Opciones().Incluye<OpcionesDeCredencialesBDDalrazo>(p_configuracion => p_configuracion.GetSection("BasesDeDatos").GetSection("Dalrazo"));

			v_opciones.Opciones().Incluye<OpcionesDeTareasEncoladasIlimitadas>(p_configuracion => p_configuracion.GetSection("ColaDeTareas"));

			v_opciones.Opciones().Incluye<OpcionesDeTrazas>(p_configuracion => p_configuracion.GetSection("Trazas"));

			v_opciones.Tareas().Usa<ServicioDeTareasEncoladasIlimitadas, ServicioDeEstadoDeTareasSpyApi>();

			// The connection provider is chained with two credential providers and the Oracle
			// managed builders for the connection string and the connection.
			v_opciones.Bd().Usa<ProveedorDeConexion>(opciones => opciones.UsaCredenciales<ProveedorDeCredencialesBDDalrazo,ICredencialesBD>().UsaCredenciales<ProveedorDeCredencialesBDSuplantadas,ICredencialesBDSuplantadas>().UsaCadenaConexion<ConstructorDeCadenaConexionOracleManagedDA>().UsaConexion<ConstructorDeConexionOracleManagedDA>());

			// Both the standard and the policy-based authorization are enabled.
			v_opciones.Autorizacion().Usa(Mvc.Configuraciones.OpcionesDeInyeccionDeAutorizacion.AutorizacionEstandar.Estandar);
			v_opciones.Autorizacion().Usa(Mvc.Configuraciones.OpcionesDeInyeccionDeAutorizacion.AutorizacionEstandar.PorPoliticas);

			v_opciones.ConversoresJson().Incluye<ConversorDynamic>(new ConversorDynamic());
			v_opciones.ConversoresJson().Incluye<ConversorType>(new ConversorType());
			v_opciones.ConversoresJson().Incluye<ConversorSecreto>(new ConversorSecreto());

			v_opciones.Autenticacion().UsaJwtBearer(ref v_opcionesJwt);

			// The authorization provider is resolved from the container per scope. It is the
			// cookie-based ServicioDeAutorizacionSpyApiDeCookie registered further down.
			v_opciones.Redes().UsaPeticionesSpyApi<ServicioDePeticionesWeb>(opciones => opciones.UsaProveedorDeAutorizacion<IServicioDeAutorizacionSpyApi>(s => s.GetRequiredService<IServicioDeAutorizacionSpyApi>(), ServiceLifetime.Scoped).UsaProveedorDeCliente<ProveedorDeClienteHttp>(ServiceLifetime.Scoped));

			v_opciones.UnidadesDeTrabajo().Usa<ProveedorDeUnidadesDeTrabajoEF>();

			// IUnidadDeTrabajo is registered separately from the EF unit-of-work provider above,
			// as a scoped UnidadDeTrabajoObsoleta.
			v_opciones.Servicios().IncluyeScoped<IUnidadDeTrabajo, UnidadDeTrabajoObsoleta>();

			v_opciones.Idiomas().Usa();

			v_opciones.Cors().Usa();

			v_opciones.Servicios().IncluyeScoped<IProveedorDeRutasDeApi, ProveedorDeRutasDeApiBD>();
			v_opciones.Servicios().IncluyeScoped<IServicioDeCookies, ServicioDeCookies>();
			v_opciones.Servicios().IncluyeScoped<IServicioDeAutorizacionSpyApi, ServicioDeAutorizacionSpyApiDeCookie>();

			// Exposes MVC's own serializer options as a singleton, so any service that injects
			// JsonSerializerOptions uses the converters added through AddJsonOptions.
			v_opciones.Servicios().IncluyeSingleton<System.Text.Json.JsonSerializerOptions>(s => s.GetRequiredService<Microsoft.Extensions.Options.IOptions<JsonOptions>>().Value.JsonSerializerOptions);

			// A raw callback on the service collection for what has no option area: Razor Pages
			// and Blazor Server.
			v_opciones.Inyecciones().Usa(services =>
				{
					services.AddRazorPages();

					services.AddServerSideBlazor();
				});

			// Modules run after all defaults, so they can add to or replace them. They get the
			// environment only by name.
			foreach(IModulo v_modulo in p_modulos)
				v_modulo.ConfiguraServicios(v_opciones, p_configuracion, p_entorno.EnvironmentName);

			AjustarOpcionesDeInyeccionDeServiciosPorDefecto(v_opciones, p_configuracion, p_entorno, p_modulos);

			v_opciones.Opciones().CargaOpciones(ref v_opcionesJwt, p_configuracion);

			return v_opciones;
		}
		/// <summary>
		/// HttpContextAccessor is added first. Each helper then reads its own area of the options.
		/// The options helper gets the configuration kept from the constructor.
		/// </summary>
		private void ConfiguraServicios(IServiceCollection p_servicios, ProveedorDeOpcionesDeInyeccion p_opciones)
		{
			p_servicios.AddHttpContextAccessor();


			ConfiguracionDeOpciones.ConfiguraOpciones(p_servicios, p_opciones, this.configuracion);

			ConfiguracionDeTareas.ConfiguraServicioDeTareas(p_servicios, p_opciones);

			ConfiguracionDeBd.ConfiguraBd(p_servicios, p_opciones);
			ConfiguracionDeEF.ConfiguraEF(p_servicios, p_opciones);

			ConfiguracionDeRedes.ConfiguraRedes(p_servicios, p_opciones);

			ConfiguracionDeAutorizacion.ConfiguraAutorizacion(p_servicios, p_opciones);
			ConfiguracionDeAutenticacion.ConfiguraAutenticacion(p_servicios, p_opciones);

			ConfiguracionDeUnidadesDeTrabajo.ConfiguraUnidadesDeTrabajo(p_servicios, p_opciones);

			ConfiguracionDeIdiomas.ConfiguraIdiomas(p_servicios, p_opciones);

			ConfiguracionDeCors.ConfiguraCors(p_servicios, p_opciones);

			ConfiguracionDeServicios.ConfiguraServicios(p_servicios, p_opciones);

			ConfiguracionDeInyecciones.ConfiguraInyecciones(p_servicios, p_opciones);

			// The JSON and filter callbacks capture p_opciones and run only when MVC builds its
			// options.
			var v_builder=p_servicios.AddMvc();

			v_builder.AddJsonOptions(o => { ConfiguracionDeConversoresJson.ConfiguraConversoresJson(o, p_opciones); });
			v_builder.AddMvcOptions(o => { ConfiguracionDeFiltros.ConfiguraFiltros(o, p_opciones); });

			// Makes MVC discover controllers and pages in each module's assembly.
			foreach(IModulo v_modulo in Modulos) 
				v_builder=v_builder.AddApplicationPart(v_modulo.GetType().Assembly);

			// Only assemblies already loaded into the AppDomain when this runs are searched.
			var v_ensamblados=BuscaEnsambladosConTiposDecoradosCon<Inyecciones.Atributos.ServicioAttribute>().ToArray();

			// GetTypes is repeated per assembly. On a load failure the partial list can hold
			// nulls, which the null-conditional filter drops together with non-public types.
			var v_tiposDeServicios=from v_tipo in v_ensamblados.SelectMany(p_ensamblado => { try { return p_ensamblado.GetTypes(); } catch(ReflectionTypeLoadException ex) { return ex.Types; } }) 
								   where v_tipo?.IsVisible==true 
								   let v_atributos=v_tipo.GetCustomAttributes<Inyecciones.Atributos.ServicioAttribute>() 
								   where v_atributos.Any() 
								   select (v_tipo, v_atributos);

			// A type with several ServicioAttribute instances gets one registration for each. The
			// container appends them, so several services can share one Para.
			foreach((Type v_tipo, IEnumerable<Inyecciones.Atributos.ServicioAttribute> v_atributos) in v_tiposDeServicios)
			{
				foreach(var v_atributo in v_atributos)
				{
					Type v_tipoInyectable=v_tipo;

					// An open generic type is closed only when Para is closed. For example, with
					// tipo Repo<> and Para IRepo<Foo>, TiposGenericos {Foo} gives Repo<Foo>. When
					// both are open, the open generic is registered as it is.
					if(v_tipo.IsGenericTypeDefinition && ! v_atributo.Para.IsGenericTypeDefinition)
					{
						v_tipoInyectable=v_tipo.MakeGenericType(v_atributo.TiposGenericos);
					}

					// ServiceLifetime has only these three values, so every attribute leads to a
					// registration.
					switch(v_atributo.Ambito)
					{
						case ServiceLifetime.Transient: p_servicios.AddTransient(v_atributo.Para, v_tipoInyectable); break;
						case ServiceLifetime.Scoped: p_servicios.AddScoped(v_atributo.Para, v_tipoInyectable); break;
						case ServiceLifetime.Singleton: p_servicios.AddSingleton(v_atributo.Para, v_tipoInyectable); break;
					}
				}
			}
		}

		public void Configure(IApplicationBuilder p_aplicacion, IWebHostEnvironment p_entorno)
		{
			// Built fresh on each call, using the environment passed in, not the one stored by the
			// constructor.
			ProveedorDeOpcionesDeConfiguracion v_opciones=this.DameOpcionesDeConfiguracionDeAplicacion(p_entorno, this.Modulos);

			this.ConfiguraAplicacion(p_aplicacion, p_entorno, v_opciones);
		}
		/// <summary>
		/// As with the service options, an override skips the private defaults, the modules and the
		/// hook unless it does that work itself.
		/// </summary>
		protected virtual ProveedorDeOpcionesDeConfiguracion DameOpcionesDeConfiguracionDeAplicacion(IWebHostEnvironment p_entorno, IEnumerable<IModulo> p_modulos) =>
			this.DameOpcionesDeConfiguracionDeAplicacionPorDefecto(p_entorno, p_modulos);

		protected virtual void AjustarOpcionesDeConfiguracionDeAplicacionPorDefecto(ProveedorDeOpcionesDeConfiguracion p_opciones, IWebHostEnvironment p_entorno, IEnumerable<IModulo> p_modulos)
		{
		}
		private ProveedorDeOpcionesDeConfiguracion DameOpcionesDeConfiguracionDeAplicacionPorDefecto(IWebHostEnvironment p_entorno, IEnumerable<IModulo> p_modulos)
		{
			ProveedorDeOpcionesDeConfiguracion v_opciones=new ProveedorDeOpcionesDeConfiguracion();

			// Routing, CORS and endpoints are numbered 0, 1 and 2, keeping CORS between routing
			// and endpoints as ASP.NET Core needs.
			v_opciones.Middlewares().IncluyeRouting(0);

			v_opciones.Middlewares().IncluyeCors(1);

			v_opciones.Middlewares().IncluyeEndpoints(2, endpoints =>
			{
				// The Blazor hub carries the circuit connection. Any other unmatched route falls
				// back to the _Host page, which starts the app.
				endpoints.MapBlazorHub();

				endpoints.MapFallbackToPage("/_Host");
			});

			// es-ES is the default culture, and the other cultures are the rest of the supported
			// list.
			v_opciones.Idiomas().Usa("es-ES", new string[] { "en-GB", "fr-FR", "de-DE", "es", "en", "fr", "de" });
			v_opciones.Trazas().Usa();

			v_opciones.ArchivosEstaticos().Usa();

			foreach(IModulo v_modulo in p_modulos)
				v_modulo.ConfiguraAplicacion(v_opciones, p_entorno);

			this.AjustarOpcionesDeConfiguracionDeAplicacionPorDefecto(v_opciones, p_entorno, p_modulos);

			return v_opciones;
		}
		private void ConfiguraAplicacion(IApplicationBuilder p_aplicacion, IWebHostEnvironment p_entorno, ProveedorDeOpcionesDeConfiguracion p_opciones)
		{
			// These handlers are added before the helpers below, so they sit ahead of all the
			// middlewares those helpers add.
			if(p_entorno.IsDevelopment())
				p_aplicacion.UseDeveloperExceptionPage();
			else
			{
				p_aplicacion.UseHttpsRedirection();

				p_aplicacion.UseExceptionHandler("/Error");
				p_aplicacion.UseHsts();
			}


			// Adds the numbered middlewares, then localisation, traces, configurations and static
			// files, in that order.
			ConfiguracionDeMiddlewares.ConfiguraMiddlewares(p_aplicacion, p_opciones);

			ConfiguracionDeIdiomas.ConfiguraIdiomas(p_aplicacion, p_opciones);

			ConfiguracionDeTrazas.ConfiguraTrazas(p_aplicacion, p_opciones);

			ConfiguracionDeConfiguraciones.ConfiguraConfiguraciones(p_aplicacion, p_opciones);

			ConfiguracionDeArchivosEstaticos.ConfiguraArchivosEstaticos(p_aplicacion, p_opciones);
		}


		/// <summary>
		/// A lazy iterator. Dynamic assemblies are skipped. Any type counts here, public or not;
		/// the caller then keeps only visible types.
		/// </summary>
		private static IEnumerable<Assembly> BuscaEnsambladosConTiposDecoradosCon<T>() where T: Attribute
		{
			foreach(Assembly v_ensamblado in AppDomain.CurrentDomain.GetAssemblies())
			{
				if(!v_ensamblado.IsDynamic)
				{
					Type[] v_tipos;

					// On a partial load the loaded types are still checked. Null entries are
					// skipped in the Any below.
					try { v_tipos=v_ensamblado.GetTypes(); }
					catch(ReflectionTypeLoadException ex) { v_tipos=ex.Types; }

					if(v_tipos!=null)
					{
						bool v_decoradoConT=v_tipos.Any(p_tipo => p_tipo!=null && p_tipo.GetCustomAttributes<T>().Any());

						if(v_decoradoConT) yield return v_ensamblado;
					}
				}
			}
		}
	}
}
