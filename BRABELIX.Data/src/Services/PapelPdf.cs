using System.Globalization;
using System.Reflection;
using System.Text.RegularExpressions;
using PdfSharp.Drawing;
using PdfSharp.Drawing.Layout;
using PdfSharp.Pdf;

namespace BRABELIX.Data.Services;

/// <summary>
/// Desenha um <see cref="DocumentoDePapel"/> em PDF (PDFsharp): o relatório que o contribuinte guarda,
/// com cabeçalho em navy e ouro e rodapé com a página e o aviso de NÃO-OFICIAL.
/// </summary>
public static class PapelPdf
{
    private const double Largura = 595.3, Altura = 841.9, Margem = 40;          // A4, pontos
    private const double Cabecalho = 64, Rodape = 46;                            // alturas da faixa de cima e de baixo
    private static double TopoDoCorpo => Margem + Cabecalho;                    // 104
    private static double FimDoCorpo => Altura - Rodape - Margem;              // 755.9

    // A paleta discreta do BRABELIX (navy de marca e ouro de destaque) e as cores do apoio.
    private static readonly XColor Navy = XColor.FromArgb(0x04, 0x2C, 0x53), Ouro = XColor.FromArgb(0xF2, 0xC9, 0x4C);
    private static readonly XColor Zebra = XColor.FromArgb(225, 235, 246), Traco = XColor.FromArgb(213, 221, 230);
    private static readonly XColor Texto = XColor.FromArgb(0x1F, 0x29, 0x37), Cinza = XColor.FromArgb(0x5B, 0x67, 0x76);
    private static readonly XColor Verde = XColor.FromArgb(0x2E, 0x7D, 0x5B), Vermelho = XColor.FromArgb(0xB4, 0x23, 0x18);
    private static readonly XColor AzulLinha = XColor.FromArgb(0x1F, 0x5F, 0xA8);
    public static readonly CultureInfo Br = new("pt-BR");
    // O aviso de NÃO-OFICIAL que sai no rodapé de toda página.
    public static readonly string[] LinhasDoRodape =
    {
        "RELATÓRIO DE APOIO, gerado pelo BRABELIX a partir do que você lançou neste computador.",
        "NÃO substitui o programa da Receita Federal nem os informes oficiais de rendimentos",
        "e, em caso de divergência, valem os documentos oficiais. Confira antes de declarar.",
    };
    // As fontes saem com a codificação WinAnsi.
    private static readonly XPdfFontOptions WinAnsi = new(PdfFontEncoding.WinAnsi);

    public static void Escrever(DocumentoDePapel doc, string caminho)
    {
        // This runs once, before either render pass creates a font.
        FontesDoPapel.Instalar();

        var geradoEm = DateTime.Now.ToString("dd/MM/yyyy HH:mm", Br);
        // Duas passadas: a primeira conta as páginas; a segunda é a que sai, já com o total no rodapé.
        int total;
        // Two passes: the first only counts pages, and the second prints "página N de total" in
        // every footer. Both passes share one timestamp so the pages agree. The body layout never
        // reads the total, since the footer has its own band, so both passes break pages at the
        // same points.
        using (var contado = Render(doc, geradoEm, null)) total = contado.PageCount;
        using var final = Render(doc, geradoEm, total);
        final.Save(caminho);
    }

    private static PdfDocument Render(DocumentoDePapel doc, string geradoEm, int? total)
    {
        var pdf = new PdfDocument();
        pdf.Info.Title = doc.Titulo;
        pdf.Info.Author = "BRABELIX";
        pdf.Info.Subject = doc.Periodo;
        pdf.Options.CompressContentStreams = false;

        var c = new Contexto(pdf, doc, geradoEm, total);
        c.NovaPagina();
        // All charts come before all sections, whatever order the document lists them in.
        foreach (var g in doc.Graficos) DesenharGrafico(c, g);
        foreach (var s in doc.Secoes) DesenharSecao(c, s);
        // The last page's graphics are still open here. They must be released before the document
        // is saved or counted.
        c.G.Dispose();
        return pdf;
    }

