using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace BRABELIX.App.Services;

/// <summary>
/// A ficha de apuração lida do jeito do programa da Receita, nos dois pedaços
/// que a tela confere: a grade da renda variável, um mês por linha, as doze,
/// e o «Bens e direitos» separado em colunas («Grupo», «Código»,
/// «Localização», «CNPJ», «Código de negociação»).
/// </summary>
public static class FichaComoOPrograma
{
    /// <summary>
    /// Values go out with the pt-BR comma decimal; "N2" adds the thousands dot for display, while
    /// ParaOPrograma's "0.00" format never does.
    /// </summary>
    private static readonly CultureInfo Br = new("pt-BR");

    /// <summary>Os doze nomes dos meses, na ordem das colunas dos campos da ficha.</summary>
    private static readonly string[] Meses =
    {
        "Janeiro", "Fevereiro", "Março", "Abril", "Maio", "Junho",
        "Julho", "Agosto", "Setembro", "Outubro", "Novembro", "Dezembro",
    };

    /// <summary>As colunas de cada mês da grade da renda variável, na ordem de
    /// <see cref="ChavesComuns" />.</summary>
    public static readonly IReadOnlyList<string> ColunasComuns = new[]
    {
        "Prejuízo a compensar", "Prejuízo a compensar", "Total do imposto devido",
        "IR fonte de day trade no mês", "IR fonte (Lei nº 11.033/2004) no mês",
        "Imposto a pagar", "Imposto pago",
    };

    /// <summary>A coluna de cada mês da grade do FII.</summary>
    public static readonly IReadOnlyList<string> ColunasFii = new[] { "Prejuízo a compensar" };

    /// <summary>Os campos da apuração gravada usados na grade, na ordem de
    /// <see cref="ColunasComuns" />.</summary>
    private static readonly string[] ChavesComuns =
        { "prejuizo_final", "prejuizo_dt_final", "imposto", "irrf_dt_mes", "irrf_lei11033_grade", "imposto_a_pagar", "imposto_pago" };

    /// <summary>Os rótulos das mesmas chaves, para a cópia e a leitura de cada célula.</summary>
    private static readonly string[] RotulosComuns =
    {
        "Operações comuns: prejuízo a compensar", "Day trade: prejuízo a compensar",
        "Total do imposto devido", "IR fonte de day trade no mês",
        "IR fonte (Lei nº 11.033/2004) no mês", "Imposto a pagar", "Imposto pago",
    };

    /// <summary>O «Grupo» no começo do detalhe do bem: dois dígitos ou «?».</summary>
    private static readonly Regex ReGrupo = new(@"^Grupo (\d{2}|\?)", RegexOptions.CultureInvariant);

    /// <summary>O código de negociação do ativo.</summary>
    private static readonly Regex ReTicker = new(@"Código de negociação: ([A-Z0-9]+)", RegexOptions.CultureInvariant);

    /// <summary>O «Código» da tabela de referência, com a descrição depois do traço eme
    /// quando a tem.</summary>
    private static readonly Regex ReCodigo = new(@"Código (\d{2}(?: ou \d{2})?|\?)(?: — ([^·]+))?", RegexOptions.CultureInvariant);

    /// <summary>A localização, brasileira ou estrangeira.</summary>
    private static readonly Regex ReLocal = new(@"Localização: ([^·]+)", RegexOptions.CultureInvariant);

    /// <summary>O CNPJ da linha — o do cadastro, o do fundo ou o da seguradora.</summary>
    private static readonly Regex ReCnpj = new(@"CNPJ(?: do fundo| da seguradora)?: ([^·]+)", RegexOptions.CultureInvariant);

    /// <summary>O começo do CNPJ que o programa não guardou.</summary>
    private const string MarcaSemCnpj = "não guardado";

    /// <summary>O valor como o programa o recebe: duas casas, a vírgula decimal,
    /// nunca o ponto de milhar.</summary>
    public static string ParaOPrograma(decimal v) => Math.Round(v, 2, MidpointRounding.AwayFromZero).ToString("0.00", Br);

