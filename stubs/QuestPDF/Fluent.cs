// Stand-in for the QuestPDF package, which the registry does not serve: only the members that
// REU.Core calls, written from that caller. The drawing is handed on to PdfSharpCore.
using PdfSharpCore.Drawing;
using PdfSharpCore.Pdf;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace QuestPDF.Fluent;

public class Document : IDocumentContainer
{
    readonly List<PageDescriptor> Paginas = new();

    public static Document Create(Action<IDocumentContainer> Handler)
    {
        var Doc = new Document();
        Handler(Doc);
        return Doc;
    }

    public void Page(Action<PageDescriptor> Handler)
    {
        var Pagina = new PageDescriptor();
        Handler(Pagina);
        Paginas.Add(Pagina);
    }

    public byte[] GeneratePdf()
    {
        using var Pdf = new PdfDocument();
        using var Medidor = XGraphics.CreateMeasureContext(new XSize(2000, 2000), XGraphicsUnit.Point, XPageDirection.Downwards);

        // Primeiro divide-se tudo em paginas, para o rodape saber o total
        var Contagens = Paginas.Select(P => P.Paginar(new Contexto(Medidor, P.Estilo))).ToList();
        var Ctx = new Contexto(Medidor, new TextStyle()) { TotalPaginas = Contagens.Sum() };

        for (int i = 0; i < Paginas.Count; i++)
        {
            var P = Paginas[i];
            Ctx.Estilo = P.Estilo;
            for (int N = 1; N <= Contagens[i]; N++)
            {
                var Folha = Pdf.AddPage();
                Folha.Width = XUnit.FromPoint(P.Tamanho.Width);
                Folha.Height = XUnit.FromPoint(P.Tamanho.Height);
                using var G = XGraphics.FromPdfPage(Folha);
                Ctx.G = G;
                Ctx.Fatia = N - 1;
                Ctx.Pagina = Contagens.Take(i).Sum() + N;
                P.Desenhar(Ctx);
            }
        }

        using var Ms = new MemoryStream();
        Pdf.Save(Ms);
        return Ms.ToArray();
    }
}

public class PageDescriptor
{
    internal PageSize Tamanho = PageSizes.A4;
    internal float Margem;
    internal TextStyle Estilo = new();
    readonly Contentor Cabecalho = new(), Conteudo = new(), Rodape = new();

    public void Size(PageSize Tamanho) => this.Tamanho = Tamanho;
    // Unit so tem centimetros
    public void Margin(float Valor, Unit Unidade) => Margem = Valor * 72 / 2.54f;
    public void DefaultTextStyle(Func<TextStyle, TextStyle> Estilo) => this.Estilo = Estilo(this.Estilo);

    public IContainer Header() => Cabecalho;
    public IContainer Content() => Conteudo;
    public IContainer Footer() => Rodape;

    float Largura => Tamanho.Width - 2 * Margem;

    internal int Paginar(Contexto Ctx) =>
        Conteudo.Paginar(Ctx, Largura, Tamanho.Height - 2 * Margem - Cabecalho.Altura(Ctx, Largura) - Rodape.Altura(Ctx, Largura));

    internal void Desenhar(Contexto Ctx)
    {
        var AlturaCabecalho = Cabecalho.Altura(Ctx, Largura);
        var AlturaRodape = Rodape.Altura(Ctx, Largura);
        Cabecalho.Desenhar(Ctx, Margem, Margem, Largura, AlturaCabecalho);
        Conteudo.Desenhar(Ctx, Margem, Margem + AlturaCabecalho, Largura, Tamanho.Height - 2 * Margem - AlturaCabecalho - AlturaRodape);
        Rodape.Desenhar(Ctx, Margem, Tamanho.Height - Margem - AlturaRodape, Largura, AlturaRodape);
    }
}

public static class ContainerExtensions
{
    static T Por<T>(IContainer Container, T Elemento) where T : Elemento
    {
        ((Contentor)Container).Filho = Elemento;
        return Elemento;
    }

