using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;

namespace BRABELIX.App.Services;

/// <summary>
/// Leitor do SVG do logo. Ele NÃO desenha: lê as formas, as transformações, as cores e as
/// opacidades e entrega uma lista de formas em sintaxe de caminho, cada uma com a sua cor
/// (#AARRGGBB) e a sua matriz.
/// </summary>
public static class LogoVetorial
{
    /// <summary>Tamanho máximo do arquivo aceito, em bytes.</summary>
    public const int MaiorArquivo = 256 * 1024;

    /// <summary>Acima deste número de FORMAS o documento é recusado.</summary>
    public const int MaximoDeFormas = 400;

    /// <summary>As formas que o leitor sabe transformar em caminho.</summary>
    private static readonly HashSet<string> Desenhaveis = new(StringComparer.Ordinal)
    {
        "path", "rect", "circle", "ellipse", "polygon", "polyline",
    };

    /// <summary>
    /// Elementos que derrubam a leitura inteira: com eles o desenho lido não seria o desenho
    /// inteiro, e <see cref="Ler"/> devolve null.
    /// </summary>
    private static readonly HashSet<string> QueDerrubam = new(StringComparer.Ordinal)
    {
        "text", "image", "use", "mask", "foreignObject", "pattern", "filter",
    };

    /// <summary>Não desenham: o que vem debaixo deles é pulado.</summary>
    private static readonly HashSet<string> Ignorados = new(StringComparer.Ordinal)
    {
        "title", "desc", "metadata", "clipPath", "symbol", "marker",
    };

    /// <summary>
    /// Lê o SVG em <paramref name="svg"/>. Devolve null se o arquivo for vazio, grande demais,
    /// malformado, não começar por &lt;svg&gt;, trouxer elemento que derruba a leitura,
    /// transformação ou número que o leitor não entende, ou formas demais.
    /// </summary>
    public static DesenhoDoLogo Ler(byte[] svg)
    {
        // An empty or null array and anything over MaiorArquivo bytes are refused before any XML
        // is parsed.
        if (svg is not { Length: > 0 } || svg.Length > MaiorArquivo) return null;
        // Only parse, number and state errors become null; any other exception still reaches the
        // caller.
        try { return LerXml(svg); }
        catch (XmlException) { return null; }
        catch (FormatException) { return null; }
        catch (InvalidOperationException) { return null; }
    }

