using BRABELIX.Vocabulario;
using PdfSharp.Fonts;

namespace BRABELIX.Data.Services;

/// <summary>
/// As fontes dos PDFs desenhados (o mapa, os estudos). As faces vêm embutidas no aplicativo, sob os nomes
/// <c>Arial</c> e <c>Serif</c>, com regular, negrito, italico e negrito-italico. Um nome sem arquivo embutido
/// cai na fonte instalada na pasta de fontes do Windows.
/// </summary>
public sealed class FontesDoPapel : IFontResolver
{
    private static readonly object Trava = new();
    private static readonly Dictionary<string, byte[]> Carregadas = new(StringComparer.Ordinal);
    private static readonly Dictionary<string, string> Arquivos = new(StringComparer.Ordinal)
    {
        ["Arial"] = "arial.ttf", ["Arial#b"] = "arialbd.ttf", ["Arial#i"] = "ariali.ttf", ["Arial#bi"] = "arialbi.ttf",
        ["Serif"] = "georgia.ttf", ["Serif#b"] = "georgiab.ttf", ["Serif#i"] = "georgiai.ttf", ["Serif#bi"] = "georgiaz.ttf",
    };

    /// <summary>As faces embutidas, com o arquivo de recurso que as guarda.</summary>
    public static readonly IReadOnlyDictionary<string, string> Embutidas = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["Arial"] = "SourceSans3-Regular.ttf", ["Arial#b"] = "SourceSans3-Bold.ttf", ["Arial#i"] = "SourceSans3-It.ttf", ["Arial#bi"] = "SourceSans3-BoldIt.ttf",
        ["Serif"] = "SourceSerif4-Regular.ttf", ["Serif#b"] = "SourceSerif4-Bold.ttf", ["Serif#i"] = "SourceSerif4-Regular.ttf", ["Serif#bi"] = "SourceSerif4-Bold.ttf",
    };

    /// <summary>O arquivo da fonte embutida para esta face, ou <c>null</c> se este nome nao tem recurso proprio.</summary>
    public static byte[]? Embutida(string faceName)
    {
        if (!Embutidas.TryGetValue(faceName, out var arquivoDoRecurso)) return null;
        // The resource name must match the embedded file's full manifest name, prefix included, or
        // this face silently falls back to Windows.
        using var entrada = typeof(FontesDoPapel).Assembly.GetManifestResourceStream($"BRABELIX.Data.Papel.fonts.{arquivoDoRecurso}");
        if (entrada is null) return null;     // nao foi embutido — o motor cai na fonte instalada no Windows
        // The bytes are copied out because the resource stream is disposed when this method
        // returns.
        var copia = new MemoryStream();
        entrada.CopyTo(copia);
        return copia.ToArray();
    }

    private static bool _instalado;

    /// <summary>Instala o resolvedor no PDFsharp (uma vez, e só se nenhum outro já estiver instalado).</summary>
    public static void Instalar()
    {
        lock (Trava)
        {
            // _instalado is read and written only under Trava, so concurrent calls install at most
            // once.
            if (_instalado) return;
            // ??= keeps any resolver already set, but _instalado is still set, so later calls
            // never install this one even if that resolver is cleared.
            GlobalFontSettings.FontResolver ??= new FontesDoPapel();
            _instalado = true;
        }
    }

    public FontResolverInfo ResolveTypeface(string familyName, bool isBold, bool isItalic)
    {
        // The suffix forms the face key used by Embutidas and Arquivos; for example, bold italic
        // Serif becomes "Serif#bi".
        var peso = isBold ? (isItalic ? "#bi" : "#b") : (isItalic ? "#i" : "");
        // Any family other than "Serif", in any case, is drawn with the Arial faces; for example,
        // "Times New Roman" bold resolves to "Arial#b".
        var familia = string.Equals(familyName, "Serif", StringComparison.OrdinalIgnoreCase) ? "Serif" : "Arial";
        return new FontResolverInfo(familia + peso);
    }

    public byte[] GetFont(string faceName)
    {
        // The cache is a plain Dictionary, so every read and write of it happens under Trava.
        lock (Trava)
        {
            // Bytes from either source are cached by face name, so each face reads its resource or
            // file once per process and later calls get the same array.
            if (Carregadas.TryGetValue(faceName, out var ja)) return ja;

            // Fonte embutida no aplicativo (recurso): a fonte da casa, igual em toda instalacao e em todo idioma do Windows.
            var embutida = Embutida(faceName);
            if (embutida is not null)
            {
                Carregadas[faceName] = embutida;
                return embutida;
            }

            // Nome que nao tem recurso: a fonte instalada no Windows.
            var nomeDoArquivo = Arquivos.TryGetValue(faceName, out var mapeado) ? mapeado : "arial.ttf";
            var pasta = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Fonts");
            var caminho = Path.Combine(pasta, nomeDoArquivo);
            // A mapped Windows file that is missing falls back to arial.ttf; for example, a
            // Windows install without georgiab.ttf draws "Serif#b" with Arial bold.
            if (!File.Exists(caminho)) caminho = Path.Combine(pasta, "arial.ttf");     // cai em Arial de qualquer jeito
            if (!File.Exists(caminho))
                throw new FileNotFoundException("Nem a fonte da casa (embutida) nem a Arial do Windows foram encontradas — o PDF desenhado precisa de uma.", caminho);

            var dados = File.ReadAllBytes(caminho);
            Carregadas[faceName] = dados;
            return dados;
        }
    }
}