    /// <summary>Cabeçalho de toda página: a logo, o título, o período e a barra ouro.</summary>
    private static void DesenharCabecalho(XGraphics g, DocumentoDePapel doc)
    {
        var logo = Logo();
        double x = Margem, topo = Margem - 4, altura = 40;                      // a logo ocupa 40 pt de alto
        if (logo is not null)
        {
            // The width follows the image's aspect ratio at a fixed height of 40 pt.
            double larguraLogo = altura * logo.PixelWidth / logo.PixelHeight;
            g.DrawImage(logo, x, topo, larguraLogo, altura);
        }

        var grande = Serifa(16, negrito: true);
        var pequena = Fonte(9.5);
        // Title and period start 160 pt in from the margin, leaving the left side for the logo.
        g.DrawString(doc.Titulo, grande, new XSolidBrush(Navy), new XRect(Margem + 160, topo - 2, Largura - Margem * 2 - 160, 20), XStringFormats.TopRight);
        g.DrawString(doc.Periodo, pequena, new XSolidBrush(Cinza), new XRect(Margem + 160, topo + 18, Largura - Margem * 2 - 160, 14), XStringFormats.TopRight);
        // Uma barra ouro separa o cabeçalho do corpo.
        g.DrawLine(new XPen(Ouro, 2), Margem, Margem + 44, Largura - Margem, Margem + 44);
    }

    private static void DesenharRodape(XGraphics g, int pagina, int? total, string geradoEm)
    {
        // 841.9 - 46 - 40 + 8 = 763.9. The three warning lines sit at +4, +14 and +24.
        double y = Altura - Rodape - Margem + 8;
        g.DrawLine(new XPen(Traco, 0.8), Margem, y, Largura - Margem, y);

        var fraco = Fonte(7.5);
        var cinza = new XSolidBrush(Cinza);
        // O aviso sai à esquerda; a data e a página, à direita.
        for (var i = 0; i < LinhasDoRodape.Length; i++)
            g.DrawString(LinhasDoRodape[i], fraco, cinza, new XRect(Margem, y + 4 + i * 10, Largura - Margem * 2 - 160, 10), XStringFormats.TopLeft);
        g.DrawString("BRABELIX · gerado em " + geradoEm, fraco, cinza,
            new XRect(Largura - Margem - 150, y + 4, 150, 10), XStringFormats.TopRight);
        g.DrawString(total is null ? $"página {pagina}" : $"página {pagina} de {total}", Fonte(8, negrito: true),
            new XSolidBrush(Navy), new XRect(Largura - Margem - 150, y + 15, 150, 10), XStringFormats.TopRight);
    }

    /// <summary>Uma seção do corpo: o nome com filete navy, o cabeçalho em azul-marinho, as linhas zebradas e a nota.</summary>
    private static void DesenharSecao(Contexto c, SecaoDoPapel s)
    {
        // 22 for the name plus room for a first row, so a section name is never left alone at the
        // foot of a page.
        c.Garantir(22 + 38);                                                    // nome + traço de pelo menos uma linha
        var g = c.G;
        g.DrawRectangle(new XSolidBrush(Navy), Margem, c.Y + 2, 3, 13);
        g.DrawString(s.Nome, Serifa(12.5, negrito: true), new XSolidBrush(Navy), new XRect(Margem + 9, c.Y, Largura - Margem * 2 - 9, 16), XStringFormats.TopLeft);
        c.Y += 20;

        var linhas = s.Linhas;
        if (linhas.Count == 0) { c.Y += 6; return; }                            // seção sem linhas: nunca uma tabela vazia
        int colunas = linhas.Max(l => l.Celulas.Count);
        var larguras = LargurasDasColunas(g, linhas, colunas);
        var numerica = ColunasNumericas(linhas, colunas);

        foreach (var (linha, i) in linhas.Select((l, idx) => (l, idx)))
        {
            var f = linha.Cabecalho ? Fonte(8.5, negrito: true) : Fonte(9);
            // O texto quebra em várias linhas dentro da sua célula (o endereço do imóvel, o nome da fonte pagadora).
            var alturas = new double[colunas];
            var cel = new string[colunas];
            for (int k = 0; k < colunas; k++)
            {
                cel[k] = k < linha.Celulas.Count ? linha.Celulas[k] ?? "" : "";
                // The 8 pt subtracted matches the 4 pt inset on each side of the drawing rect
                // below.
                alturas[k] = AlturaDoTexto(g, cel[k], f, larguras[k] - 8);
            }

            double linhaAlt = Math.Max(16, alturas.Max() + 6);
            c.Garantir(linhaAlt);
            // Garantir may have opened a new page, so the graphics must be fetched again.
            g = c.G;
            double x = Margem;
            if (linha.Cabecalho) g.DrawRectangle(new XSolidBrush(Navy), Margem, c.Y, Largura - Margem * 2, linhaAlt);
            else if (i % 2 == 0) g.DrawRectangle(new XSolidBrush(Zebra), Margem, c.Y, Largura - Margem * 2, linhaAlt);

            var cor = linha.Cabecalho ? XBrushes.White : new XSolidBrush(Texto);
            for (int k = 0; k < colunas; k++)
            {
                bool direita = numerica[k];
                var area = new XRect(x + 4, c.Y + 3, larguras[k] - 8, linhaAlt - 4);
                if (direita)
                    g.DrawString(cel[k], f, cor, area, XStringFormats.TopRight);
                else
                    new XTextFormatter(g).DrawString(cel[k], f, cor, area, XStringFormats.TopLeft);     // o texto vai inteiro, em quantas linhas precisar
                x += larguras[k];
            }
            g.DrawLine(new XPen(Traco, 0.5), Margem, c.Y + linhaAlt, Largura - Margem, c.Y + linhaAlt);
            c.Y += linhaAlt;
        }

        if (!string.IsNullOrWhiteSpace(s.Nota))
        {
            var f = Fonte(8, italico: true);
            double alt = AlturaDoTexto(c.G, s.Nota, f, Largura - Margem * 2) + 4;
            c.Garantir(alt);
            new XTextFormatter(c.G).DrawString(s.Nota, f, new XSolidBrush(Cinza),
                new XRect(Margem, c.Y + 3, Largura - Margem * 2, alt), XStringFormats.TopLeft);
            c.Y += alt + 2;
        }
        c.Y += 14;
    }

