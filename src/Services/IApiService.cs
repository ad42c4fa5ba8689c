/*
 * Declares asynchronous remote operations: six return a RegistoSubmissao describing the outcome,
 * while key validation, a single viticultor lookup and server time return their own types. Every
 * method accepts an optional CancellationToken.
 */
using REU.Core.Models;
using REU.Core.Models.Dtos;

namespace REU.Core.Services;

/// <summary>
/// Outcome of ValidarApiKeyAsync; Mensagem, TotalDeclaracoes and AnoDeclaracoes are nullable, so
/// callers must handle their absence.
/// </summary>
public sealed record ApiKeyValidacaoResultado(
    bool Valida,
    string? Mensagem,
    int? TotalDeclaracoes,
    int? AnoDeclaracoes);

public interface IApiService
{
    Task<RegistoSubmissao> SubmeterEntregasAsync(int ano, CancellationToken ct = default);
    Task<RegistoSubmissao> ObterEstadoSubmissaoAsync(int ano, CancellationToken ct = default);
    Task<RegistoSubmissao> ObterViticultoresAnoAnteriorAsync(int ano, int centroVinicoId, List<string> numerosEntidade, CancellationToken ct = default);
    Task<RegistoSubmissao> ObterConcelhosFreguesiasAsync(CancellationToken ct = default);

    /// <summary>
    /// FecharVindimaAsync and ValidarFechoVindimaAsync share the same parameters; entidadeId is
    /// optional while numeroEntidade is a required string.
    /// </summary>
    Task<RegistoSubmissao> FecharVindimaAsync(int ano, string numeroIVV, string numeroEntidade, int? entidadeId, CancellationToken ct = default);

    Task<RegistoSubmissao> ValidarFechoVindimaAsync(int ano, string numeroIVV, string numeroEntidade, int? entidadeId, CancellationToken ct = default);

    Task<ApiKeyValidacaoResultado> ValidarApiKeyAsync(CancellationToken ct = default);

    Task<ViticultorDto?> ObterViticultorPorNumeroAsync(string numeroViticultor, CancellationToken ct = default);

    Task<DateTime?> ObterHoraServidorAsync(CancellationToken ct = default);
}
