using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using BRABELIX.Import.B3;

namespace BRABELIX.Import.Planilha;

/// <summary>
/// A planilha de orçamento do jeito que as pessoas montam: os meses nas colunas (jan, fev, … ou
/// «jan/24», «01/2024», uma data), uma rubrica por linha com o valor de cada mês, os títulos de
/// grupo em linhas sem valor e as seções de receitas e de despesas. As linhas de total e de sobra
/// ficam de fora, porque são a soma das outras.
/// </summary>
public static class GradeDaPlanilha
{
    /// <summary>Quantas colunas de mês, no mínimo, fazem uma grade.</summary>
    public const int MinimoDeMeses = 3;

    private static readonly string[] Meses = ["jan", "fev", "mar", "abr", "mai", "jun", "jul", "ago", "set", "out", "nov", "dez"];
    private static readonly Regex RxMesAno = new(@"^(\p{L}{3,9})\.?(?:\s*[/\-. ]\s*(?:de\s+)?(\d{2}|\d{4}))?$", RegexOptions.Compiled);
    private static readonly Regex RxNumeroAno = new(@"^(\d{1,2})[/\-.](\d{4}|\d{2})$", RegexOptions.Compiled);
    private static readonly Regex RxAnoNumero = new(@"^(\d{4})[/\-.](\d{1,2})$", RegexOptions.Compiled);
    private static readonly Regex RxAno = new(@"\b(19\d{2}|20\d{2})\b", RegexOptions.Compiled);