    /// <summary>
    /// Cada coluna pede a largura do seu texto (o texto com teto de 260 pt). Se sobra espaço, a folga vai para a
    /// primeira coluna de texto; se falta, todas encolhem na mesma proporção, com um piso.
    /// </summary>
    private static double[] LargurasDasColunas(XGraphics g, IReadOnlyList<LinhaDoPapel> linhas, int colunas)
    {
        const double area = Largura - Margem * 2;
        const double pisoDoTexto = 36;                                          // abaixo disso a tabela é feita de sílaba
        var numerica = ColunasNumericas(linhas, colunas);
        var ideal = new double[colunas];                                        // o que cada célula pede, com teto no texto
        for (int k = 0; k < colunas; k++)
        {
            // Every column asks for at least Margem (40 pt), even when it is empty.
            double w = Margem;
            foreach (var l in linhas)
            {
                string t = k < l.Celulas.Count ? l.Celulas[k] ?? "" : "";
                var f = l.Cabecalho ? Fonte(8.5, negrito: true) : Fonte(9);
                // Numeric columns get their full measured width, so a value never wraps. Only text
                // is capped at 260.
                w = Math.Max(w, numerica[k] ? g.MeasureString(t, f).Width + 12
                                           : Math.Min(g.MeasureString(t, f).Width + 12, 260));
            }
            ideal[k] = w;
        }
        double soma = ideal.Sum();
        if (soma <= area)                                                       // folga de sobra: vai para a primeira coluna de texto
        {
            int textual = Array.FindIndex(numerica, n => !n);                   // a frase longa é nela que deve caber
            if (textual < 0) textual = 0;
            // The body is 515.3 pt wide. If the columns ask for 400, the first text column gains
            // 115.3. With no text column, the first column gets it.
            ideal[textual] += area - soma;
            return ideal;
        }
        double fator = area / soma;                                             // aperta ao mesmo ritmo, com piso
        // Example: asks totalling 700 give a factor of about 0.736. A 50 pt column becomes 36.8,
        // and a 40 pt column is raised to the 36 floor.
        return ideal.Select(p => Math.Max(pisoDoTexto, p * fator)).ToArray();
    }

    /// <summary>Alinha à direita o que é número (valores e totais); o texto fica à esquerda, como num papel de contador.</summary>
    private static bool[] ColunasNumericas(IReadOnlyList<LinhaDoPapel> linhas, int colunas)
    {
        var n = new bool[colunas];
        for (int k = 0; k < colunas; k++)
        {
            var vals = linhas.Where(l => !l.Cabecalho).Select(l => k < l.Celulas.Count ? l.Celulas[k] ?? "" : "")
                             .Where(t => t.Length > 0 && t is not ("—")).ToList();
            n[k] = vals.Count > 0 && vals.All(EhNumero);
        }
        return n;
    }

