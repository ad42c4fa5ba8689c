// Stand-in for the QuestPDF package, which the registry does not serve: only the members that
// REU.Core calls, written from that caller.
namespace QuestPDF.Helpers;

public class PageSize
{
    public float Width { get; }
    public float Height { get; }

    public PageSize(float Width, float Height)
    {
        this.Width = Width;
        this.Height = Height;
    }

    public PageSize Landscape() => new(Math.Max(Width, Height), Math.Min(Width, Height));
}

public static class PageSizes
{
    // Em pontos (1/72 de polegada)
    public static PageSize A4 => new(595.28f, 841.89f);
}

public static class Colors
{
    public const string White = "#FFFFFF";
}