    /// <summary>O lado que <see cref="Ler"/> capta: em erro SAI.</summary>
    private static DesenhoDoLogo LerXml(byte[] svg)
    {
        // DTDs are prohibited and no resolver is set, so no external entity or document is ever
        // fetched; comments and processing instructions never reach the loops below.
        var ajustes = new XmlReaderSettings
        {
            DtdProcessing = DtdProcessing.Prohibit,
            XmlResolver = null,
            IgnoreComments = true,
            IgnoreProcessingInstructions = true,
        };

        // Primeira passada: gradientes e as classes do style, antes do desenho sair.
        var gradientes = new Dictionary<string, string>(StringComparer.Ordinal);
        // A later style rule with the same class name overwrites the earlier one.
        var classes = new Dictionary<string, string>(StringComparer.Ordinal);
        using (var r = XmlReader.Create(new MemoryStream(svg), ajustes))
        {
            // Id of the gradient currently open; null outside one, so stops elsewhere are not
            // recorded.
            string grad = null;
            // Set when the style branch has already moved the reader on to the next node.
            bool avancou = false;
            while (avancou || r.Read())
            {
                avancou = false;
                if (r.NodeType == XmlNodeType.Element && r.LocalName is "linearGradient" or "radialGradient")
                {
                    // A gradient without an id gets null here, and its stops are then skipped.
                    grad = r.GetAttribute("id");
                }
                else if (r.NodeType == XmlNodeType.Element && r.LocalName == "stop" && grad != null
                         && !gradientes.ContainsKey(grad))
                {
                    // O gradiente vale pela cor do primeiro stop que tem cor.
                    if ((r.GetAttribute("stop-color") ?? DoStyle(r.GetAttribute("style"), "stop-color")) is { } corDoStop)
                        gradientes[grad] = corDoStop;
                }
                else if (r.NodeType == XmlNodeType.EndElement
                         && r.LocalName is "linearGradient" or "radialGradient")
                {
                    // Closing the gradient stops further stops from being credited to it.
                    grad = null;
                }
                else if (r.NodeType == XmlNodeType.Element && r.LocalName == "style" && !r.IsEmptyElement)
                {
                    // Only simple ".name { ... }" rules are read; any other selector is skipped by
                    // the pattern.
                    foreach (Match c in Regex.Matches(r.ReadElementContentAsString(), @"\.([\w-]+)\s*\{([^}]*)\}"))
                        classes[c.Groups[1].Value] = c.Groups[2].Value;
                    // The content read leaves the reader on the node after </style>.
                    avancou = true;
                }
            }
        }

        var formas = new List<FormaDoLogo>();
        // Filled from viewBox, or from width and height, by the root element.
        double vx = 0, vy = 0, vx2 = 0, vy2 = 0;
        var pilha = new Stack<Estilo>();
        // Root style: black fill, full opacity, no fill rule and a null matrix, which Compor
        // treats as identity.
        pilha.Push(new Estilo("#000000", 1, null, null));

        // Profundidade dentro de um elemento cujo conteúdo é pulado.
        int escondido = 0;

        // A second reader, so that gradients and classes declared after a shape still apply to it.
        using (var r = XmlReader.Create(new MemoryStream(svg), ajustes))
        {
            bool primeiro = true;

            while (r.Read())
            {
                if (r.NodeType == XmlNodeType.EndElement)
                {
                    // Closing tags inside a skipped subtree only unwind the depth counter; they
                    // must not pop the style stack.
                    if (escondido > 0) { escondido--; continue; }
                    // Only the elements that pushed a style pop one, keeping the stack in step
                    // with nesting.
                    if (r.LocalName is "g" or "svg" or "a" or "switch") pilha.Pop();
                    continue;
                }

                if (r.NodeType != XmlNodeType.Element)
                    continue;

                string nome = r.LocalName;
                bool vazio = r.IsEmptyElement;

                if (escondido > 0)
                {
                    // Only non-empty elements produce a matching end tag, so only they raise the
                    // depth.
                    if (!vazio) escondido++;
                    continue;
                }

                if (primeiro)
                {
                    // O que não começa por <svg> é outro documento.
                    if (nome != "svg") return null;
                    primeiro = false;
                    // A viewBox needs exactly four numbers; with any other count, width and height
                    // are used from origin 0,0.
                    if (r.GetAttribute("viewBox") is { } vb
                        && Numeros(vb) is { Count: 4 } n)
                    {
                        (vx, vy, vx2, vy2) = (n[0], n[1], n[2], n[3]);
                    }
                    else
                    {
                        (vx, vy, vx2, vy2) = (0, 0, Comprimento(r.GetAttribute("width")), Comprimento(r.GetAttribute("height")));
                    }
                    // A zero or negative size leaves nothing to scale, so the document is refused.
                    if (vx2 <= 0 || vy2 <= 0) return null;
                    var visivel = Herdar(pilha.Peek(), r, classes);
                    // A self-closing svg has no content and would never pop the style it pushed.
                    if (r.IsEmptyElement) return null;
                    pilha.Push(visivel);
                    continue;
                }

                // Elemento que o leitor não guarda derruba o logo inteiro.
                if (QueDerrubam.Contains(nome)) return null;

                // Defs, estilos, gradientes e os ignorados: pula o que vem debaixo.
                if (nome is "defs" or "style" || Ignorados.Contains(nome)
                    || nome is "linearGradient" or "radialGradient")
                {
                    // Setting the counter to 1 starts skipping; the matching end tag brings it
                    // back to 0.
                    if (!vazio) escondido = 1;
                    continue;
                }

                // Os agrupadores passam o estilo e a matriz adiante.
                if (nome is "g" or "a" or "switch")
                {
                    var inter = Herdar(pilha.Peek(), r, classes);
                    // Empty groups push nothing, since they get no end tag to pop.
                    if (!vazio) pilha.Push(inter);
                    continue;
                }

                if (!Desenhaveis.Contains(nome))
                {
                    // Unknown elements are skipped with their content rather than failing the
                    // read.
                    if (!vazio) escondido = 1;
                    continue;
                }

                var estilo = Herdar(pilha.Peek(), r, classes);
                string caminho = Caminho(nome, r);
                // A shape's own children, such as animation, are skipped.
                if (!vazio) escondido = 1;
                // A shape whose geometry cannot be built is dropped, not fatal.
                if (caminho == null) continue;

                string cor = Cor(estilo.Fill, estilo.Opacidade, gradientes);
                // Shapes with no paint, such as fill none or an unknown gradient, are dropped.
                if (cor == null) continue;

                // The prefix selects the fill rule: F0 for even-odd, F1 for nonzero, which is also
                // the default.
                formas.Add(new FormaDoLogo(
                    (estilo.FillRule == "evenodd" ? "F0 " : "F1 ") + caminho, cor, estilo.Matriz));

                // Formas demais: o documento não é o logo.
                if (formas.Count > MaximoDeFormas) return null;
            }
        }

        // A document with no paintable shape counts as unreadable.
        return formas.Count == 0 ? null
            : new DesenhoDoLogo(vx, vy, vx2, vy2, formas);
    }

