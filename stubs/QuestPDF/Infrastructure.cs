// Stand-in for the QuestPDF package, which the registry does not serve: only the members that
// REU.Core calls, written from that caller. The drawing is handed on to PdfSharpCore.
using PdfSharpCore.Drawing;

namespace QuestPDF.Infrastructure;

public enum Unit
{
    Centimetre
}

public interface IContainer
{
}

public class TextStyle
{
    internal float Tamanho = 12;

    public TextStyle FontSize(float Valor)
    {
        Tamanho = Valor;
        return this;
    }
}

/// <summary>
/// Estado de uma geracao: onde se desenha, a pagina corrente e o estilo por omissao.
/// </summary>
internal class Contexto
{
    public XGraphics G;
    public TextStyle Estilo;
    public int Pagina = 1;
    public int Fatia;
    public int TotalPaginas = 1;

    public Contexto(XGraphics G, TextStyle Estilo)
    {
        this.G = G;
        this.Estilo = Estilo;
    }

    public static XColor Cor(string Hex) => XColor.FromArgb(unchecked((int)0xFF000000) | Convert.ToInt32(Hex.TrimStart('#'), 16));
}

public abstract class Elemento
{
    internal abstract float Altura(Contexto Ctx, float Largura);
    internal virtual float LarguraNatural(Contexto Ctx, float Largura) => Largura;
    internal abstract void Desenhar(Contexto Ctx, float X, float Y, float Largura, float Altura);

    /// <summary>
    /// Prepara a divisao por paginas e devolve quantas sao precisas; so a tabela se divide.
    /// </summary>
    internal virtual int Paginar(Contexto Ctx, float Largura, float Altura) => 1;
}

internal class Contentor : Elemento, IContainer
{
    public Elemento? Filho;

    public static Contentor NovoEm(List<Contentor> Lista)
    {
        var Novo = new Contentor();
        Lista.Add(Novo);
        return Novo;
    }

    internal override float Altura(Contexto Ctx, float Largura) => Filho?.Altura(Ctx, Largura) ?? 0;
    internal override float LarguraNatural(Contexto Ctx, float Largura) => Filho?.LarguraNatural(Ctx, Largura) ?? 0;
    internal override void Desenhar(Contexto Ctx, float X, float Y, float Largura, float Altura) => Filho?.Desenhar(Ctx, X, Y, Largura, Altura);
    internal override int Paginar(Contexto Ctx, float Largura, float Altura) => Filho?.Paginar(Ctx, Largura, Altura) ?? 1;
}

internal class Preenchimento : Contentor
{
    readonly float Valor;

    public Preenchimento(float Valor)
    {
        this.Valor = Valor;
    }

    internal override float Altura(Contexto Ctx, float Largura) => base.Altura(Ctx, Largura - 2 * Valor) + 2 * Valor;
    internal override float LarguraNatural(Contexto Ctx, float Largura) => base.LarguraNatural(Ctx, Largura - 2 * Valor) + 2 * Valor;
    internal override void Desenhar(Contexto Ctx, float X, float Y, float Largura, float Altura) =>
        base.Desenhar(Ctx, X + Valor, Y + Valor, Largura - 2 * Valor, Altura - 2 * Valor);
}

internal class Fundo : Contentor
{
    readonly string Cor;

    public Fundo(string Cor)
    {
        this.Cor = Cor;
    }

    internal override void Desenhar(Contexto Ctx, float X, float Y, float Largura, float Altura)
    {
        Ctx.G.DrawRectangle(new XSolidBrush(Contexto.Cor(Cor)), X, Y, Largura, Altura);
        base.Desenhar(Ctx, X, Y, Largura, Altura);
    }
}

internal class Direita : Contentor
{
    internal override void Desenhar(Contexto Ctx, float X, float Y, float Largura, float Altura)
    {
        var Natural = Math.Min(Largura, base.LarguraNatural(Ctx, Largura));
        base.Desenhar(Ctx, X + Largura - Natural, Y, Natural, Altura);
    }
}

/// <summary>
/// Larguras de colunas constantes e relativas: as relativas repartem o que sobra.
/// </summary>
internal class Medidas
{
    public readonly List<(bool Relativa, float Valor)> Itens = new();

    public float[] Larguras(float Total)
    {
        var Sobra = Math.Max(0, Total - Itens.Where(I => !I.Relativa).Sum(I => I.Valor));
        var Partes = Itens.Where(I => I.Relativa).Sum(I => I.Valor);
        return Itens.Select(I => I.Relativa ? Sobra * I.Valor / Partes : I.Valor).ToArray();
    }

    public static float AlturaLadoALado(Contexto Ctx, List<Contentor> Itens, float[] Larguras) =>
        Itens.Select((I, N) => I.Altura(Ctx, Larguras[N])).DefaultIfEmpty(0).Max();

    public static void DesenharLadoALado(Contexto Ctx, List<Contentor> Itens, float[] Larguras, float X, float Y, float Altura)
    {
        for (int N = 0; N < Itens.Count; N++)
        {
            Itens[N].Desenhar(Ctx, X, Y, Larguras[N], Altura);
            X += Larguras[N];
        }
    }
}

public interface IDocumentContainer
{
    void Page(Action<Fluent.PageDescriptor> Handler);
}
