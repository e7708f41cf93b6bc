namespace BRABELIX.Import.B3;

public static partial class B3PosicaoPdf
{
    /// <summary>
    /// A célula que ancora uma linha de ativo: um número na coluna da quantidade (com a mesma
    /// margem que lê a quantidade, para os números alinhados à direita).
    /// </summary>
    static bool EhAncora((double X, string Texto) c, double xQtd, double xDepoisDaQtd)
        => c.X >= xQtd - 25 && c.X < xDepoisDaQtd - 10 && Numero(c.Texto).HasValue;
}