    /// <summary>Nome para comparar: minúsculo, sem acento, com um espaço só entre as palavras.</summary>
    public static string Normalizar(string? texto)
    {
        if (string.IsNullOrWhiteSpace(texto)) return "";
        var sb = new StringBuilder();
        foreach (var c in texto.Trim().ToLowerInvariant().Normalize(NormalizationForm.FormD))
            if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark) sb.Append(c);
        return Regex.Replace(sb.ToString().Normalize(NormalizationForm.FormC), @"\s+", " ");
    }

    /// <summary>Se alguma aba tem a grade: uma linha com pelo menos <see cref="MinimoDeMeses"/> meses nas colunas.</summary>
    public static bool TemGrade(IReadOnlyDictionary<string, IReadOnlyList<string[]>> abas)
        => abas.Values.Any(a => Cabecalho(a, 0) is { } c && c.Colunas.Count >= MinimoDeMeses);

    /// <summary>
    /// Por que a planilha não se lê como grade, quando ela tem meses nas colunas mas poucos:
    /// <c>null</c> quando há grade ou quando não há mês nenhum (aí é outra planilha).
    /// </summary>
    public static string? PoucosMeses(IReadOnlyDictionary<string, IReadOnlyList<string[]>> abas)
    {
        if (TemGrade(abas)) return null;
        var mais = abas.Values.Select(a => Cabecalho(a, 0)?.Colunas.Count ?? 0).DefaultIfEmpty(0).Max();
        return mais == 0 ? null
            : $"a planilha tem só {(mais == 1 ? "um mês" : $"{mais} meses")} nas colunas: a importação da planilha de orçamento pede pelo menos {MinimoDeMeses} meses lado a lado (jan, fev, mar…), uma rubrica por linha";
    }

    /// <summary>
    /// Lê a grade da planilha (.xlsx ou .xls): a aba com mais meses nas colunas.
    /// <paramref name="anoSemCabecalho"/> é o ano dos meses quando nem o cabeçalho nem o título o dizem.
    /// </summary>
    public static GradeLida Ler(byte[] bytes, int anoSemCabecalho)
    {
        IReadOnlyDictionary<string, IReadOnlyList<string[]>> abas;
        try
        {
            if (XlsBiffMinimo.EhOle2(bytes))
                abas = new Dictionary<string, IReadOnlyList<string[]>> { [""] = XlsBiffMinimo.LerPrimeiraAba(bytes) };
            else if (bytes.Length > 4 && bytes[0] == 'P' && bytes[1] == 'K' && bytes[2] == 3 && bytes[3] == 4)
                abas = XlsxMinimo.LerAbas(bytes);
            else
                return Recusada("o arquivo não é uma planilha .xlsx nem .xls");
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            return Recusada("o arquivo não é uma planilha legível (está incompleto, danificado ou é outro tipo de arquivo com a extensão trocada): abra-o no Excel, salve de novo e leia outra vez");
        }

        var melhor = abas.Select(a => (Aba: a.Key, Linhas: a.Value, Cab: Cabecalho(a.Value, anoSemCabecalho)))
            .Where(a => a.Cab is not null)
            .OrderByDescending(a => a.Cab!.Colunas.Count).FirstOrDefault();
        if (melhor.Cab is not { } cab || cab.Colunas.Count < MinimoDeMeses)
            return Recusada(PoucosMeses(abas) ?? "nenhuma aba tem os meses nas colunas (jan, fev, mar…) com uma rubrica por linha", melhor.Aba ?? "");

        var linhas = new List<LinhaDaGrade>();
        string? grupo = null;
        var receita = false;
        var primeiraColunaDeMes = cab.Colunas.Min(c => c.Coluna);
        for (var i = cab.Linha + 1; i < melhor.Linhas.Count; i++)
        {
            var r = melhor.Linhas[i];
            var rotulo = r.Take(Math.Min(primeiraColunaDeMes, r.Length)).Select(c => c.Trim()).LastOrDefault(c => c.Length > 0 && XlsxMinimo.Numero(c) is null);
            if (rotulo is null) continue;
            var valores = cab.Colunas.Select(c => c.Coluna < r.Length ? XlsxMinimo.Numero(r[c.Coluna]) : null).ToList();
            var chave = Normalizar(rotulo);
            // A seção muda com o título «Receitas»/«Despesas», com ou sem a soma da seção na linha;
            // «Despesas fixas» sem valores abre a seção e é também o grupo.
            if (Secao(chave) is { } daReceita)
            {
                receita = daReceita;
                grupo = null;
                continue;
            }
            if (EhTotal(chave)) continue;
            if (valores.All(v => v is null))
            {
                if (Secao(chave.Split(' ')[0]) is { } daSecao) receita = daSecao;
                grupo = rotulo;
                continue;
            }
            linhas.Add(new LinhaDaGrade(i + 1, rotulo, grupo, receita, valores));
        }
        if (linhas.Count == 0)
            return Recusada("a aba tem os meses nas colunas, mas nenhuma linha com valores abaixo deles", melhor.Aba);
        return new GradeLida(melhor.Aba, cab.Colunas.Select(c => c.Mes).ToList(), linhas, null, cab.AnoAdivinhado);
    }

    private static GradeLida Recusada(string motivo, string aba = "") => new(aba, [], [], motivo);

    /// <summary>O título de seção: <c>true</c> receitas, <c>false</c> despesas, <c>null</c> quando não é um.</summary>
    private static bool? Secao(string chave) => chave switch
    {
        "receita" or "receitas" or "entrada" or "entradas" or "rendas" or "ganhos" or "creditos" => true,
        "despesa" or "despesas" or "gasto" or "gastos" or "saida" or "saidas" or "debitos" => false,
        _ => null,
    };

    private static bool EhTotal(string chave)
        => chave.StartsWith("total") || chave.StartsWith("subtotal") || chave.StartsWith("sobra") || chave.StartsWith("saldo")
           || chave.StartsWith("resultado") || chave.StartsWith("soma") || chave is "receitas - despesas" or "receita - despesa";

    private sealed record Cab(int Linha, List<(int Coluna, string Mes)> Colunas, bool AnoAdivinhado);

    /// <summary>
    /// A linha de cabeçalho: a primeira com mais meses reconhecidos. O ano sai do próprio rótulo; sem
    /// ele, de um ano escrito acima do cabeçalho (o título); sem esse, de <paramref name="anoSemCabecalho"/>.
    /// Um mês menor que o anterior vira o ano seguinte (jul … dez, jan).
    /// </summary>
    private static Cab? Cabecalho(IReadOnlyList<string[]> linhas, int anoSemCabecalho)
    {
        Cab? melhor = null;
        for (var i = 0; i < linhas.Count && i < 60; i++)
        {
            var achados = new List<(int Coluna, int Mes, int? Ano)>();
            for (var c = 0; c < linhas[i].Length; c++)
                if (MesDaCelula(linhas[i][c]) is { } m) achados.Add((c, m.Mes, m.Ano));
            if (achados.Count == 0 || (melhor is not null && achados.Count <= melhor.Colunas.Count)) continue;

            var adivinhado = false;
            int? anoDoTitulo = null;
            if (achados[0].Ano is null)
            {
                anoDoTitulo = linhas.Take(i).SelectMany(l => l).Select(t => RxAno.Match(t ?? "")).Where(m => m.Success)
                    .Select(m => (int?)int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture)).FirstOrDefault();
                adivinhado = anoDoTitulo is null;
            }
            var ano = achados[0].Ano ?? anoDoTitulo ?? anoSemCabecalho;
            var colunas = new List<(int, string)>();
            var anterior = 0;
            foreach (var (coluna, mes, anoDaCelula) in achados)
            {
                if (anoDaCelula is { } a) ano = a;
                else if (mes <= anterior) ano++;
                anterior = mes;
                colunas.Add((coluna, $"{ano:0000}-{mes:00}"));
            }
            melhor = new Cab(i, colunas, adivinhado);
        }
        return melhor;
    }

    /// <summary>O mês (e o ano, quando a célula diz) de uma célula de cabeçalho.</summary>
    private static (int Mes, int? Ano)? MesDaCelula(string? celula)
    {
        var t = Normalizar(celula);
        if (t.Length == 0) return null;
        if (RxMesAno.Match(t) is { Success: true } m)
        {
            var nome = m.Groups[1].Value;
            var i = Array.IndexOf(Meses, nome[..3]) + 1;
            // O nome inteiro tem de ser do mês («março», «mar»), não uma palavra que comece igual.
            if (i == 0 || !NomeDoMes(nome, i)) return null;
            return (i, m.Groups[2].Success ? Ano(m.Groups[2].Value) : null);
        }
        if (RxNumeroAno.Match(t) is { Success: true } n && int.Parse(n.Groups[1].Value, CultureInfo.InvariantCulture) is >= 1 and <= 12 and var mm)
            return (mm, Ano(n.Groups[2].Value));
        if (RxAnoNumero.Match(t) is { Success: true } a && int.Parse(a.Groups[2].Value, CultureInfo.InvariantCulture) is >= 1 and <= 12 and var m2)
            return (m2, Ano(a.Groups[1].Value));
        // Data de verdade (texto dd/mm/aaaa ou o número de série do Excel) no primeiro dia do mês.
        if (XlsxMinimo.DataIso(celula) is { } iso && iso.EndsWith("-01", StringComparison.Ordinal))
            return (int.Parse(iso[5..7], CultureInfo.InvariantCulture), int.Parse(iso[..4], CultureInfo.InvariantCulture));
        return null;
    }

    private static readonly string[] NomesInteiros = ["janeiro", "fevereiro", "marco", "abril", "maio", "junho", "julho", "agosto", "setembro", "outubro", "novembro", "dezembro"];

    private static bool NomeDoMes(string nome, int mes) => nome.Length == 3 || NomesInteiros[mes - 1].StartsWith(nome, StringComparison.Ordinal);

    private static int Ano(string texto)
    {
        var a = int.Parse(texto, CultureInfo.InvariantCulture);
        return a < 100 ? 2000 + a : a;
    }
}
