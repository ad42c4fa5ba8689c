/*
 * Moves delivery data in and out of the application. It reads grower records from an XML stream
 * into the grower repository. It renders lists of delivery lines as XML, as an Excel workbook or
 * as a landscape A4 PDF, each returned as a byte array. All three exporters skip lines whose
 * Estado is "D" and share two private helpers that turn the integer Data and Hora fields into
 * text. Only the import touches storage; the exporters work on the list they are given and finish
 * synchronously behind an async signature.
 */
using ClosedXML.Excel;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using REU.Core.Models;
using REU.Core.Repositories;
using System.Globalization;
using System.Text;
using System.Xml;

namespace REU.Core.Services;

public class ImportExportService
{
    private readonly IViticultorRepository _ViticultorRepo;

    public ImportExportService(IViticultorRepository ViticultorRepo)
    {
        _ViticultorRepo = ViticultorRepo;
    }

    // ---- VITICULTORES: IMPORTAÇÃO XML ----

    public async Task<(int Importados, int Ignorados, List<string> Erros)> ImportarViticultoresXmlAsync(Stream XmlStream, int CentroVinicoId, int EntidadeId)
    {
        // The result is (imported, skipped, errors). A failure on one node is added to Erros and
        // parsing goes on. A failure to load the document returns (0, 0) with one message, and
        // nothing reaches the repository.
        var Erros = new List<string>();
        var Lista = new List<Viticultor>();

        try
        {
            // With XmlResolver set to null, the document does not resolve external resources such
            // as DTDs while loading.
            var Doc = new XmlDocument { XmlResolver = null };
            Doc.Load(XmlStream);

            // "//Viticultor" matches such elements at any depth, not only under the root. A
            // missing Numero or Nome child yields an empty string, so such a node is still passed
            // on with blank fields.
            XmlNodeList? Nodos = Doc.SelectNodes("//Viticultor");
            if (Nodos == null) return (0, 0, new List<string> { "Nenhum nó <Viticultor> encontrado no XML." });

            foreach (XmlNode No in Nodos)
            {
                try
                {
                    // Every grower is bound to the CentroVinicoId and EntidadeId passed by the
                    // caller, whatever the XML contains.
                    Lista.Add(new Viticultor
                    {
                        NumeroViticultor = No["Numero"]?.InnerText?.Trim() ?? "",
                        Nome = No["Nome"]?.InnerText?.Trim() ?? "",
                        CentroVinicoId = CentroVinicoId,
                        EntidadeId = EntidadeId
                    });
                }
                catch (Exception Ex)
                {
                    Erros.Add($"Erro a processar viticultor: {Ex.Message}");
                }
            }
        }
        catch (Exception Ex)
        {
            return (0, 0, new List<string> { $"Erro a ler XML: {Ex.Message}" });
        }

        // Example: 10 parsed growers and a repository reporting 7 stored give Ignorados = 3. Nodes
        // that failed to parse never enter Lista, so they appear only in Erros.
        var Importados = await _ViticultorRepo.ImportarDeListaAsync(Lista);
        var Ignorados = Lista.Count - Importados;

        return (Importados, Ignorados, Erros);
    }

    // ---- LINHAS: EXPORTAÇÃO XML ----