    private static bool EhNumero(string t)
    {
        var v = t.Trim();
        if (v.Length == 0) return false;
        // Dates are rejected first. An ISO date like 2024-01-15 is made only of digits and '-', so
        // it would pass the check below.
        if (Regex.IsMatch(v, @"^\d{4}-\d{2}(-\d{2})?$|^\d{2}/\d{2}/\d{4}$")) return false;   // data, mesmo ISO
        if (v.StartsWith("R$", StringComparison.Ordinal) || v.StartsWith("<", StringComparison.Ordinal)) return true;
        // Examples: "1.234,56", "-12%" and "10 000" count as numbers, but "12a" does not. Text
        // beginning "R$" or "<" counts as a number whatever follows.
        return char.IsDigit(v[0]) || (v[0] == '-') ? v.All(ch => char.IsDigit(ch) || ch is '.' or ',' or ' ' or '-' or '%') : false;
    }

    private static bool PrecisaQuebrar(XGraphics g, string t, XFont f, double largura) =>
        g.MeasureString(t, f).Width > largura;

    private static double AlturaDoTexto(XGraphics g, string t, XFont f, double largura)
    {
        if (string.IsNullOrEmpty(t)) return f.GetHeight();
        // This is an estimate, not real wrapping. 250 pt of text in a 100 pt cell gives 1 + 2 = 3
        // lines. Max(1, …) avoids dividing by zero or a negative width.
        int linhas = 1 + (int)Math.Floor(g.MeasureString(t, f).Width / Math.Max(1, largura));
        // Wrapped text gets one spare line, then 5% more. The 3 lines above reserve 4 × height ×
        // 1.05. Empty text gets one line height.
        return f.GetHeight() * Math.Max(1, linhas + (linhas > 1 ? 1 : 0)) * 1.05;
    }

