/*
 * Defines the JSON bodies of a submission exchange. A SubmissionRequest carries one site's
 * NumeroIVV, Dicofre and location and nests its entities, each with its own list of lines. A
 * SubmissionResponse returns a number, a status and a list of SubmissionError items.
 * JsonPropertyName fixes every key, so renaming a C# property leaves the JSON unchanged. The
 * response keys are matched exactly as written, upper case included, unless the serializer is set
 * to ignore case. ViticultorDto is a plain number and name pair.
 */
using System.Text.Json.Serialization;

namespace REU.Core.Models.Dtos;

public class SubmissionRequest
{
	[JsonPropertyName("numeroIVV")]
	public string NumeroIVV { get; set; } = "";

	[JsonPropertyName("dicofre")]
	public string Dicofre { get; set; } = "";

	[JsonPropertyName("localizacao")]
	public string Localizacao { get; set; } = "";

	[JsonPropertyName("entidades")]
	public List<EntityLinhas> Entidades { get; set; } = [];
}

public class EntityLinhas
{
	/// <summary>
	/// Nullable, so an entity may be sent without a username.
	/// </summary>
	[JsonPropertyName("username")]
	public string? Username { get; set; }

	[JsonPropertyName("numeroEntidade")]
	public string NumeroEntidade { get; set; } = "";

	[JsonPropertyName("nome")]
	public string Nome { get; set; } = "";

	[JsonPropertyName("linhas")]
	public List<LinhaItem> Linhas { get; set; } = [];
}

public class LinhaItem
{
	[JsonPropertyName("sequencial")]
	public int Sequencial { get; set; }

	[JsonPropertyName("numeroViticultor")]
	public string NumeroViticultor { get; set; } = "";

	[JsonPropertyName("dicofre")]
	public string Dicofre { get; set; } = "";

	/// <summary>
	/// Data and Hora travel as plain integers, as LinhaEntrega stores them.
	/// </summary>
	[JsonPropertyName("data")]
	public int Data { get; set; }

	[JsonPropertyName("hora")]
	public int Hora { get; set; }

	[JsonPropertyName("matricula")]
	public string Matricula { get; set; } = "";

	/// <summary>
	/// A string here, while LinhaEntrega.Cor is a single char, so mapping between them has to
	/// convert.
	/// </summary>
	[JsonPropertyName("cor")]
	public string Cor { get; set; } = "";

	[JsonPropertyName("quantidade")]
	public int Quantidade { get; set; }

	[JsonPropertyName("quantidadeAcumulada")]
	public int QuantidadeAcumulada { get; set; }

	[JsonPropertyName("estado")]
	public string Estado { get; set; } = "";

	[JsonPropertyName("observacoes")]
	public string Observacoes { get; set; } = "";

	[JsonPropertyName("checksum")]
	public string Checksum { get; set; } = "";

	/// <summary>
	/// Nullable, so a line may carry no original insertion time.
	/// </summary>
	[JsonPropertyName("dtinsertOriginal")]
	public DateTime? DtInsertOriginal { get; set; }

	[JsonPropertyName("registoAlteracoes")]
	public string RegistoAlteracoes { get; set; } = "";
}

public class SubmissionResponse
{
	[JsonPropertyName("LOGNUM")]
	public int LOGNUM { get; set; }

	[JsonPropertyName("LOGSTS")]
	public string LOGSTS { get; set; } = "";

	[JsonPropertyName("Erros")]
	public List<SubmissionError> Erros { get; set; } = [];
}

public class SubmissionError
{
	/// <summary>
	/// Nullable, so an error need not point at a particular line.
	/// </summary>
	[JsonPropertyName("Linha")]
	public int? Linha { get; set; }

	[JsonPropertyName("Entidade")]
	public string Entidade { get; set; } = "";

	[JsonPropertyName("Codigo")]
	public string Codigo { get; set; } = "";

	[JsonPropertyName("Descricao")]
	public string Descricao { get; set; } = "";
}

public class ViticultorDto
{
	[JsonPropertyName("numeroViticultor")]
	public string NumeroViticultor { get; set; } = "";

	[JsonPropertyName("nome")]
	public string Nome { get; set; } = "";
}