    public static IContainer Padding(this IContainer Container, float Valor) => Por(Container, new Preenchimento(Valor));
    public static IContainer Background(this IContainer Container, string Cor) => Por(Container, new Fundo(Cor));
    public static IContainer AlignRight(this IContainer Container) => Por(Container, new Direita());

    public static TextDescriptor Text(this IContainer Container, string Texto)
    {
        var Descritor = Por(Container, new TextDescriptor());
        Descritor.Span(Texto);
        return Descritor;
    }

    public static void Text(this IContainer Container, Action<TextDescriptor> Handler) => Handler(Por(Container, new TextDescriptor()));
    public static void Column(this IContainer Container, Action<ColumnDescriptor> Handler) => Handler(Por(Container, new ColumnDescriptor()));
    public static void Row(this IContainer Container, Action<RowDescriptor> Handler) => Handler(Por(Container, new RowDescriptor()));
    public static void Table(this IContainer Container, Action<TableDescriptor> Handler) => Handler(Por(Container, new TableDescriptor()));
}

/// <summary>
/// Texto com quebra de linha nas palavras; as partes de numero de pagina so se resolvem ao desenhar.
/// </summary>
public class TextDescriptor : Elemento
{
    readonly List<Func<Contexto, string>> Partes = new();
    float? Tamanho;
    bool Negrito;
    string Cor = "#000000";

    public TextDescriptor FontSize(float Valor) { Tamanho = Valor; return this; }
    public TextDescriptor Bold() { Negrito = true; return this; }
    public TextDescriptor FontColor(string Valor) { Cor = Valor; return this; }

    public void Span(string Texto) => Partes.Add(_ => Texto);
    public void CurrentPageNumber() => Partes.Add(C => C.Pagina.ToString());
    public void TotalPages() => Partes.Add(C => C.TotalPaginas.ToString());

    XFont Fonte(Contexto Ctx) => new("DejaVu Sans", Tamanho ?? Ctx.Estilo.Tamanho,
        Negrito ? XFontStyle.Bold : XFontStyle.Regular, new XPdfFontOptions(PdfFontEncoding.Unicode));

    List<string> Linhas(Contexto Ctx, XFont Fonte, float Largura)
    {
        var Linhas = new List<string>();
        foreach (var Paragrafo in string.Concat(Partes.Select(P => P(Ctx))).Split('\n'))
        {
            var Atual = "";
            foreach (var Palavra in Paragrafo.Split(' '))
            {
                var Teste = Atual.Length == 0 ? Palavra : Atual + " " + Palavra;
                if (Atual.Length > 0 && Ctx.G.MeasureString(Teste, Fonte).Width > Largura)
                {
                    Linhas.Add(Atual);
                    Atual = Palavra;
                }
                else
                    Atual = Teste;
            }
            Linhas.Add(Atual);
        }
        return Linhas;
    }

    internal override float Altura(Contexto Ctx, float Largura)
    {
        var F = Fonte(Ctx);
        return Linhas(Ctx, F, Largura).Count * (float)F.GetHeight();
    }

    internal override float LarguraNatural(Contexto Ctx, float Largura)
    {
        var F = Fonte(Ctx);
        return Linhas(Ctx, F, Largura).Max(L => (float)Ctx.G.MeasureString(L, F).Width);
    }

    internal override void Desenhar(Contexto Ctx, float X, float Y, float Largura, float Altura)
    {
        var F = Fonte(Ctx);
        var Pincel = new XSolidBrush(Contexto.Cor(Cor));
        foreach (var Linha in Linhas(Ctx, F, Largura))
        {
            Ctx.G.DrawString(Linha, F, Pincel, X, Y, XStringFormats.TopLeft);
            Y += (float)F.GetHeight();
        }
    }
}

public class ColumnDescriptor : Elemento
{
    readonly List<Contentor> Itens = new();

    public IContainer Item() => Contentor.NovoEm(Itens);

    internal override float Altura(Contexto Ctx, float Largura) => Itens.Sum(I => I.Altura(Ctx, Largura));

    internal override void Desenhar(Contexto Ctx, float X, float Y, float Largura, float Altura)
    {
        foreach (var Item in Itens)
        {
            var A = Item.Altura(Ctx, Largura);
            Item.Desenhar(Ctx, X, Y, Largura, A);
            Y += A;
        }
    }
}

