/*
 * Authentication and authorization setup. JWT bearer validation is built from issuer, audience and
 * key settings, and static methods apply the authentication and authorization areas to the service
 * collection.
 */
using System.Text;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.IdentityModel.Tokens;

namespace Dalrazo.Autenticacion.Configuraciones
{
	public class OpcionesDeSid { }

	public class OpcionesDeJwt
	{
		public string Emisor { get; set; }
		public string Audiencia { get; set; }
		public string Clave { get; set; }
	}

	public class ConfiguracionDeAutenticacion : AccionesDeInyeccion
	{
		public void UsaJwtBearer(ref OpcionesDeJwt p_opciones)
		{
			// A lambda cannot capture a ref parameter, so the reference is copied to a local. The
			// settings are read only when the JwtBearer options are built, and a null Clave then
			// makes GetBytes throw.
			OpcionesDeJwt v_jwt=p_opciones;
			this.Usa(s => s.AddAuthentication(JwtBearerDefaults.AuthenticationScheme).AddJwtBearer(o => o.TokenValidationParameters=new TokenValidationParameters
				{ ValidIssuer=v_jwt.Emisor, ValidAudience=v_jwt.Audiencia, IssuerSigningKey=new SymmetricSecurityKey(Encoding.UTF8.GetBytes(v_jwt.Clave)) }));
		}
		public static void ConfiguraAutenticacion(IServiceCollection p_servicios, ProveedorDeOpcionesDeInyeccion p_opciones) => p_opciones.Autenticacion().Aplica(p_servicios);
	}

	public static class ConfiguracionDeAutorizacion
	{
		public static void ConfiguraAutorizacion(IServiceCollection p_servicios, ProveedorDeOpcionesDeInyeccion p_opciones) => p_opciones.Autorizacion().Aplica(p_servicios);
	}
}

namespace Dalrazo.Autenticacion.Servicios
{
	public class ServicioDeAutorizacionSpyApiDeCookie : Redes.Servicios.IServicioDeAutorizacionSpyApi { }
}
