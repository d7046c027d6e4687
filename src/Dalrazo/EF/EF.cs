/*
 * Declares a single provider class that has no members.
 */
namespace Dalrazo.EF.Servicios
{
	public class ProveedorDeUnidadesDeTrabajoEF { }
}