    /// <summary>O que herda do que está fora e sobrescreve o que o elemento escreve.</summary>
    /// <remarks>
    /// Cada propriedade vem do atributo style, senão de uma classe de &lt;style&gt;, senão do
    /// atributo de mesmo nome. As opacidades se multiplicam; a transformação se compõe com a de fora.
    /// </remarks>
    private static Estilo Herdar(Estilo pai, XmlReader r, IReadOnlyDictionary<string, string> classes)
    {
        // Precedence: style attribute, then the last matching class, then the plain attribute.
        string uip(string nome)
        {
            string valor = DoStyle(r.GetAttribute("style"), nome);
            if (valor == null && r.GetAttribute("class") is { } grupo)
            {
                foreach (var c in grupo.Split(' ', StringSplitOptions.RemoveEmptyEntries))
                    if (classes.TryGetValue(c, out var doStyle) && DoStyle(doStyle, nome) is { } v)
                        valor = v;
            }
            return valor ?? r.GetAttribute(nome);
        }

        var fill = uip("fill") ?? pai.Fill;
        // Opacity and fill-opacity both scale the inherited value; for example 0.5 under a parent
        // at 0.8 gives 0.4.
        var opacidade = pai.Opacidade * Fracao(uip("opacity")) * Fracao(uip("fill-opacity"));
        var rule = uip("fill-rule") ?? pai.FillRule;
        var matriz = pai.Matriz;
        if (r.GetAttribute("transform") is { } t)
        {
            // The outer matrix is applied after the element's own transform.
            matriz = Compor(matriz, Transformacao(t));
        }
        return new Estilo(fill, opacidade, rule, matriz);
    }

    private static string DoStyle(string style, string nome)
    {
        if (string.IsNullOrWhiteSpace(style)) return null;
        foreach (var parte in style.Split(';'))
        {
            int dois = parte.IndexOf(':');
            // Property names are compared with exact case after trimming; a part with no colon is
            // ignored.
            if (dois > 0 && parte[..dois].Trim() == nome) return parte[(dois + 1)..].Trim();
        }
        return null;
    }

    private static double Fracao(string s)
    {
        // A missing or unparseable value counts as fully opaque.
        if (string.IsNullOrWhiteSpace(s)) return 1;
        s = s.Trim();
        bool porCento = s.EndsWith('%');
        if (!double.TryParse(porCento ? s[..^1] : s, NumberStyles.Float, CultureInfo.InvariantCulture, out var v))
            return 1;
        // For example "50%" gives 0.5 and "1.7" is clamped to 1.
        return Math.Clamp(porCento ? v / 100 : v, 0, 1);
    }

    private static double Num(XmlReader r, string nome) => Comprimento(r.GetAttribute(nome));

    /// <summary>O número do começo do valor (a unidade é ignorada); 0 se não houver.</summary>
    private static double Comprimento(string s)
    {
        if (string.IsNullOrWhiteSpace(s)) return 0;
        // Leading number only: "12px" gives 12 and "abc" gives 0.
        var m = Regex.Match(s.Trim(), @"^[-+]?(\d+\.?\d*|\.\d+)([eE][-+]?\d+)?");
        return m.Success ? double.Parse(m.Value, CultureInfo.InvariantCulture) : 0;
    }

    private static List<double> Numeros(string s) =>
        Regex.Matches(s, @"[-+]?(\d+\.?\d*|\.\d+)([eE][-+]?\d+)?")
            .Select(m => double.Parse(m.Value, CultureInfo.InvariantCulture))
            .ToList();