    /// <summary>
    /// O gráfico do papel: pares de barras ou uma linha por ponto, com o zero sempre dentro da escala.
    /// </summary>
    private static void DesenharGrafico(Contexto c, GraficoDoPapel gr)
    {
        // 22 for the title plus 170 for the plot, axis labels and legend. The note is checked
        // separately below.
        const double altTotal = 210;                                            // título + área + nota + respiro
        c.Garantir(altTotal);

        var g = c.G;
        g.DrawRectangle(new XSolidBrush(Navy), Margem, c.Y + 2, 3, 13);
        g.DrawString(gr.Titulo, Serifa(12.5, negrito: true), new XSolidBrush(Navy), new XRect(Margem + 9, c.Y, Largura - Margem * 2 - 9, 16), XStringFormats.TopLeft);
        c.Y += 22;

        double esq = Margem + 58, dir = Largura - Margem - 12;                  // à esquerda, espaço para os rótulos do eixo
        var area = new XRect(esq, c.Y, dir - esq, 140);
        var pontos = gr.Pontos;

        // O zero entra na escala em toda série.
        var vistos = pontos.SelectMany(p => new[] { p.Valor, p.Valor2 }).Where(v => v.HasValue).Select(v => v!.Value).ToList();
        if (pontos.Count == 0 || vistos.Count == 0)
        {
            g.DrawString("sem medida no período", Fonte(9, italico: true), new XSolidBrush(Cinza), area, XStringFormats.Center);
            c.Y += 170;
            return;
        }
        decimal max = Math.Max(0, vistos.Max());
        decimal min = Math.Min(0, vistos.Min());
        // This happens only when every value is zero. The scale then becomes 0..1 so YDe never
        // divides by zero.
        if (max == min) max = min + 1;
        (min, max, var passoY) = EscalaBonita(min, max);

        var fonte = Fonte(7.5);
        var cor = new XSolidBrush(Cinza);
        // As linhas-guia com os rótulos do eixo; a linha do zero sai mais forte.
        for (decimal v = min; v <= max; v += passoY)
        {
            double py = YDe(v, min, max, area);
            g.DrawLine(new XPen(Traco, 0.5), area.Left, py, area.Right, py);
            g.DrawString(Curto(v), fonte, cor, new XRect(Margem, py - 5, 54, 10), XStringFormats.TopRight);
        }
        double y0 = YDe(0, min, max, area);
        g.DrawLine(new XPen(Cinza, 0.8), area.Left, y0, area.Right, y0);

        int n = pontos.Count;
        double passoX = area.Width / Math.Max(1, n);
        // Example: 30 points give a_cada = 3. Labels go on points 0, 3, …, 27, plus 29.
        int a_cada = Math.Max(1, (int)Math.Ceiling(n / 12.0));                  // no máximo uns 12 rótulos, mais o último
        for (int i = 0; i < n; i++)
        {
            double cx = area.Left + passoX * (i + 0.5);
            if (i % a_cada == 0 || i == n - 1)
                g.DrawString(pontos[i].Rotulo, fonte, cor, new XRect(cx - passoX, area.Bottom + 3, passoX * 2, 10), XStringFormats.TopCenter);
        }

        if (gr.Tipo == TipoDeGrafico.Barras)
        {
            // Each bar takes 34% of the slot, with at least 2 pt. Green sits left of the centre
            // and red right, with a 1 pt gap.
            double barra = Math.Max(2, passoX * 0.34);                          // duas barras lado a lado por ponto
            for (int i = 0; i < n; i++)
            {
                double cx = area.Left + passoX * (i + 0.5);
                Barra(g, pontos[i].Valor, cx - barra - 1, barra, min, max, area, Verde);
                Barra(g, pontos[i].Valor2, cx + 1, barra, min, max, area, Vermelho);
            }
            Legenda(g, area, (gr.Serie1, Verde), (gr.Serie2, Vermelho));
        }
        else
        {
            XPoint? antes = null;                                               // só as linhas do que foi medido
            var caneta = new XPen(AzulLinha, 1.8);
            for (int i = 0; i < n; i++)
            {
                // A null value breaks the line, so the next measured point starts a new segment.
                if (pontos[i].Valor is not { } v) { antes = null; continue; }   // o mês sem medida não finge que o tempo parou
                var p = new XPoint(area.Left + passoX * (i + 0.5), YDe(v, min, max, area));
                if (antes is { } a) g.DrawLine(caneta, a, p);
                g.DrawEllipse(new XSolidBrush(AzulLinha), p.X - 2, p.Y - 2, 4, 4);
                antes = p;
            }
            Legenda(g, area, (gr.Serie1, AzulLinha));
        }

        c.Y += 170;
        if (!string.IsNullOrWhiteSpace(gr.Nota))
        {
            var f = Fonte(8, italico: true);
            double alt = AlturaDoTexto(c.G, gr.Nota, f, Largura - Margem * 2) + 2;
            c.Garantir(alt);
            new XTextFormatter(c.G).DrawString(gr.Nota, f, cor, new XRect(Margem, c.Y, Largura - Margem * 2, alt), XStringFormats.TopLeft);
            c.Y += alt + 6;
        }
        c.Y += 8;
    }

    private static void Barra(XGraphics g, decimal? valor, double x, double w, decimal min, decimal max, XRect area, XColor cor)
    {
        if (valor is not { } v) return;                                         // onde não houve medida, o espaço fica em branco
        double y0 = YDe(0, min, max, area);
        double y1 = YDe(v, min, max, area);
        // The 1 pt minimum keeps a zero value visible as a hairline on the zero line.
        g.DrawRectangle(new XSolidBrush(cor), x, Math.Min(y0, y1), w, Math.Max(1, Math.Abs(y0 - y1)));
    }

    private static void Legenda(XGraphics g, XRect area, params (string? Nome, XColor Cor)[] itens)
    {
        var fonte = Fonte(7.5);
        double x = area.Left, y = area.Bottom + 15;
        foreach (var (nome, cor) in itens)
        {
            if (string.IsNullOrEmpty(nome)) continue;
            g.DrawRectangle(new XSolidBrush(cor), x, y + 1, 8, 8);
            g.DrawString(nome, fonte, new XSolidBrush(Cinza), new XRect(x + 11, y - 1, 200, 11), XStringFormats.TopLeft);
            x += 16 + g.MeasureString(nome, fonte).Width + 10;
        }
    }

    private static double YDe(decimal v, decimal min, decimal max, XRect area) =>
        area.Bottom - (double)((v - min) / (max - min)) * area.Height;

