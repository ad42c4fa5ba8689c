/*
 * Checks the entity signature and the matricula rules without any database, so the class does not
 * derive from BaseDados.
 */
using REU.Core.Models;
using REU.Core.Services;

namespace REU.Core.Tests;

public class ValidacaoTests
{
    [Fact]
    public void AssinaturaDaEntidadeSoValeParaOsMesmosDados()
    {
        var Entidade = new Entidade { NumeroEntidade = "E1", Nome = "Adega", Username = "adega" };
        Entidade.Assinatura = SecurityHelper.CalcularAssinatura("E1", "Adega", "adega");

        Assert.True(Entidade.IsAssinaturaValida);
        // Validation accepts the signature in upper case.
        Assert.True(SecurityHelper.ValidarAssinatura("E1", "Adega", "adega", Entidade.Assinatura.ToUpperInvariant()));
        Entidade.Nome = "Outra";
        // Changing the name makes the stored signature invalid.
        Assert.False(Entidade.IsAssinaturaValida);
        Assert.False(SecurityHelper.ValidarAssinatura("E1", "Adega", "adega", ""));
    }

    /// <summary>
    /// Besides the dashed patterns, plain words pass, even with spaces around them.
    /// </summary>
    [Theory]
    [InlineData("A-12345")]
    [InlineData("AA-12-BB")]
    [InlineData("12-AB-34")]
    [InlineData("12-34-AB")]
    [InlineData("AB-12-34")]
    [InlineData("AB-CD-12")]
    [InlineData("12-AB-CD")]
    [InlineData(" caixas ")]
    [InlineData("TRATOR")]
    public void MatriculasDosPadroesSaoValidas(string Matricula) => Assert.True(MatriculaValidator.IsValid(Matricula));

    /// <summary>
    /// An empty string fails, and so does a plate written without dashes.
    /// </summary>
    [Theory]
    [InlineData("")]
    [InlineData("AA12BB")]
    public void OutrosTextosNaoSaoMatriculas(string Matricula) => Assert.False(MatriculaValidator.IsValid(Matricula));

    [Fact]
    public void MatriculasSaoFormatadasENormalizadas()
    {
        Assert.Equal("AA-12-BB", MatriculaValidator.Formatar("aa12bb"));
        Assert.Equal("A-12345", MatriculaValidator.Formatar("A12345"));
        Assert.Equal("CAIXAS", MatriculaValidator.Formatar("caixas"));
        // Text that matches no pattern is only upper-cased and gets no dashes.
        Assert.Equal("ABC1234", MatriculaValidator.Formatar("abc1234"));
        // Blank input formats to an empty string.
        Assert.Equal("", MatriculaValidator.Formatar(" "));
        Assert.Equal("AA-12-BB", MatriculaValidator.Normalizar(" aa-12-bb "));
        Assert.Contains("aa-00-aa", MatriculaValidator.GetErrorMessage());
    }
}