    /// <summary>
    /// Out-of-range months fall back to the two-digit number (13 gives "13") instead of throwing on
    /// the array index.
    /// </summary>
    public static string NomeDoMes(int mes) => mes is >= 1 and <= 12 ? Meses[mes - 1] : $"{mes:D2}";

    /// <summary>A nota sob a grade da renda variável.</summary>
    public const string NotaDaGrade =
        "A apuração gravada guarda o total do mês e o prejuízo de cada modalidade. O resultado líquido, a base de cálculo e o imposto de cada mercado ficam na apuração do mês: use «Abrir o mês».";
    /// <summary>
    /// Builds twelve rows per person for both grids, the common one and the FII one, and they share
    /// the route and the warning of each month.
    /// </summary>
    public static GradeRv RendaVariavel(FichaEspelho ficha, int ano,
                                        IReadOnlyList<MesDeRvPendente> pendentes,
                                        IReadOnlyDictionary<long, string> nomes)
    {
        // People come from saved rows and from months still pending, so a person whose only month
        // is pending still gets a grid.
        var pessoas = ficha.Linhas.Select(l => l.PessoaId)
            .Concat(pendentes.Select(p => p.PessoaId)).Distinct().ToList();
        // With nobody at all, a single null person still yields twelve empty rows, so the grid
        // always shows the whole year.
        if (pessoas.Count == 0) pessoas.Add(null);

        var comuns = new List<LinhaDaGradeRv>();
        var fii = new List<LinhaDaGradeRv>();
        foreach (var pessoa in pessoas)
        {
            // The heading is only shown when there are two or more people; a null or unnamed id is
            // the house's shared accounts.
            string cabecalho = pessoas.Count <= 1 ? ""
                : pessoa is { } id && nomes.TryGetValue(id, out var nome) ? "de " + nome : "da casa (contas sem dono)";
            for (int mes = 1; mes <= 12; mes++)
            {
                var linha = ficha.Linhas.FirstOrDefault(l => l.PessoaId == pessoa && l.Mes == mes);
                // The year check applies to pending months only; the saved rows of the sheet are
                // taken as belonging to the given year.
                bool falta = pendentes.Any(p => p.Ano == ano && p.Mes == mes && p.PessoaId == pessoa);
                string aviso = falta ? "venda sem apuração gravada: apure e grave o mês" : "";
                // A route exists only when there is something to open, a saved month or a sale
                // waiting for its calculation.
                string? rota = linha != null || falta ? RotaComCompetencia.Montar("tela.apuracao-rv", ano, mes, pessoa, true) : null;
                // The heading goes on January only, so each person's block is labelled once.
                string cab = mes == 1 ? cabecalho : "";
                comuns.Add(Linha(mes, cab, linha, ChavesComuns, RotulosComuns, rota, aviso));
                fii.Add(Linha(mes, cab, linha, new[] { "prejuizo_fii_final" }, new[] { "FII: prejuízo a compensar" },
                              rota, aviso));
            }
        }
        return new GradeRv(comuns, fii, NotaDaGrade);
    }

