using System.Text.RegularExpressions;
using System.Linq;

namespace REU.Core.Services;

/// <summary>
/// Valida matrículas portuguesas em 7 padrões oficiais e palavras especiais
/// </summary>
public static class MatriculaValidator
{
    // Padrões regex para validação (com hífens)
    private static readonly Regex[] Padroes = new[]
    {
        new Regex(@"^[A-Z]-\d{5}$", RegexOptions.Compiled),              // l-00000
        new Regex(@"^[A-Z]{2}-\d{2}-[A-Z]{2}$", RegexOptions.Compiled),  // aa-00-aa
        new Regex(@"^\d{2}-[A-Z]{2}-\d{2}$", RegexOptions.Compiled),     // 00-bb-00
        new Regex(@"^\d{2}-\d{2}-[A-Z]{2}$", RegexOptions.Compiled),     // 00-00-cc
        new Regex(@"^[A-Z]{2}-\d{2}-\d{2}$", RegexOptions.Compiled),     // dd-00-00
        new Regex(@"^[A-Z]{2}-[A-Z]{2}-\d{2}$", RegexOptions.Compiled),  // aa-bb-00
        new Regex(@"^\d{2}-[A-Z]{2}-[A-Z]{2}$", RegexOptions.Compiled),  // 00-bb-cc
    };

    // Palavras especiais válidas
    private static readonly string[] PalavrasEspeciais = { "CAIXAS", "TRATOR" };

    /// <summary>
    /// Valida se a matrícula corresponde a um dos 7 padrões oficiais ou a uma palavra especial
    /// </summary>
    /// <param name="matricula">Matrícula a validar</param>
    /// <returns>True se válida, False se inválida</returns>
    public static bool IsValid(string matricula)
    {
        if (string.IsNullOrWhiteSpace(matricula))
            return false;

        // Input is trimmed and upper-cased before matching, so lower case passes. Inner spaces are
        // not removed.
        var matriculaLimpa = matricula.Trim().ToUpperInvariant();

        // Verificar palavras especiais
        if (PalavrasEspeciais.Contains(matriculaLimpa))
            return true;

        // Validar contra padrões regex
        return Padroes.Any(p => p.IsMatch(matriculaLimpa));
    }

    /// <summary>
    /// Retorna mensagem de erro descritiva
    /// </summary>
    public static string GetErrorMessage()
    {
        return "Formato de matrícula inválido. Formatos aceites (com ou sem hífens): l-00000, aa-00-aa, 00-bb-00, 00-00-cc, dd-00-00, aa-bb-00, 00-bb-cc, caixas, trator";
    }

    /// <summary>
    /// Normaliza matrícula (remove espaços, maiúsculas, mantém hífens)
    /// </summary>
    public static string Normalizar(string matricula)
    {
        return matricula?.Trim().ToUpperInvariant() ?? string.Empty;
    }

    /// <summary>
    /// Formata matrícula sem hífens para formato com hífens
    /// </summary>
    public static string Formatar(string matricula)
    {
        if (string.IsNullOrWhiteSpace(matricula))
            return string.Empty;

        var limpa = matricula.Trim().ToUpperInvariant();

        // Special words come back upper-cased, with no hyphens added.
        if (PalavrasEspeciais.Contains(limpa))
            return limpa;

        // Strips everything except A-Z and 0-9, hyphens and spaces included.
        var semHifen = Regex.Replace(limpa, @"[^A-Z0-9]", "");

        // Only a six-character result is reshaped. Any other length is returned trimmed and
        // upper-cased.
        if (semHifen.Length == 6)
        {
            // Padrão com letra inicial seguida de 5 dígitos: l-00000
            if (char.IsLetter(semHifen[0]))
            {
                // For example, "A12345" becomes "A-12345". A leading letter followed by anything
                // other than five digits falls through to pairs, so "AA00AA" becomes "AA-00-AA".
                if (semHifen[1..].All(char.IsDigit))
                    return $"{semHifen[0]}-{semHifen[1..]}";
            }
            // Todos os outros padrões: formato XX-XX-XX
            return $"{semHifen[..2]}-{semHifen[2..4]}-{semHifen[4..]}";
        }

        return limpa;
    }
}