    public async Task<byte[]> ExportarLinhasXmlAsync(List<LinhaEntrega> Linhas, string NumeroIVV, int Ano)
    {
        using var Ms = new MemoryStream();
        var Settings = new XmlWriterSettings { Indent = true, Encoding = Encoding.UTF8 };

        // The writer has its own using block so it is flushed and disposed before Ms.ToArray reads
        // the buffer. Reading inside the block could return an incomplete document.
        using (var Writer = XmlWriter.Create(Ms, Settings))
        {
            Writer.WriteStartDocument();
            Writer.WriteStartElement("REU");
            Writer.WriteAttributeString("NumeroIVV", NumeroIVV);
            Writer.WriteAttributeString("Ano", Ano.ToString());

            foreach (var Linha in Linhas.Where(L => L.Estado != "D"))
            {
                Writer.WriteStartElement("Entrega");
                Writer.WriteElementString("Seq", Linha.Sequencial.ToString());
                Writer.WriteElementString("Data", FormatarData(Linha.Data));
                Writer.WriteElementString("Hora", FormatarHora(Linha.Hora));
                // The grower appears here as its number, while the Excel and PDF exports show its
                // name. A line without a loaded Viticultor gets an empty element.
                Writer.WriteElementString("Viticultor", Linha.Viticultor?.NumeroViticultor ?? "");
                Writer.WriteElementString("Dicofre", Linha.Dicofre);
                Writer.WriteElementString("Matricula", Linha.Matricula);
                Writer.WriteElementString("Cor", Linha.Cor.ToString());
                // Invariant culture with two decimals keeps the separator a dot on any machine,
                // e.g. 1500 becomes "1500.00".
                Writer.WriteElementString("Quantidade", Linha.Quantidade.ToString("F2", CultureInfo.InvariantCulture));
                Writer.WriteElementString("QAcumulada", Linha.QuantidadeAcumulada.ToString("F2", CultureInfo.InvariantCulture));
                Writer.WriteEndElement();
            }

            Writer.WriteEndElement();
            Writer.WriteEndDocument();
        }

        await Task.CompletedTask;
        return Ms.ToArray();
    }

    // ---- LINHAS: EXPORTAÇÃO EXCEL ----

    public async Task<byte[]> ExportarLinhasExcelAsync(List<LinhaEntrega> Linhas, string NomeEntidade, int Ano)
    {
        using var Wb = new XLWorkbook();
        var Ws = Wb.Worksheets.Add("Entregas");

        // Cabeçalhos
        string[] Cabecalhos = { "Seq", "Data", "Hora", "Viticultor", "CEF", "Matrícula", "Cor", "Observações", "Qtd", "Q.Acum." };
        // Header labels and the data loop below match by column position, so adding or reordering
        // a header needs the same change in the loop.
        for (int i = 0; i < Cabecalhos.Length; i++)
        {
            var Cel = Ws.Cell(1, i + 1);
            Cel.Value = Cabecalhos[i];
            Cel.Style.Font.Bold = true;
            Cel.Style.Fill.BackgroundColor = XLColor.FromHtml("#B15C6A");
            Cel.Style.Font.FontColor = XLColor.White;
        }

        // Dados
        int Row = 2;
        foreach (var L in Linhas.Where(L => L.Estado != "D"))
        {
            // Sequencial and both quantities are written as numbers, so they stay usable in
            // spreadsheet formulas. Date and time are written as formatted text.
            Ws.Cell(Row, 1).Value = L.Sequencial;
            Ws.Cell(Row, 2).Value = FormatarData(L.Data);
            Ws.Cell(Row, 3).Value = FormatarHora(L.Hora);
            Ws.Cell(Row, 4).Value = L.Viticultor?.Nome ?? "";
            Ws.Cell(Row, 5).Value = L.Dicofre;
            Ws.Cell(Row, 6).Value = L.Matricula;
            Ws.Cell(Row, 7).Value = L.Cor.ToString();
            Ws.Cell(Row, 8).Value = L.Observacoes ?? "";
            Ws.Cell(Row, 9).Value = L.Quantidade;
            Ws.Cell(Row, 10).Value = L.QuantidadeAcumulada;
            Row++;
        }

        // Widths are fitted after all rows exist, so they reflect the data and not only the
        // headers.
        Ws.Columns().AdjustToContents();

        using var Ms = new MemoryStream();
        Wb.SaveAs(Ms);

        await Task.CompletedTask;
        return Ms.ToArray();
    }

    // ---- LINHAS: EXPORTAÇÃO PDF ----

