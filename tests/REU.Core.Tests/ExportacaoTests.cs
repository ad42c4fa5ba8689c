/*
 * Exercises the XML, Excel and PDF exports of ImportExportService on the same delivery lines. The
 * lines are registered through the line service, so their sequence numbers and accumulated
 * quantities are real values. Every test starts from RegistarLinhasAsync, which includes a deleted
 * line, and checks that each format leaves it out. The PDF is checked as text extracted by the
 * external pdftotext tool, which must be on the PATH.
 */
using System.Diagnostics;
using System.Xml.Linq;
using ClosedXML.Excel;
using REU.Core.Models;
using REU.Core.Repositories;
using REU.Core.Services;

namespace REU.Core.Tests;

public class ExportacaoTests : BaseDados
{
    /// <summary>
    /// Tres linhas registadas pelo servico, a segunda eliminada; devolve-as todas, com a eliminada.
    /// </summary>
    async Task<List<LinhaEntrega>> RegistarLinhasAsync()
    {
        await PrepararAnoAsync();
        var Servico = CriarLinhaService();
        await Servico.AdicionarAsync(NovaLinha(Entidade.Id, 1200));
        // The 800 line takes sequence 2 and is deleted at once, so sequence 3 accumulates 1200 +
        // 950 = 2150.
        await Servico.EliminarAsync(await Servico.AdicionarAsync(NovaLinha(Entidade.Id, 800)));
        await Servico.AdicionarAsync(NovaLinha(Entidade.Id, 950, 20251002));
        // Passing true includes the deleted line, so the exporters receive it and must filter it
        // out themselves.
        return await new LinhaEntregaRepository(DbService).ObterPorEntidadeAsync(Entidade.Id, true);
    }

    /// <summary>
    /// A new service is built on each access, and it needs only the viticultor repository.
    /// </summary>
    ImportExportService Servico => new(new ViticultorRepository(DbService));

    [Fact]
    public async Task XmlTemCentroAnoEEntregasNaoEliminadas()
    {
        var Linhas = await RegistarLinhasAsync();

        var Doc = XDocument.Load(new MemoryStream(await Servico.ExportarLinhasXmlAsync(Linhas, "IVV1", 2025)));

        Assert.Equal(("IVV1", "2025"), ((string)Doc.Root!.Attribute("NumeroIVV")!, (string)Doc.Root.Attribute("Ano")!));
        var Entregas = Doc.Root.Elements("Entrega").ToList();
        // Sequence 2 is missing because it was deleted, and dates stored as 20250915 come out as
        // ISO text.
        Assert.Equal(new[] { "1", "3" }, Entregas.Select(E => (string)E.Element("Seq")!));
        Assert.Equal(new[] { "2025-09-15", "2025-10-02" }, Entregas.Select(E => (string)E.Element("Data")!));
        // Hora 905 is written as 09:05, and the accumulated quantity is written with two decimals.
        Assert.Equal(("09:05", "V1", "2150.00"), ((string)Entregas[1].Element("Hora")!, (string)Entregas[1].Element("Viticultor")!, (string)Entregas[1].Element("QAcumulada")!));
    }

    [Fact]
    public async Task ExcelTemCabecalhoEUmaLinhaPorEntrega()
    {
        var Linhas = await RegistarLinhasAsync();

        using var Wb = new XLWorkbook(new MemoryStream(await Servico.ExportarLinhasExcelAsync(Linhas, "Adega", 2025)));

        var Ws = Wb.Worksheet("Entregas");
        Assert.Equal(new[] { "Seq", "Data", "Hora", "Viticultor", "CEF", "Matrícula", "Cor", "Observações", "Qtd", "Q.Acum." },
            Ws.Row(1).Cells(1, 10).Select(C => C.GetString()));
        // The sheet holds the header plus two deliveries, and the deleted line gets no row.
        Assert.Equal(3, Ws.LastRowUsed()!.RowNumber());
        // Numeric cells are compared as int and the rest as text. Here the Viticultor column holds
        // the name, not the number that the XML carries.
        Assert.Equal(new object[] { 3, "2025-10-02", "09:05", "Ana", "010101", "AA-12-BB", "T", "", 950, 2150 },
            Ws.Row(3).Cells(1, 10).Select(C => C.Value.IsNumber ? (object)(int)C.Value.GetNumber() : C.GetString()));
    }

    [Fact]
    public async Task PdfTemTituloTabelaRodapeEPassaParaOutrasPaginas()
    {
        var Linhas = await RegistarLinhasAsync();

        var Texto = TextoDoPdf(await Servico.ExportarLinhasPdfAsync(Linhas, "Adega", 2025));

        Assert.Contains("REU — Registo de Entrada de Uvas", Texto);
        Assert.Contains("Adega | Vindima 2025", Texto);
        Assert.Contains("Matrícula", Texto);
        Assert.Contains("2025-10-02", Texto);
        // The count leaves out the deleted line.
        Assert.Contains("2 entregas", Texto);
        Assert.Contains("Pág. 1 / 1", Texto);

        // Seventy lines without a matricula reuse the first line's viticultor, which is enough to
        // fill more than two pages.
        var Muitas = Enumerable.Range(1, 70).Select(N => new LinhaEntrega { Sequencial = N, Data = 20250915, Cor = 'T', Quantidade = 10, Estado = "", Viticultor = Linhas[0].Viticultor }).ToList();
        // pdftotext separates pages with a form feed.
        var Paginas = TextoDoPdf(await Servico.ExportarLinhasPdfAsync(Muitas, "Adega", 2025)).Split('\f', StringSplitOptions.RemoveEmptyEntries);
        Assert.Equal(3, Paginas.Length);
        // The table header is repeated on every page, and the last page carries the page count and
        // the total.
        Assert.All(Paginas, P => Assert.Contains("Viticultor", P));
        Assert.Contains("Pág. 3 / 3", Paginas[2]);
        Assert.Contains("70 entregas", Paginas[2]);
        // Each row appears exactly once across the pages, so none is lost or repeated at a page
        // break.
        Assert.Equal(70, Paginas.Sum(P => P.Split('\n').Count(L => L.Contains("2025-09-15"))));
    }

    /// <summary>
    /// Texto do PDF tal como o pdftotext (poppler-utils) o le.
    /// </summary>
    string TextoDoPdf(byte[] Pdf)
    {
        var Ficheiro = Path.Combine(Pasta, "entregas.pdf");
        File.WriteAllBytes(Ficheiro, Pdf);
        // The -layout option keeps the table columns, and the final - sends the text to standard
        // output.
        using var Processo = Process.Start(new ProcessStartInfo("pdftotext", $"-layout {Ficheiro} -") { RedirectStandardOutput = true })!;
        // Reading to the end before waiting stops a full output pipe from blocking the process.
        var Texto = Processo.StandardOutput.ReadToEnd();
        Processo.WaitForExit();
        // Runs of spaces are collapsed so the assertions do not depend on column widths.
        return System.Text.RegularExpressions.Regex.Replace(Texto, " +", " ");
    }
}
