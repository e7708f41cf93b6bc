using System.Text.RegularExpressions;
using BRABELIX.Import;
using BRABELIX.Import.Btg;
using BRABELIX.App.ViewModels;
using BRABELIX.Import.Pdf;

namespace BRABELIX.App.Services;

/// <summary>Lote de arquivos: o usuário puxa vários de uma vez — até as pastas deles — identifica de que tela é cada um e leva para a tela certa, na ordem da data do nome.</summary>
public static class LoteDeArquivos
{
    /// <summary>Quantos arquivos uma pasta pode trazer para o lote.</summary>
    public const int MaximoDeArquivos = 400;

    /// <summary>Extensões que o BRABELIX sabe ler num lote (a pista pelo nome; o conteúdo confirma no reconhecimento).</summary>
    public static readonly IReadOnlySet<string> Extensoes = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { ".ofx", ".csv", ".pdf", ".xls", ".xlsx", ".dec" };

    /// <summary>
    /// Depth 4 and IgnoreInaccessible keep a broad folder pick from walking the whole disk or
    /// failing on one locked subfolder; unreadable folders are skipped silently.
    /// </summary>
    private static readonly EnumerationOptions Recursiva = new() { RecurseSubdirectories = true, IgnoreInaccessible = true, MaxRecursionDepth = 4 };

    /// <summary>O arquivo está compactado: nenhum parser lê .zip. A importação avisa na hora, sem tentar adivinhar o formato do que veio por dentro.</summary>
    public const string RazaoDoCompactado =
        "É um arquivo compactado (.zip): descompacte-o e escolha a pasta que ele criar.";

    /// <summary>PDF reconhecido como nota de corretagem, mas sem nenhuma nota legível dentro.</summary>
    public const string RazaoDoPdfQueNaoENota =
        "Não é um PDF que o BRABELIX lê hoje: não é extrato, fatura nem nota de corretagem no padrão das corretoras brasileiras. Se for de uma instituição que deveria ser lida, peça o formato em Ajuda › Reportar problema.";