    /// <summary>
    /// Cells without a saved value show a dash and copy nothing; the tab-joined copy keeps an empty
    /// slot for them, so the columns stay aligned.
    /// </summary>
    private static LinhaDaGradeRv Linha(int mes, string cabecalho, LinhaFicha? linha,
                                        string[] chaves, string[] rotulos, string? rota, string nota)
    {
        var celulas = new List<CelulaDoPrograma>();
        for (int i = 0; i < chaves.Length; i++)
        {
            // A missing key and a null field dictionary both count as no value, which is not the
            // same as a saved zero.
            decimal? v = linha?.Campos is not null && linha.Campos.TryGetValue(chaves[i], out var c) ? c : null;
            celulas.Add(v is { } m
                ? new CelulaDoPrograma(rotulos[i], m.ToString("N2", Br), ParaOPrograma(m), $"Copiar {rotulos[i]} de {NomeDoMes(mes)}: {m.ToString("N2", Br)}")
                : new CelulaDoPrograma(rotulos[i], "—", null, $"{rotulos[i]} de {NomeDoMes(mes)}: sem valor gravado"));
        }
        // Apuração gravada sem a coluna de day trade: o IR fonte da lei 11.033 traz o de
        // day trade junto, e a linha não fecha; a célula não vai para a cópia.
        if (chaves == ChavesComuns && linha?.Campos is { } campos
            && !campos.ContainsKey("irrf_dt_mes")
            && campos.TryGetValue("irrf_lei11033_grade", out var irrf) && irrf != 0
            && campos.TryGetValue("imposto", out var imposto)
            && campos.TryGetValue("imposto_a_pagar", out var aPagar)
            && Math.Abs(imposto - irrf - aPagar) >= 0.01m)
        {
            // The index is looked up by key, so this keeps working if the column order changes.
            int o = Array.IndexOf(chaves, "irrf_lei11033_grade");
            celulas[o] = celulas[o] with
            {
                ParaCopiar = null,
                NomeAcessivel = $"{rotulos[o]} de {NomeDoMes(mes)}: {celulas[o].Texto}, gravado junto com o de day trade",
            };
            // Appended with " · " so that it keeps any pending-sale warning already in the note.
            nota = (nota.Length > 0 ? nota + " · " : "") + "apuração gravada antes da coluna de day trade: o IR fonte está junto e a linha não fecha. Abra o mês e grave de novo";
        }
        // A month whose only market is plain spot stocks adds no note; any other market, or
        // several, gets the breakdown.
        if (chaves == ChavesComuns && linha?.Mercados is { Count: > 0 } mercados
            && (mercados.Count > 1 || mercados[0].Linha != "Mercado à vista, ações"))
        {
            nota = (nota.Length > 0 ? nota + " · " : "") + "resultado por mercado: " + Mercados(mercados);
        }
        // The copy row is null when no cell has a value, so a month with nothing saved cannot be
        // pasted as a row of blanks.
        return new LinhaDaGradeRv(mes, NomeDoMes(mes), cabecalho, celulas,
                                  celulas.Any(c => c.TemValor) ? string.Join("\t", celulas.Select(c => c.ParaCopiar ?? "")) : null,
                                  rota, nota);
    }

    /// <summary>O resultado de cada mercado de um mês:
    /// <c>"mercado: operações comuns 1.234,56, day trade 2.345,67; …"</c>.</summary>
    public static string Mercados(IReadOnlyList<ResultadoPorMercado> mercados) =>
        string.Join("; ", mercados.Select(m => m.Linha + ": " + string.Join(", ",
            new[] { m.Comum != 0 || m.DayTrade == 0 ? "operações comuns " + m.Comum.ToString("N2", Br) : null,
                    m.DayTrade != 0 ? "day trade " + m.DayTrade.ToString("N2", Br) : null }.Where(x => x is not null))));

    /// <summary>O «Bens e direitos» da ficha, separado nas colunas da grade.</summary>
    public static IReadOnlyList<LinhaDeBem> Bens(FichaEspelho ficha) => ficha.Linhas.Select(Bem).ToList();

