/*
 * Declares a unit-of-work interface and one class implementing it, both without members.
 */
namespace Dalrazo.CasosDeUso.Modelos
{
	public interface IUnidadDeTrabajo { }
	public class UnidadDeTrabajoObsoleta : IUnidadDeTrabajo { }
}
