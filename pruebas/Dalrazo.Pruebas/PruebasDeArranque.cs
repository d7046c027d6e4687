/*
 * Integration tests that start the real startup in an in-memory test server and check what it
 * wires up: the page and the Blazor hub, JWT validation values, the JSON converters, service
 * registrations from attributes and modules, CORS, localization, and the HTTPS redirect outside
 * Development. ArranqueDePrueba adds ModuloDePrueba to the base startup. That module contributes a
 * controller route, an Entorno singleton and a terminal handler that echoes the current culture.
 * Each test builds and starts its own host through Arranca, so no state passes between tests.
 */
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.Options;
using Microsoft.IdentityModel.Tokens;
using Dalrazo.Inyecciones.Modelos;
using Xunit;

namespace Dalrazo.Pruebas
{
	public record Entorno(string Nombre);

	/// <summary>
	/// Singleton lifetime means the root provider and a scope must return the same instance, which
	/// RegistraLosServiciosYLosDelModulo checks with Assert.Same.
	/// </summary>
	[Inyecciones.Atributos.Servicio(typeof(Generico<int>), TiposGenericos=[typeof(int)], Ambito=ServiceLifetime.Singleton)]
	public class Generico<T> { }

	public class ControladorDePrueba : ControllerBase
	{
		[HttpGet("prueba")]
		public object Get() => new { Tipo=typeof(int), Secreto=new System.Net.NetworkCredential("", "s").SecurePassword };
	}

	public class ModuloDePrueba : IModulo
	{
		/// <summary>
		/// Captures the environment name it receives, so the Entorno singleton records it and the
		/// Staging test can read it back.
		/// </summary>
		public void ConfiguraServicios(ProveedorDeOpcionesDeInyeccion p_opciones, IConfiguration p_configuracion, string p_entorno) =>
			p_opciones.Inyecciones().Usa(s => s.AddSingleton(new Entorno(p_entorno)));
		public void ConfiguraAplicacion(ProveedorDeOpcionesDeConfiguracion p_opciones, IWebHostEnvironment p_entorno)
		{
			// Order 3 places endpoint mapping after middleware registered with a lower order;
			// entries with equal orders keep the order they were registered in.
			p_opciones.Middlewares().IncluyeEndpoints(3, e => e.MapControllers());
			// Run is terminal, so a request nothing earlier handles, such as /cultura.txt, ends
			// here with the culture that request localization chose.
			p_opciones.Configuraciones().Usa(a => a.Run(c => c.Response.WriteAsync(System.Globalization.CultureInfo.CurrentCulture.Name)));
		}
	}

	public class ArranqueDePrueba(IConfiguration p_configuracion, IWebHostEnvironment p_entorno) : Blazor.Aplicacion.Server.Arranque(p_configuracion, p_entorno)
	{
		protected override IEnumerable<IModulo> Modulos => [new ModuloDePrueba()];
	}

	public class PruebasDeArranque
	{
		/// <summary>
		/// The application key sets the application name to the example project. The three Jwt
		/// settings supply a fixed issuer, audience and key, which
		/// ValidaElJwtConLasOpcionesCargadas expects to find back.
		/// </summary>
		private static Task<IHost> Arranca(string p_entorno="Development") =>
			new HostBuilder().ConfigureWebHost(w => w.UseTestServer().UseStartup<ArranqueDePrueba>().UseEnvironment(p_entorno).UseSetting(WebHostDefaults.ApplicationKey, "Dalrazo.Ejemplo")
				.UseSetting("Jwt:Emisor", "E").UseSetting("Jwt:Audiencia", "A").UseSetting("Jwt:Clave", "C")).StartAsync();

		[Fact]
		public async Task SirveLaPaginaYElHub()
		{
			var v_cliente=(await Arranca()).GetTestClient();
			Assert.Contains("<h1>Dalrazo</h1>", await v_cliente.GetStringAsync("/"));
			(await v_cliente.PostAsync("/_blazor/negotiate?negotiateVersion=1", null)).EnsureSuccessStatusCode();
		}

		[Fact]
		public async Task ValidaElJwtConLasOpcionesCargadas()
		{
			var v_validacion=(await Arranca()).Services.GetService<IOptionsMonitor<JwtBearerOptions>>().Get("Bearer").TokenValidationParameters;
			// The key is compared as text by decoding the symmetric key bytes as UTF-8, the same
			// encoding UsaJwtBearer uses to build it.
			Assert.Equal(("E", "A", "C"), (v_validacion.ValidIssuer, v_validacion.ValidAudience, Encoding.UTF8.GetString(((SymmetricSecurityKey)v_validacion.IssuerSigningKey).Key)));
		}

		[Fact]
		public async Task ConvierteJson()
		{
			var v_host=await Arranca();
			var v_opciones=v_host.Services.GetService<JsonSerializerOptions>();
			dynamic v_objeto=JsonSerializer.Deserialize<object>("{\"a\":[1,2.5],\"b\":{\"c\":\"d\"}}", v_opciones);
			// The test expects camel-cased names, the Type as its assembly-qualified name and the
			// SecureString as plain text, which is how ConversorType and ConversorSecreto write
			// them.
			Assert.Equal("{\"tipo\":\""+typeof(int).AssemblyQualifiedName+"\",\"secreto\":\"s\"}", await v_host.GetTestClient().GetStringAsync("/prueba"));
			// ConversorDynamic reads 1 with TryGetInt64 and gets a long, while 2.5 fails that
			// check and is read as a double.
			Assert.Equal((1L, 2.5, "d"), ((long)(object)v_objeto.a[0], (double)v_objeto.a[1], (string)v_objeto.b.c));
			Assert.Equal(typeof(int), JsonSerializer.Deserialize<Type>("\""+typeof(int).AssemblyQualifiedName+"\"", v_opciones));
		}

		[Fact]
		public async Task RegistraLosServiciosYLosDelModulo()
		{
			var v_host=await Arranca("Staging");
			var v_servicios=v_host.Services.CreateScope().ServiceProvider;
			Assert.Same(v_host.Services.GetService<Generico<int>>(), Assert.IsType<Generico<int>>(v_servicios.GetService<Generico<int>>()));
			Assert.IsType<Autenticacion.Servicios.ServicioDeAutorizacionSpyApiDeCookie>(v_servicios.GetService<Redes.Servicios.IServicioDeAutorizacionSpyApi>());
			Assert.Equal("Staging", v_servicios.GetService<Entorno>().Nombre);
		}

		[Fact]
		public async Task MontaLaTuberia()
		{
			var v_cliente=(await Arranca()).GetTestClient();
			// With no Accept-Language header, the culture falls back to es-ES.
			Assert.Equal("es-ES", await v_cliente.GetStringAsync("/cultura.txt"));
			// The second request adds an Origin and fr-FR, and expects the wildcard CORS origin
			// header plus the requested culture.
			v_cliente.DefaultRequestHeaders.Add("Origin", "http://otro");
			v_cliente.DefaultRequestHeaders.Add("Accept-Language", "fr-FR");
			var v_respuesta=await v_cliente.GetAsync("/cultura.txt");
			Assert.Equal(("*", "fr-FR"), (v_respuesta.Headers.GetValues("Access-Control-Allow-Origin").Single(), await v_respuesta.Content.ReadAsStringAsync()));
		}

		[Fact]
		public async Task FueraDeDesarrolloExigeHttps()
		{
			// Outside Development the request is expected to be redirected to a Location whose
			// scheme is https.
			Assert.Equal("https", (await (await Arranca("Production")).GetTestClient().GetAsync("/prueba")).Headers.Location.Scheme);
		}
	}
}
