/*
 * Records, edits and soft-deletes delivery lines, signing each saved line with an HMAC-SHA256
 * checksum over its fields so that changes made outside this service can be detected. Every write
 * follows the same order: set the state fields, compute the checksum, persist, recompute the
 * entity's accumulated quantities, then refresh the grower's yearly total in its limit record.
 * Edits keep a JSON history of earlier values in RegistoAlteracoes, which the checksum also
 * covers.
 */
using Microsoft.Extensions.Configuration;
using REU.Core.Models;
using REU.Core.Repositories;
using System.Security.Cryptography;
using System.Text;

namespace REU.Core.Services;

public class LinhaEntregaService
{
    private readonly ILinhaEntregaRepository _LinhaRepo;
    private readonly ILimiteProducaoRepository _LimiteRepo;
    private readonly byte[] _HmacKey;

    public LinhaEntregaService(ILinhaEntregaRepository LinhaRepo, ILimiteProducaoRepository LimiteRepo, IConfiguration Config)
    {
        _LinhaRepo = LinhaRepo;
        _LimiteRepo = LimiteRepo;
        // HmacKey must hold Base64 text. A missing value throws, so the service cannot be built
        // without it. Changing the key makes every stored checksum fail validation.
        _HmacKey = Convert.FromBase64String(Config["HmacKey"]
            ?? throw new InvalidOperationException("HmacKey não está configurada em appsettings.json. Gere uma chave com: [Convert]::ToBase64String([Security.Cryptography.RandomNumberGenerator]::GetBytes(32))"));
    }

    // ---- CHECKSUM ----

    public string CalcularChecksum(LinhaEntrega L)
    {
        // Fields are joined with tabs in a fixed order, and null text becomes an empty string.
        // Changing the order or formatting invalidates existing checksums. Id, Checksum and
        // QuantidadeAcumulada are not hashed, so accumulated quantities can be recomputed without
        // re-signing lines.
        var Campos = string.Join("\t",
            L.EntidadeId, L.Sequencial, L.Data, L.Hora,
            L.NumeroViticultor, L.Dicofre, L.Matricula, L.Cor,
            L.Quantidade, L.Estado,
            L.Observacoes ?? "", L.RegistoAlteracoes ?? "");

        using var Hmac = new HMACSHA256(_HmacKey);
        var Bytes = Hmac.ComputeHash(Encoding.UTF8.GetBytes(Campos));
        return Convert.ToHexString(Bytes).ToLower();
    }

    public bool ValidarChecksum(LinhaEntrega L)
    {
        return L.Checksum == CalcularChecksum(L);
    }

    // ---- ADICIONAR ----

    public async Task<LinhaEntrega> AdicionarAsync(LinhaEntrega Linha)
    {
        // Gerar sequencial automaticamente
        var Seq = await _LinhaRepo.ProximoSequencialAsync(Linha.EntidadeId);

        // Sequencial, Estado and RegistoAlteracoes are all hashed, so they are set before the
        // checksum is computed.
        Linha.Sequencial = Seq;
        Linha.Estado = "";
        Linha.RegistoAlteracoes = null;
        Linha.Checksum = CalcularChecksum(Linha);

        var Nova = await _LinhaRepo.AdicionarAsync(Linha);

        // Recalcular acumulados
        await _LinhaRepo.AtualizarAcumuladosAsync(Linha.EntidadeId);

        // Atualizar limite de quantidade do ano
        await AtualizarLimiteAsync(Linha.EntidadeId, Linha.NumeroViticultor);

        return Nova;
    }

    // ---- EDITAR ----

    public async Task<LinhaEntrega> EditarAsync(LinhaEntrega Linha, LinhaEntrega Original)
    {
        // Guardar registo de alterações da linha original
        var RegistoAnterior = new
        {
            DtHrAlt = DateTime.Now.ToString("yyyyMMddHHmm"),
            DadosAtuais = new
            {
                Data = Original.Data,
                Hora = Original.Hora,
                Viticultor = Original.NumeroViticultor,
                Dicofre = Original.Dicofre,
                Matricula = Original.Matricula,
                Cor = Original.Cor,
                Quantidade = Original.Quantidade,
                Observacoes = Original.Observacoes
            }
        };

        // Adiciona ao array de registos existentes
        var Alteracoes = Original.RegistoAlteracoes == null
            ? new List<object>()
            : System.Text.Json.JsonSerializer.Deserialize<List<object>>(Original.RegistoAlteracoes) ?? new List<object>();

        // Each edit appends one entry with the timestamp and the original's values. Earlier
        // entries are read back as JSON and re-serialized with their content kept.
        Alteracoes.Add(RegistoAnterior);

        Linha.Estado = "C";
        Linha.RegistoAlteracoes = System.Text.Json.JsonSerializer.Serialize(Alteracoes);
        Linha.Checksum = CalcularChecksum(Linha);

        var Atualizada = await _LinhaRepo.AtualizarAsync(Linha);

        // Recalcular acumulados
        await _LinhaRepo.AtualizarAcumuladosAsync(Linha.EntidadeId);

        // Atualizar limite do viticultor original e novo
        if (Original.NumeroViticultor != Linha.NumeroViticultor)
            await AtualizarLimiteAsync(Linha.EntidadeId, Original.NumeroViticultor);
        // The new grower is always refreshed. When the line changed grower, the check above
        // refreshes the original grower too, so both totals are recomputed.
        await AtualizarLimiteAsync(Linha.EntidadeId, Linha.NumeroViticultor);

        return Atualizada;
    }

    // ---- ELIMINAR (soft delete) ----

    public async Task EliminarAsync(LinhaEntrega Linha)
    {
        // Deletion only sets Estado to "D" and re-signs the line. The row stays stored and is then
        // left out by the exporters.
        Linha.Estado = "D";
        Linha.Checksum = CalcularChecksum(Linha);

        await _LinhaRepo.AtualizarAsync(Linha);
        await _LinhaRepo.AtualizarAcumuladosAsync(Linha.EntidadeId);
        await AtualizarLimiteAsync(Linha.EntidadeId, Linha.NumeroViticultor);
    }

    // ---- DETECÇÃO DE TAMPERING ----

    /// <summary>Devolve linhas com checksum inválido (dados alterados externamente).</summary>
    public async Task<List<LinhaEntrega>> ObterLinhasComChecksumInvalidoAsync(int EntidadeId)
    {
        var Todas = await _LinhaRepo.ObterPorEntidadeAsync(EntidadeId, true);
        // Each line's checksum is recomputed and compared with the stored one. For example, a
        // Quantidade changed directly in storage makes that line appear here.
        return Todas.Where(L => !ValidarChecksum(L)).ToList();
    }

    // ---- PRIVADO ----

    private async Task AtualizarLimiteAsync(int EntidadeId, string NumeroViticultor)
    {
        // A grower without a limit record is skipped. Otherwise its QuantidadeAno becomes the sum
        // of its lines' Quantidade.
        var Limite = await _LimiteRepo.ObterAsync(EntidadeId, NumeroViticultor);
        if (Limite == null) return;

        var Linhas = await _LinhaRepo.ObterPorViticultorAsync(EntidadeId, NumeroViticultor);
        Limite.QuantidadeAno = Linhas.Sum(L => L.Quantidade);

        await _LimiteRepo.GuardarAsync(Limite);
    }
}