    /// <summary>Expande a seleção (arquivos soltos e pastas) na lista de arquivos do lote, sem repetir, na ordem em que vieram — o reconhecimento e a data do nome ordenam depois.</summary>
    public static IReadOnlyList<string> Expandir(IEnumerable<string> caminhos)
    {
        // Order is the order of the selection, each folder's files sorted by path within it;
        // grouping reorders later.
        var arquivos = new List<string>();
        // Null entries become empty and are dropped; surrounding quotes are stripped so pasted
        // quoted paths still resolve.
        foreach (var caminho in caminhos.Select(x => (x ?? "").Trim().Trim('"')).Where(x => x.Length > 0))
        {
            // A path that is not an existing folder is kept as is, even if missing or of an
            // unknown extension, so recognition can report why it fails.
            if (Directory.Exists(caminho))
                arquivos.AddRange(Directory.EnumerateFiles(caminho, "*", Recursiva)
                    .Where(f => Extensoes.Contains(Path.GetExtension(f)))
                    .Take(MaximoDeArquivos + 1)
                    .OrderBy(f => f, StringComparer.OrdinalIgnoreCase));
            else
                arquivos.Add(caminho);
        }
        // Duplicates are removed case-insensitively, keeping the first occurrence, so a file
        // picked alone and again through its folder is imported once.
        return arquivos.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>Acha os compactados da seleção: os .zip soltos e os que estão dentro das pastas (até 50 por pasta).</summary>
    public static IReadOnlyList<string> Compactados(IEnumerable<string> caminhos)
    {
        // Same selection cleanup as in Expandir, so both lists describe the same picks.
        var achados = new List<string>();
        foreach (var caminho in caminhos.Select(x => (x ?? "").Trim().Trim('"')).Where(x => x.Length > 0))
        {
            // Unlike Expandir, the cap is 50 and applies before sorting, so which 50 come back
            // depends on enumeration order.
            if (Directory.Exists(caminho))
                achados.AddRange(Directory.EnumerateFiles(caminho, "*.zip", Recursiva).Take(50));
            else if (string.Equals(Path.GetExtension(caminho), ".zip", StringComparison.OrdinalIgnoreCase))
                achados.Add(caminho);
        }
        // Sorted here, after merging, so the warning list is stable regardless of selection order.
        return achados.Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(f => f, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>Reconhece um arquivo do lote; Tipo null = falhou (a razão traduzida para o dono fica em <see cref="ArquivoDoLote.Erro"/>).</summary>
    public static ArquivoDoLote Reconhecer(string caminho)
    {
        // The whole file is read once and shared by the PDF checks and the recognizer.
        byte[] bytes;
        try { bytes = File.ReadAllBytes(caminho); }
        catch (Exception ex) { return new ArquivoDoLote(caminho, null, "Não deu para ler o arquivo: " + ex.Message); }

        // PDF sem nenhum texto é uma digitalização ou uma impressão em imagem: o BRABELIX não lê imagens,
        // e a frase diz isso e ensina a sair do impasse.
        if (Import.Btg.ExtratoDeArquivo.EhPdf(bytes))
        {
            // Only an empty text extraction counts as an image PDF; other extraction failures fall
            // through to the recognizer.
            try { if (PdfTextoExtractor.Linhas(bytes).Count == 0) return new ArquivoDoLote(caminho, null, ImportOfxViewModel.FraseDoErro(
                    "o PDF não tem texto: é uma imagem (uma digitalização ou uma impressão em imagem), e o BRABELIX não lê imagem; baixe o documento em PDF de novo, direto da instituição, e importe esse arquivo. Se for o extrato de uma previdência, digite o saldo em Investimentos › Previdência (PGBL/VGBL), em «Registrar o plano»")); }
            catch (InvalidOperationException ex) when (ex.Message == "o PDF está protegido por senha ou danificado: abra-o, salve (ou imprima em PDF) sem a senha e importe esse arquivo")
            {
                // O dono vê a razão já na lista do lote, com a frase traduzida.
                return new ArquivoDoLote(caminho, null, ImportOfxViewModel.FraseDoErro(ex.Message));
            }
            catch { /* o reconhecimento dá a explicação melhor */ }
        }

        // Any exception from the recognizer becomes a per-file error so one bad file does not stop
        // the batch.
        TipoDeArquivo? tipo;
        try { tipo = ReconhecedorDeArquivo.Reconhecer(bytes, Path.GetFileName(caminho)); }
        catch (Exception ex) { return new ArquivoDoLote(caminho, null, "Não deu para reconhecer o arquivo: " + ex.Message); }

        // O PDF tomado por nota de corretagem sem nenhuma nota legível dentro: avisa em vez de abrir a tela errada.
        if (tipo?.Rota == "tela.import-nota" && tipo.Nome == "nota de corretagem (PDF)" && !PareceNota(bytes))
            return new ArquivoDoLote(caminho, null, RazaoDoPdfQueNaoENota);

        // A null type with no error means the content matched no known format.
        return tipo != null ? new ArquivoDoLote(caminho, tipo, null) : new ArquivoDoLote(caminho, null, "Não é de um formato que o BRABELIX lê hoje.");
    }

    /// <summary>O PDF traz ao menos uma nota de corretagem legível (erro na leitura conta como sim: a tela da nota dá a explicação melhor).</summary>
    public static bool PareceNota(byte[] pdf)
    {
        // Any failure while parsing returns true, sending the file to the note screen, which
        // explains the problem itself.
        try
        {
            var tokens = new Import.Nota.PdfSharpNotaExtractor(null).Extrair(pdf);
            var parser = new Import.Nota.SinacorNotaParser(null);
            return Import.Nota.SinacorNotaParser.SepararNotas(tokens).Any(g =>
            {
                var n = parser.Parse(g);
                // A parsed group counts only with a note number or at least one trade, so an empty
                // match does not pass.
                return n != null && (n.NrNota.Length > 0 || n.Negocios.Count > 0);
            });
        }
        catch { return true; }
    }

    /// <summary>Agrupa os reconhecidos pela tela destino, com a corretora no exterior separando os grupos: uma linha por tipo de arquivo, com a contagem e os caminhos na ordem de importação.</summary>
    public static IReadOnlyList<GrupoDoLote> Agrupar(IEnumerable<ArquivoDoLote> arquivos) =>
        arquivos.Where(a => a.Tipo is not null)
            .GroupBy(a => (Rota: a.Tipo!.Rota, Exterior: CorretoraNoExterior(a.Tipo)))
            .Select(g => new GrupoDoLote(
                g.Key.Rota,
                (RegistroTelas.Achar(g.Key.Rota)?.Rotulo ?? g.Key.Rota) + (g.Key.Exterior is null ? "" : " (" + g.Key.Exterior + ")"),
                g.GroupBy(a => a.Tipo!.Nome).Select(t => (Nome: t.Key, Quantos: t.Count())).ToList(),
                // Fatura de cartão por último.
                g.OrderBy(a => EhFaturaDeCartao(a)).ThenBy(a => Path.GetDirectoryName(a.Caminho), StringComparer.OrdinalIgnoreCase).ThenBy(a => DataNoNome(a.Caminho) ?? DateTime.MaxValue).ThenBy(a => OrdemNoGrupo(a.Caminho)).ThenBy(a => a.Caminho, StringComparer.OrdinalIgnoreCase).Select(a => a.Caminho).ToList()))
            .ToList();

    /// <summary>Ordem dos grupos quando o lote roda: DEC, Avenue, B3, notas, OFX, planilhas e, por fim, o resto na ordem em que veio.</summary>
    public static IReadOnlyList<GrupoDoLote> NaOrdemDeImportar(IEnumerable<GrupoDoLote> grupos) =>
        grupos.Select((g, i) => (g, i))
            .OrderBy(x => x.g.Rota switch { "tela.import-dec" => 0, "tela.import-avenue" => 1, "tela.import-b3" => 2, "tela.import-nota" => 3, "tela.import-ofx" => 4, "tela.import-planilha" => 5, _ => 6 })
            .ThenBy(x => x.i)
            .Select(x => x.g)
            .ToList();

    /// <summary>Fatura de cartão (pelo nome do tipo ou, no OFX, pela conta de cartão de crédito): entra no fim da ordem do grupo.</summary>
    public static bool EhFaturaDeCartao(ArquivoDoLote a)
    {
        // The name check comes first; only an OFX is opened, and only its first 64 KB is scanned
        // for the credit card tags.
        if (a.Tipo is { } t && (t.Nome.Contains("fatura", StringComparison.OrdinalIgnoreCase) || t.Nome.Contains("cartão", StringComparison.OrdinalIgnoreCase))) return true;
        if (!string.Equals(Path.GetExtension(a.Caminho), ".ofx", StringComparison.OrdinalIgnoreCase)) return false;
        try
        {
            using var fs = File.OpenRead(a.Caminho);
            // A file shorter than 64 KB yields a shorter buffer; Read may return fewer bytes, so
            // only n are decoded.
            var ini = new byte[Math.Min(fs.Length, 64L * 1024)];
            int n = fs.Read(ini, 0, ini.Length);
            // Latin1 maps every byte to a char, so the ASCII tags are found whatever the file's
            // real encoding.
            var texto = System.Text.Encoding.Latin1.GetString(ini, 0, n);
            return texto.Contains("<CCACCTFROM>", StringComparison.OrdinalIgnoreCase) || texto.Contains("<CREDITCARDMSGSRSV1>", StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return false; }
    }

    /// <summary>Data que o nome do arquivo carrega. Aceita 20JUL2026, 2026-07-20, 20260720, 20/07/2026, 2026-07, 202607, 07-2026 (sem dia: dia 1 do mês). Datas impossíveis (ano fora de 1990‑2100, dia fora do mês) não contam, e o ano sozinho não conta.</summary>
    public static DateTime? DataNoNome(string caminho)
    {
        // Portuguese month abbreviations; the index plus one is the month number, e.g. JUL gives
        // 7.
        string[] meses = ["JAN", "FEV", "MAR", "ABR", "MAI", "JUN", "JUL", "AGO", "SET", "OUT", "NOV", "DEZ"];
        // Uppercased so the month regex and the lookup match names like 20jul2026.
        var base10 = Path.GetFileNameWithoutExtension(caminho).ToUpperInvariant();
        var m = Regex.Match(base10, @"(?<!\d)(\d{1,2})(JAN|FEV|MAR|ABR|MAI|JUN|JUL|AGO|SET|OUT|NOV|DEZ)(\d{4})(?!\d)");
        // Unlike the later patterns, a failed day-month-year match here returns null without
        // trying the others.
        if (m.Success) return DataSe(base10, int.Parse(m.Groups[3].Value), Array.IndexOf(meses, m.Groups[2].Value) + 1, int.Parse(m.Groups[1].Value));
        // The lookarounds stop a longer digit run, e.g. an account number, from yielding a date.
        m = Regex.Match(base10, @"(?<!\d)(\d{4})[-_.]?(\d{2})[-_.]?(\d{2})(?!\d)");                 // 2026-07-20 / 20260720
        if (m.Success && DataSe(base10, int.Parse(m.Groups[1].Value), int.Parse(m.Groups[2].Value), int.Parse(m.Groups[3].Value)) is { } d1) return d1;
        m = Regex.Match(base10, @"(?<!\d)(\d{2})[-_./](\d{2})[-_./](\d{4})(?!\d)");                  // 20/07/2026
        if (m.Success && DataSe(base10, int.Parse(m.Groups[3].Value), int.Parse(m.Groups[2].Value), int.Parse(m.Groups[1].Value)) is { } d2) return d2;
        // Tried after the full dates, so 20260720 is never read as 2026-07; a 6-digit run like
        // 202613 fails the month check.
        m = Regex.Match(base10, @"(?<!\d)(\d{4})[-_.]?(\d{2})(?!\d)");                               // 2026-07 / 202607 (sem dia: dia 1 do mês)
        if (m.Success && DataSe(base10, int.Parse(m.Groups[1].Value), int.Parse(m.Groups[2].Value), 1) is { } d3) return d3;
        // Comment says 07/2026, but the separator class lacks '/', so only 07-2026, 07_2026 and
        // 07.2026 match.
        m = Regex.Match(base10, @"(?<!\d)(\d{2})[-_.](\d{4})(?!\d)");                                // 07/2026 / 07-2026
        return m.Success && DataSe(base10, int.Parse(m.Groups[2].Value), int.Parse(m.Groups[1].Value), 1) is { } d4 ? d4 : null;
    }

    /// <summary>
    /// DaysInMonth runs only when the year and month are in range, since the &amp;&amp; chain
    /// short-circuits, so it never throws; e.g. 2026-02-30 gives null.
    /// </summary>
    private static DateTime? DataSe(string nome, int ano, int mes, int dia) =>
        ano is >= 1990 and <= 2100 && mes is >= 1 and <= 12 && dia is >= 1 && dia <= DateTime.DaysInMonth(ano, mes)
            ? new DateTime(ano, mes, dia)
            : null;

    /// <summary>Corretora no exterior do arquivo da tela da Avenue (BTG EUA ou Avenue), que separa os grupos; null nas outras telas.</summary>
    public static string? CorretoraNoExterior(TipoDeArquivo t) => t.Rota != "tela.import-avenue" ? null : t.Nome.Contains("BTG EUA", StringComparison.Ordinal) ? "BTG EUA" : "Avenue";

    /// <summary>Ordem dentro do grupo pela extensão, depois da data do nome: .dec, .ofx, .csv, planilha, PDF e o resto.</summary>
    public static int OrdemNoGrupo(string caminho) => Path.GetExtension(caminho).ToLowerInvariant() switch
    {
        ".dec" => 0,
        ".ofx" => 1,
        ".csv" => 2,
        ".xlsx" or ".xls" => 3,
        ".pdf" => 4,
        _ => 5,
    };

    /// <summary>Mensagem do resumo antes do import: o que entrou e em que tela cada tipo vai cair.</summary>
    public static string Resumo(IReadOnlyList<ArquivoDoLote> arquivos, IReadOnlyList<GrupoDoLote> grupos)
    {
        var naoReconhecidos = arquivos.Count(a => a.Tipo is null);
        var quantidades = grupos.SelectMany(g => g.Tipos).Select(t => $"{t.Quantos} de {t.Nome}");
        return $"{Plural.De(arquivos.Count, "arquivo", "arquivos")}: {(grupos.Count == 0 ? "nenhum reconhecido" : string.Join(", ", quantidades))}"
            + (naoReconhecidos > 0 ? $" · {Plural.De(naoReconhecidos, "não reconhecido", "não reconhecidos")} (o motivo está na lista abaixo)" : "")
            + ".";
    }
}

/// <summary>Um grupo do lote: tela destino + tipos identificados (nome como a instituição chama) + caminhos na ordem de importação.</summary>
public sealed record GrupoDoLote(string Rota, string Tela, IReadOnlyList<(string Nome, int Quantos)> Tipos, IReadOnlyList<string> Caminhos)
{
    /// <summary>"3 arquivos de extrato e 1 arquivo de nota": o que o grupo vai abrir.</summary>
    public string Descricao => string.Join(" e ", Tipos.Select(t => $"{t.Quantos} {(t.Quantos == 1 ? "arquivo" : "arquivos")} de {t.Nome}"));
}