    public async Task<byte[]> ExportarLinhasPdfAsync(List<LinhaEntrega> Linhas, string NomeEntidade, int Ano)
    {
        // Deleted lines are filtered once, so the table, the total and the delivery count in the
        // footer describe the same set.
        var LinhasAtivas = Linhas.Where(L => L.Estado != "D").ToList();
        var TotalQtd = LinhasAtivas.Sum(L => L.Quantidade);

        var Doc = Document.Create(Container =>
        {
            Container.Page(Page =>
            {
                Page.Size(PageSizes.A4.Landscape());
                Page.Margin(1, Unit.Centimetre);
                Page.DefaultTextStyle(T => T.FontSize(8));

                Page.Header().Column(Col =>
                {
                    Col.Item().Text("REU — Registo de Entrada de Uvas").FontSize(14).Bold().FontColor("#B15C6A");
                    Col.Item().Text($"{NomeEntidade}  |  Vindima {Ano}").FontSize(10).FontColor("#757575");
                });

                Page.Content().Table(T =>
                {
                    // These ten columns match the ten header labels and the ten cells written per
                    // line. QuestPDF fills cells row by row, so a missing cell would shift every
                    // later value into the wrong column.
                    T.ColumnsDefinition(C =>
                    {
                        C.ConstantColumn(30);  // Seq
                        C.ConstantColumn(55);  // Data
                        C.ConstantColumn(35);  // Hora
                        C.RelativeColumn(3);   // Viticultor
                        C.ConstantColumn(45);  // CEF
                        C.ConstantColumn(60);  // Matrícula
                        C.ConstantColumn(25);  // Cor
                        C.RelativeColumn(2);   // Obs
                        C.ConstantColumn(55);  // Qtd
                        C.ConstantColumn(55);  // Q.Acum
                    });

                    T.Header(Header =>
                    {
                        foreach (var H in new[] { "Seq", "Data", "Hora", "Viticultor", "CEF", "Matrícula", "Cor", "Observações", "Qtd (kg)", "Q.Acum. (kg)" })
                        {
                            Header.Cell().Background("#B15C6A").Padding(4).Text(H).FontColor(Colors.White).Bold();
                        }
                    });

                    foreach (var L in LinhasAtivas)
                    {
                        T.Cell().Padding(3).Text(L.Sequencial.ToString());
                        T.Cell().Padding(3).Text(FormatarData(L.Data));
                        T.Cell().Padding(3).Text(FormatarHora(L.Hora));
                        T.Cell().Padding(3).Text(L.Viticultor?.Nome ?? "");
                        T.Cell().Padding(3).Text(L.Dicofre);
                        T.Cell().Padding(3).Text(L.Matricula);
                        T.Cell().Padding(3).Text(L.Cor.ToString());
                        T.Cell().Padding(3).Text(L.Observacoes ?? "");
                        // Quantities use pt-PT digit grouping with no decimals. The footer total
                        // uses N0 with the current culture instead.
                        T.Cell().Padding(3).AlignRight().Text(L.Quantidade.ToString("#,##0", new CultureInfo("pt-PT")));
                        T.Cell().Padding(3).AlignRight().Text(L.QuantidadeAcumulada.ToString("#,##0", new CultureInfo("pt-PT")));
                    }
                });

                Page.Footer().Row(Row =>
                {
                    Row.RelativeItem().Text($"Total: {TotalQtd:N0} kg  |  {LinhasAtivas.Count} entregas");
                    Row.ConstantItem(100).AlignRight().Text(T =>
                    {
                        T.Span("Pág. "); T.CurrentPageNumber(); T.Span(" / "); T.TotalPages();
                    });
                });
            });
        });

        await Task.CompletedTask;
        return Doc.GeneratePdf();
    }

    // ---- HELPERS ----

    private static string FormatarData(int Data)
    {
        // Data is an integer of the form yyyyMMdd, split by division. For example, 12345678 gives
        // 1234, 56 and 78, producing "1234-56-78". Only month and day are padded to two digits.
        return $"{Data / 10000}-{Data / 100 % 100:00}-{Data % 100:00}";
    }

    private static string FormatarHora(int Hora)
    {
        // Hora is an integer of the form HHmm. For example, 930 gives H = 9 and M = 30, formatted
        // as "09:30".
        var H = Hora / 100;
        var M = Hora % 100;
        return $"{H:00}:{M:00}";
    }
}
