/*
 * Records one NumeroMatricula registered under a single CentroVinico.
 */
namespace REU.Core.Models
{
	public class Matricula
	{
		public int Id { get; set; }
		public string NumeroMatricula { get; set; } = "";
		public int CentroVinicoId { get; set; }

		public CentroVinico? CentroVinico { get; set; }
	}
}
