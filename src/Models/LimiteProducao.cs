/*
 * Holds the Limite and QuantidadeAno for one NumeroViticultor within one entity, with navigations
 * to Entidade and Viticultor.
 */
namespace REU.Core.Models;

public class LimiteProducao
{
	public int Id { get; set; }
	public int EntidadeId { get; set; }
	public string NumeroViticultor { get; set; } = "";
	public int Limite { get; set; }
	public int QuantidadeAno { get; set; }

	public Entidade? Entidade { get; set; }
	public Viticultor? Viticultor { get; set; }
}