    private static (decimal Min, decimal Max, decimal Passo) EscalaBonita(decimal min, decimal max, int divisoes = 4)
    {
        decimal bruto = (max - min) / divisoes;
        // The floor of 0.0001 keeps Log10 defined when the range is zero.
        decimal base10 = (decimal)Math.Pow(10, Math.Floor(Math.Log10((double)Math.Max(bruto, 0.0001m))));
        decimal norm = bruto / base10;
        decimal passo = (norm <= 1 ? 1 : norm <= 2 ? 2 : norm <= 5 ? 5 : 10) * base10;
        decimal lo = Math.Floor(min / passo) * passo;
        // Example: min -300 and max 1700 give a raw step of 500, so base 100 and norm 5. The step
        // is 500 and the scale runs from -500 to 2000. The decimal steps stay exact, so the grid
        // loop above lands on hi.
        decimal hi = Math.Ceiling(max / passo) * passo;
        if (hi == lo) hi = lo + passo;
        return (lo, hi, passo);
    }

    private static string Curto(decimal v)
    {
        decimal a = Math.Abs(v);
        // pt-BR formatting: 1500 gives "1,5 mil" and 2 000 000 gives "2 M".
        return a >= 1_000_000 ? (v / 1_000_000).ToString("0.#", Br) + " M"
             : a >= 1_000 ? (v / 1_000).ToString("0.#", Br) + " mil"
                          : v.ToString("0.##", Br);
    }

    private static XFont Serifa(double tamanho, bool negrito = false) =>
        new("Serif", tamanho, negrito ? XFontStyleEx.Bold : XFontStyleEx.Regular, WinAnsi);

    private static XFont Fonte(double tamanho, bool negrito = false, bool italico = false) =>
        new("Arial", tamanho, negrito && italico ? XFontStyleEx.BoldItalic : negrito ? XFontStyleEx.Bold : italico ? XFontStyleEx.Italic : XFontStyleEx.Regular, WinAnsi);

    private static XImage? _logo;
    private static XImage? Logo()
    {
        // The image is cached for the whole process. A failed load is not cached, so it is tried
        // again on the next page.
        if (_logo is not null) return _logo;
        try
        {
            using var s = typeof(PapelPdf).Assembly.GetManifestResourceStream("BRABELIX.Data.Papel.logo_brabelix.png");
            if (s is null) return null;
            var mem = new MemoryStream(); s.CopyTo(mem); mem.Position = 0;      // PDFsharp precisa de um fluxo vivo por toda a escrita
            _logo = XImage.FromStream(mem);
            return _logo;
        }
        catch { return null; }                                                  // sem a logo, o papel ainda sai
    }

    /// <summary>Estado da paginação do PDF: a página corrente e o cursor vertical do que ainda cabe nela.</summary>
    private sealed class Contexto
    {
        public readonly PdfDocument Pdf;
        public readonly DocumentoDePapel Doc;
        private readonly int? _total;
        private readonly string _geradoEm;
        public XGraphics G { get; private set; } = null!;
        /// <summary>Cursor vertical na página corrente.</summary>
        public double Y { get; set; }

        public Contexto(PdfDocument pdf, DocumentoDePapel doc, string geradoEm, int? total)
        {
            Pdf = pdf;
            Doc = doc;
            _geradoEm = geradoEm;
            _total = total;
        }

        public void NovaPagina()
        {
            // The previous page's graphics are released before the next page is added. Only one
            // XGraphics is ever open.
            G?.Dispose();
            var page = Pdf.AddPage();
            page.Width = XUnit.FromPoint(Largura);
            page.Height = XUnit.FromPoint(Altura);
            G = XGraphics.FromPdfPage(page);
            PapelPdf.DesenharCabecalho(G, Doc);
            // PageCount already includes the page just added, so this is its 1-based number.
            PapelPdf.DesenharRodape(G, Pdf.PageCount, _total, _geradoEm);
            // 104 + 10 = 114. The body gets 755.9 - 114 = 641.9 pt per page.
            Y = TopoDoCorpo + 10;
        }

        public void Garantir(double altura)
        {
            // Only the bottom edge is checked. A block taller than the whole body still starts a
            // fresh page and is drawn from there.
            if (Y + altura > FimDoCorpo) NovaPagina();
        }
    }
}
