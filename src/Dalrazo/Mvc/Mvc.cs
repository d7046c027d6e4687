/*
 * Registers either the core authorization services or the policy evaluator, chosen by the enum
 * value.
 */
namespace Dalrazo.Mvc.Configuraciones
{
	public class OpcionesDeInyeccionDeAutorizacion : AccionesDeInyeccion
	{
		public enum AutorizacionEstandar { Estandar, PorPoliticas }
		/// <summary>
		/// The discard turns the conditional expression into a statement, which an Action lambda
		/// body requires.
		/// </summary>
		public void Usa(AutorizacionEstandar p_autorizacion) => this.Usa(s => _=p_autorizacion==AutorizacionEstandar.Estandar ? s.AddAuthorizationCore() : s.AddAuthorizationPolicyEvaluator());
	}
}
