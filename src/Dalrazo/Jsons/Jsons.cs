/*
 * Converters for System.Text.Json and a list that adds them to MVC's JsonOptions. A Type is
 * written as its assembly-qualified name and a SecureString as plain text. Values declared as
 * object are read back as ExpandoObject, lists, strings, numbers or booleans.
 */
using System.Dynamic;
using System.Net;
using System.Security;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Mvc;

namespace Dalrazo.Jsons.Conversores
{
	public class ConversorType : JsonConverter<Type>
	{
		/// <summary>
		/// Type.GetType returns null when the name cannot be resolved, so an unknown type name is
		/// read as null.
		/// </summary>
		public override Type Read(ref Utf8JsonReader p_lector, Type p_tipo, JsonSerializerOptions p_opciones) => Type.GetType(p_lector.GetString());
		public override void Write(Utf8JsonWriter p_escritor, Type p_valor, JsonSerializerOptions p_opciones) => p_escritor.WriteStringValue(p_valor.AssemblyQualifiedName);
	}

	public class ConversorDynamic : JsonConverter<object>
	{
		/// <summary>
		/// Objects and arrays are read with the same options, so their members of type object come
		/// back through this converter when it is registered there. Numbers try Int64 first: 1
		/// becomes a long and 2.5 a double. Any other token is read as a boolean.
		/// </summary>
		public override object Read(ref Utf8JsonReader p_lector, Type p_tipo, JsonSerializerOptions p_opciones) => p_lector.TokenType switch
			{
				JsonTokenType.StartObject => JsonSerializer.Deserialize<ExpandoObject>(ref p_lector, p_opciones),
				JsonTokenType.StartArray => JsonSerializer.Deserialize<List<object>>(ref p_lector, p_opciones),
				JsonTokenType.String => p_lector.GetString(),
				JsonTokenType.Number => p_lector.TryGetInt64(out long v_entero) ? (object)v_entero : p_lector.GetDouble(),
				_ => p_lector.GetBoolean()
			};
		/// <summary>
		/// Serializes by the value's runtime type rather than as object.
		/// </summary>
		public override void Write(Utf8JsonWriter p_escritor, object p_valor, JsonSerializerOptions p_opciones) => JsonSerializer.Serialize(p_escritor, p_valor, p_valor.GetType(), p_opciones);
	}

	public class ConversorSecreto : JsonConverter<SecureString>
	{
		public override SecureString Read(ref Utf8JsonReader p_lector, Type p_tipo, JsonSerializerOptions p_opciones) => new NetworkCredential("", p_lector.GetString()).SecurePassword;
		/// <summary>
		/// The password is written to the JSON as plain text, and Read turns that text back into a
		/// SecureString.
		/// </summary>
		public override void Write(Utf8JsonWriter p_escritor, SecureString p_valor, JsonSerializerOptions p_opciones) => p_escritor.WriteStringValue(new NetworkCredential("", p_valor).Password);
	}

	public class ConfiguracionDeConversoresJson : ListaDeAcciones<JsonOptions>
	{
		/// <summary>
		/// Converters are added to the options in the order their actions run when
		/// ConfiguraConversoresJson applies the list.
		/// </summary>
		public void Incluye<T>(T p_conversor) where T: JsonConverter => this.Usa(o => o.JsonSerializerOptions.Converters.Add(p_conversor));
		public static void ConfiguraConversoresJson(JsonOptions p_json, ProveedorDeOpcionesDeInyeccion p_opciones) => p_opciones.ConversoresJson().Aplica(p_json);
	}
}
