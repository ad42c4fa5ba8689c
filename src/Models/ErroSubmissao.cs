/*
 * Stores one error from a submission, tied to its RegistoSubmissao, with an optional entity and
 * stack trace.
 */
namespace REU.Core.Models;

public class ErroSubmissao
{
	public int Id { get; set; }
	public int RegistoSubmissaoId { get; set; }

	public TipoErro TipoErro { get; set; }
	public int? EntidadeId { get; set; }
	public string Descricao { get; set; } = "";
	public string? StackTrace { get; set; }
	public DateTime DataErro { get; set; }

	public RegistoSubmissao? RegistoSubmissao { get; set; }
}