    /// <summary>Uma linha do «Bens e direitos» → as colunas da grade.</summary>
    public static LinhaDeBem Bem(LinhaFicha l)
    {
        // A null detail parses as empty, and every column then stays "—".
        string d = l.Detalhe ?? "";
        // Indices in usados refer to this trimmed list without empty entries; the leftovers make
        // up the extra text.
        var pedacos = d.Split(" · ", StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
        string grupo = "—", codigo = "—", descricaoCodigo = "", local = "—", cnpj = "—";
        bool cnpjAusente = false;
        var usados = new HashSet<int>();
        // O «Grupo» só vale no começo do detalhe, no primeiro pedaço.
        if (ReGrupo.Match(d) is { Success: true } gm)
        {
            // Marking piece 0 assumes the Grupo match, which is anchored at the start of the
            // detail, sits in the first piece.
            grupo = gm.Groups[1].Value;
            usados.Add(0);
        }
        for (int i = 0; i < pedacos.Count; i++)
        {
            string p = pedacos[i];
            // Only the first Código is taken; a piece that starts with Grupo can also hold the
            // Código, as in "Grupo 03 Código 01".
            if (codigo == "—" && ReCodigo.Match(p) is { Success: true } cm
                && (p.StartsWith("Código", StringComparison.Ordinal) || p.StartsWith("Grupo", StringComparison.Ordinal)))
            {
                codigo = cm.Groups[1].Value;
                descricaoCodigo = cm.Groups[2].Success ? cm.Groups[2].Value.Trim() : "";
                usados.Add(i);
                // Descrição que o programa não casou com a tabela, no pedaço seguinte.
                if (descricaoCodigo.Length == 0 && i + 1 < pedacos.Count && !pedacos[i + 1].Contains(':'))
                {
                    descricaoCodigo = pedacos[i + 1];
                    usados.Add(i + 1);
                    // Skips the piece used as the description so that it isn't tested again as a
                    // location or CNPJ.
                    i++; // já usado
                }
                continue;
            }
            if (local == "—" && p.StartsWith("Localização", StringComparison.Ordinal)
                && ReLocal.Match(p) is { Success: true } lm)
            {
                local = lm.Groups[1].Value.Trim();
                usados.Add(i);
                continue;
            }
            if (cnpj == "—" && p.StartsWith("CNPJ", StringComparison.Ordinal)
                && ReCnpj.Match(p) is { Success: true } cnpjm)
            {
                // A value starting with the "não guardado" marker is turned into "não está no
                // cadastro" and flags CnpjAusente, which feeds AtivosSemCnpj.
                string v = cnpjm.Groups[1].Value.Trim();
                cnpjAusente = v.StartsWith(MarcaSemCnpj, StringComparison.Ordinal);
                cnpj = cnpjAusente ? "não está no cadastro" : v;
                usados.Add(i);
            }
        }
        // Sem «Código», a descrição do Grupo é o segundo pedaço.
        if (grupo != "—" && codigo == "—" && pedacos.Count > 1 && !pedacos[1].Contains(':'))
        {
            // A second piece without ':' describes the group; a piece with ':' is a labelled field
            // and is left for the extra text.
            descricaoCodigo = pedacos[1];
            usados.Add(1);
        }
        // The description leads the extra text, followed by the unused pieces in their order, with
        // blanks dropped.
        string extra = string.Join(" · ", new[] { descricaoCodigo }.Concat(pedacos.Where((_, i) => !usados.Contains(i)))
                                             .Where(x => x.Length > 0));
        // The ticker is searched across the whole detail, so it can come from any piece, including
        // ones already used.
        var ticker = ReTicker.Match(d);
        string? tk = ticker.Success ? ticker.Groups[1].Value : null;
        return new LinhaDeBem(grupo, codigo, descricaoCodigo, local, cnpj, cnpjAusente,
                              l.Descricao, extra, l.ValorAnteriorFmt.Length > 0 ? l.ValorAnteriorFmt : "—", l.ValorFmt,
                              l.ValorAnterior is { } anterior ? ParaOPrograma(anterior) : null, ParaOPrograma(l.Valor), tk);
    }

    /// <summary>Os códigos de negociação dos bens cujo CNPJ o programa não guardou.</summary>
    public static IReadOnlyList<string> AtivosSemCnpj(FichaEspelho? bens) => bens is null ? [] : bens.Linhas.Select(Bem)
        .Where(b => b.CnpjFalta && b.Ticker is not null).Select(b => b.Ticker!).Distinct(StringComparer.Ordinal).ToList();
}