    private static string P(double v) => v.ToString("0.###", CultureInfo.InvariantCulture);

    /// <summary>Escreve o caminho da forma na sintaxe de caminho.</summary>
    private static string Caminho(string nome, XmlReader r) => nome switch
    {
        "path" when r.GetAttribute("d") is { } d && !string.IsNullOrWhiteSpace(d) => d.Trim(),
        "rect" => Retangulo(Num(r, "x"), Num(r, "y"), Num(r, "width"), Num(r, "height"), r.GetAttribute("rx"), r.GetAttribute("ry")),
        "circle" when Num(r, "r") is var raio && raio > 0 => Elipse(Num(r, "cx"), Num(r, "cy"), raio, raio),
        "ellipse" when Num(r, "rx") is var rx && rx > 0 && Num(r, "ry") is var ry && ry > 0 => Elipse(Num(r, "cx"), Num(r, "cy"), rx, ry),
        "polygon" or "polyline" => Poligono(Numeros(r.GetAttribute("points") ?? "")),
        _ => null,
    };

    private static string Retangulo(double x, double y, double w, double h, string rx, string ry)
    {
        if (w <= 0 || h <= 0) return null;
        // When only one radius is given, the other takes its value.
        double r = rx == null ? Comprimento(ry) : Comprimento(rx);
        double s = ry == null ? r : Comprimento(ry);
        // Each radius is capped at half the side, so opposite corners never overlap.
        r = Math.Min(r, w / 2);
        s = Math.Min(s, h / 2);
        if (r <= 0 || s <= 0)
            return $"M {P(x)},{P(y)} H {P(x + w)} V {P(y + h)} H {P(x)} Z";
        return $"M {P(x + r)},{P(y)} H {P(x + w - r)} A {P(r)},{P(s)} 0 0 1 {P(x + w)},{P(y + s)} V {P(y + h - s)} "
             + $"A {P(r)},{P(s)} 0 0 1 {P(x + w - r)},{P(y + h)} H {P(x + r)} A {P(r)},{P(s)} 0 0 1 {P(x)},{P(y + h - s)} "
             + $"V {P(y + s)} A {P(r)},{P(s)} 0 0 1 {P(x + r)},{P(y)} Z";
    }

    /// <summary>
    /// Two half-arcs from the left point to the right point and back, since one arc with equal
    /// start and end draws nothing.
    /// </summary>
    private static string Elipse(double cx, double cy, double rx, double ry) =>
        $"M {P(cx - rx)},{P(cy)} A {P(rx)},{P(ry)} 0 1 0 {P(cx + rx)},{P(cy)} A {P(rx)},{P(ry)} 0 1 0 {P(cx - rx)},{P(cy)} Z";

    private static string Poligono(List<double> n)
    {
        // At least one point pair is required; an odd trailing number is ignored.
        if (n.Count < 4) return null;
        var b = new StringBuilder("M ").Append(P(n[0])).Append(',').Append(P(n[1]));
        for (int i = 2; i + 1 < n.Count; i += 2) b.Append(" L ").Append(P(n[i])).Append(',').Append(P(n[i + 1]));
        return b.Append(" Z").ToString();
    }

    /// <summary>A cor da forma como #AARRGGBB, com a opacidade no alfa; null se não pinta ou não se entende.</summary>
    private static string Cor(string fill, double opacidade, IReadOnlyDictionary<string, string> gradientes)
    {
        if (fill == null) return null;
        fill = fill.Trim();
        if (fill == "none" || fill == "transparent") return null;
        if (fill.StartsWith("url(", StringComparison.Ordinal))
        {
            // A url with no # reference yields an empty id, which is not found.
            string gid = Regex.Match(fill, @"url\(\s*['""]?#([^'"")\s]+)").Groups[1].Value;
            if (!gradientes.TryGetValue(gid, out var stop)) return null;
            // A gradient is painted flat with its first stop colour.
            fill = stop.Trim();
        }

        var rgb = Rgb(fill);
        if (rgb == null) return null;
        // Opacity becomes the alpha byte; for example 0.5 gives round(127.5) = 128, which is 80 in
        // hex.
        int a = (int)Math.Round(255 * Math.Clamp(opacidade, 0, 1));
        return $"#{a:X2}{rgb}";
    }