public class RowDescriptor : Elemento
{
    readonly Medidas Medidas = new();
    readonly List<Contentor> Itens = new();

    public IContainer RelativeItem(float Tamanho = 1) => Adicionar(true, Tamanho);
    public IContainer ConstantItem(float Tamanho) => Adicionar(false, Tamanho);

    IContainer Adicionar(bool Relativa, float Tamanho)
    {
        Medidas.Itens.Add((Relativa, Tamanho));
        return Contentor.NovoEm(Itens);
    }

    internal override float Altura(Contexto Ctx, float Largura) => Medidas.AlturaLadoALado(Ctx, Itens, Medidas.Larguras(Largura));

    internal override void Desenhar(Contexto Ctx, float X, float Y, float Largura, float Altura) =>
        Medidas.DesenharLadoALado(Ctx, Itens, Medidas.Larguras(Largura), X, Y, Altura);
}

public class TableColumnsDefinitionDescriptor
{
    internal readonly Medidas Medidas = new();

    public void ConstantColumn(float Largura) => Medidas.Itens.Add((false, Largura));
    public void RelativeColumn(float Partes = 1) => Medidas.Itens.Add((true, Partes));
}

public class TableCellDescriptor
{
    internal readonly List<Contentor> Celulas = new();

    public IContainer Cell() => Contentor.NovoEm(Celulas);
}

/// <summary>
/// Tabela que passa para a pagina seguinte as linhas que nao cabem, repetindo o cabecalho.
/// </summary>
public class TableDescriptor : Elemento
{
    readonly TableColumnsDefinitionDescriptor Colunas = new();
    readonly TableCellDescriptor Cabecalho = new(), Corpo = new();
    List<List<List<Contentor>>> Fatias = new();

    public void ColumnsDefinition(Action<TableColumnsDefinitionDescriptor> Handler) => Handler(Colunas);
    public void Header(Action<TableCellDescriptor> Handler) => Handler(Cabecalho);
    public IContainer Cell() => Corpo.Cell();

    static List<List<Contentor>> EmLinhas(List<Contentor> Celulas, int Colunas) => Celulas.Chunk(Colunas).Select(L => L.ToList()).ToList();

    internal override int Paginar(Contexto Ctx, float Largura, float Altura)
    {
        var Larguras = Colunas.Medidas.Larguras(Largura);
        var Disponivel = Altura - EmLinhas(Cabecalho.Celulas, Larguras.Length).Sum(L => Medidas.AlturaLadoALado(Ctx, L, Larguras));
        Fatias = new() { new() };
        float Usada = 0;
        foreach (var Linha in EmLinhas(Corpo.Celulas, Larguras.Length))
        {
            var A = Medidas.AlturaLadoALado(Ctx, Linha, Larguras);
            if (Usada + A > Disponivel && Fatias[^1].Count > 0)
            {
                Fatias.Add(new());
                Usada = 0;
            }
            Fatias[^1].Add(Linha);
            Usada += A;
        }
        return Fatias.Count;
    }

    internal override float Altura(Contexto Ctx, float Largura)
    {
        var Larguras = Colunas.Medidas.Larguras(Largura);
        return EmLinhas(Cabecalho.Celulas.Concat(Corpo.Celulas).ToList(), Larguras.Length).Sum(L => Medidas.AlturaLadoALado(Ctx, L, Larguras));
    }

    internal override void Desenhar(Contexto Ctx, float X, float Y, float Largura, float Altura)
    {
        var Larguras = Colunas.Medidas.Larguras(Largura);
        var Linhas = EmLinhas(Cabecalho.Celulas, Larguras.Length);
        if (Ctx.Fatia < Fatias.Count)
            Linhas.AddRange(Fatias[Ctx.Fatia]);
        foreach (var Linha in Linhas)
        {
            var A = Medidas.AlturaLadoALado(Ctx, Linha, Larguras);
            Medidas.DesenharLadoALado(Ctx, Linha, Larguras, X, Y, A);
            Y += A;
        }
    }
}