/// <summary>Uma linha de uma tabela do papel — célula por célula, com a marca de que a linha é cabeçalho.</summary>
public sealed record LinhaDoPapel(IReadOnlyList<string> Celulas, bool Cabecalho = false)
{
    public static LinhaDoPapel De(params string[] c) => new(c);
    public static LinhaDoPapel Titulo(params string[] c) => new(c, Cabecalho: true);

    /// <summary>Números que acompanham a linha, ao lado das células.</summary>
    public IReadOnlyList<decimal?>? Numeros { get; init; }

    /// <summary>De qual coluna em diante o destaque dos <see cref="Numeros"/> vale (a 1ª coluna é o rótulo).</summary>
    public int? TracoNaColuna { get; init; }

    /// <summary><c>De</c> com os números da linha de uma vez.</summary>
    public static LinhaDoPapel ComNumeros(string[] celulas, params decimal?[] numeros) => new(celulas) { Numeros = numeros };
}

/// <summary>Uma seção do papel: um título, as linhas da tabela — e uma nota de rodapé da seção (opcional).</summary>
public sealed record SecaoDoPapel(string Nome, IReadOnlyList<LinhaDoPapel> Linhas, string? Nota = null);

/// <summary>Um ponto de um gráfico do papel: o rótulo do eixo, o valor da série 1 e, opcionalmente, o valor da série 2.</summary>
public sealed record PontoDoGrafico(string Rotulo, decimal? Valor, decimal? Valor2 = null);

/// <summary>Como o gráfico do papel se desenha: linha da primeira série, ou barras das duas séries lado a lado.</summary>
public enum TipoDeGrafico { Linha, Barras }

/// <summary>
/// Um gráfico do papel: título, tipo, pontos, os nomes das séries (opcionais) e uma nota (opcional).
/// </summary>
public sealed record GraficoDoPapel(string Titulo, TipoDeGrafico Tipo, IReadOnlyList<PontoDoGrafico> Pontos,
    string? Serie1 = null, string? Serie2 = null,
    string? Nota = null);

/// <summary>
/// O papel de um relatório — <b>o motor que desenha o PDF conhece este modelo, não os relatórios</b>. Cada relatório traduz o
/// que tem neste papel, e o motor de PDF é o único lugar que sabe desenhar um.
/// </summary>
public sealed record DocumentoDePapel(string Titulo, string Periodo, IReadOnlyList<SecaoDoPapel> Secoes)
{
    /// <summary>Os gráficos abaixo das seções do papel — vazio para os relatórios que não têm.</summary>
    public IReadOnlyList<GraficoDoPapel> Graficos { get; init; } = [];

    public const string Rodape =
        "RELATÓRIO DE APOIO, gerado pelo BRABELIX a partir do que você lançou neste computador. NÃO substitui o programa da Receita Federal nem os informes oficiais de rendimentos e, em caso de divergência, valem os documentos oficiais. Confira antes de declarar.";

    /// <summary>O que o relatório mostra quando um campo não está cadastrado — nunca um número chutado (0 / 100 %).</summary>
    public const string Ausencia = "—";
}