    /// <summary>Nomes de cor CSS aceitos.</summary>
    private static readonly Dictionary<string, string> Nomeadas = new(StringComparer.OrdinalIgnoreCase)
    {
        ["black"] = "000000", ["white"] = "FFFFFF", ["red"] = "FF0000", ["green"] = "008000",
        ["blue"] = "0000FF", ["yellow"] = "FFFF00", ["orange"] = "FFA500", ["purple"] = "800080",
        ["gray"] = "808080", ["grey"] = "808080", ["navy"] = "000080", ["currentColor"] = "000000",
    };

    /// <summary>RRGGBB em 6 hex: de hex (3 ou 6 dígitos), de rgb()/rgba() ou de nome; null se não entender.</summary>
    public static string Rgb(string s)
    {
        s = s.Trim();
        if (Nomeadas.TryGetValue(s, out var nomeada)) return nomeada;
        if (s.StartsWith('#')) s = s[1..];
        if (Regex.IsMatch(s, @"^[0-9a-fA-F]{6}$")) return s.ToUpperInvariant();
        // Each digit is doubled: "f0a" becomes "FF00AA".
        if (Regex.IsMatch(s, @"^[0-9a-fA-F]{3}$")) return string.Concat(s.Select(c => new string(c, 2))).ToUpperInvariant();
        // Only the first three numbers are read, so rgba alpha is ignored and each channel is
        // clamped to 0..255.
        if (Regex.Match(s, @"^rgba?\(\s*(\d+)\s*,\s*(\d+)\s*,\s*(\d+)") is { Success: true } m)
            return string.Concat(Enumerable.Range(1, 3).Select(i => Math.Clamp(int.Parse(m.Groups[i].Value, CultureInfo.InvariantCulture), 0, 255).ToString("X2")));
        return null;
    }

    private static double[] Transformacao(string t)
    {
        double[] total = { 1, 0, 0, 1, 0, 0 };
        // Text outside the recognised functions is not matched and so is ignored.
        foreach (Match m in Regex.Matches(t, @"(matrix|translate|scale|rotate|skewX|skewY)\s*\(([^)]*)\)"))
        {
            var n = Numeros(m.Groups[2].Value);
            double[] dif = m.Groups[1].Value switch
            {
                "matrix" when n.Count == 6 => n.ToArray(),
                "translate" when n.Count >= 1 => new double[] { 1, 0, 0, 1, n[0], n.Count > 1 ? n[1] : 0 },
                "scale" when n.Count >= 1 => new double[] { n[0], 0, 0, n.Count > 1 ? n[1] : n[0], 0, 0 },
                "rotate" when n.Count >= 1 => Rotacao(n),
                "skewX" when n.Count == 1 => new double[] { 1, 0, Math.Tan(n[0] * Math.PI / 180), 1, 0, 0 },
                "skewY" when n.Count == 1 => new double[] { 1, Math.Tan(n[0] * Math.PI / 180), 0, 1, 0, 0 },
                _ => throw new FormatException("transformação que o leitor não entende: " + m.Value),
            };
            // Each later function in the list is applied first, as in SVG.
            total = Compor(total, dif);
        }
        return total;
    }

    private static double[] Rotacao(List<double> a)
    {
        double rad = a[0] * Math.PI / 180, cos = Math.Cos(rad), sen = Math.Sin(rad);
        var rot = new[] { cos, sen, -sen, cos, 0, 0 };
        if (a.Count < 3) return rot;
        // With a centre, the result is translate(c) then rotate then translate(-c), turning around
        // that point.
        return Compor(Compor(new double[] { 1, 0, 0, 1, a[1], a[2] }, rot), new double[] { 1, 0, 0, 1, -a[1], -a[2] });
    }

    /// <summary>Composição no jeito SVG: <c>p ∘ f</c> (f primeiro).</summary>
    private static double[] Compor(double[] p, double[] f) => p is null ? f : f is null ? p : new[]
    {
        p[0] * f[0] + p[2] * f[1], p[1] * f[0] + p[3] * f[1],
        p[0] * f[2] + p[2] * f[3], p[1] * f[2] + p[3] * f[3],
        p[0] * f[4] + p[2] * f[5] + p[4], p[1] * f[4] + p[3] * f[5] + p[5],
    };

    private sealed record Estilo(string Fill, double Opacidade, string FillRule, double[] Matriz);
}
