using System.Globalization;
using System.Text.RegularExpressions;
using BRABELIX.Import.B3;
using BRABELIX.Import.Pdf;

namespace BRABELIX.Import.Btg;

/// <summary>Cripto no BTG, que entra pelo «Extrato». Nenhuma das duas leituras que o
/// arquivo oferece serve sozinha:<para>
/// A <b>seção «CRIPTO ATIVOS»</b> do PDF e a <b>aba «CriptoAtivos»</b> do XLSX dizem o
/// <b>ativo</b>, a <b>quantidade</b> e o <b>preço</b> — o que o patrimônio precisa. O
/// dinheiro, porém, vem pela metade: é a <b>Conta Corrente</b> que registra o que saiu da
/// conta. A <b>corretagem</b> não tem linha própria na seção de cripto: ela aparece só
/// na Conta Corrente.</para>
/// Por isso o código lê as duas coisas do mesmo arquivo e as costura; <c>Valor</c> fica com
/// o que saiu de dinheiro da conta e os custos entram em <c>Custos</c>, rateados pelo valor
/// das operações do dia.
/// Os tipos de movimento são os do XP de cripto (<see cref="DestinoB3.CriptoCompra"/> e
/// companhia), para as duas corretoras usarem o mesmo caminho.</summary>
public static class BtgCripto
{
    /// <summary>A aba do XLSX. No PDF, a seção «CRIPTO ATIVOS».</summary>
    public const string Aba = "CriptoAtivos";

    /// <summary>Se o arquivo tem a aba de cripto (no XLSX; o PDF se reconhece na extração).</summary>
    public static bool TemAba(IReadOnlyDictionary<string, IReadOnlyList<string[]>> abas)
        => abas.ContainsKey(Aba);

    /// <summary>«MERCADO BITCOIN S.A. (XBT)» → «BTC». A letra está <b>depois do nome</b>,
    /// entre parênteses, e <b>não se olha pelo nome</b> de jeito nenhum: «Mercado Bitcoin»
    /// é a <b>empresa</b>, não o símbolo. O XBT e o XET viram o símbolo usual, BTC / ETH.
    /// Sem parênteses, vale a primeira palavra.</summary>
    private static readonly Regex RxSimbolo = new(@"\(([A-Z0-9]{2,10})\)\s*$",
        RegexOptions.Compiled);

    private static readonly Dictionary<string, string> Simbolos =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["XBT"] = "BTC",
            ["XET"] = "ETH",
        };

    public static string SimboloDe(string ativo)
    {
        var s = ativo.Trim();
        // The code in parentheses at the end wins over the name. Without one, the first word is
        // used, which comes out as an empty string for an empty asset name.
        var cod = RxSimbolo.Match(s) is { Success: true } m
            ? m.Groups[1].Value
            : s.Split(' ')[0];
        // The lookup ignores case, but only XBT and XET are renamed; any other code is just
        // upper-cased.
        return Simbolos.TryGetValue(cod, out var c) ? c : cod.ToUpperInvariant();
    }

    /// <summary>As operações de cripto da aba, com os <b>custos de corretagem</b> já
    /// rateados. Usa também a aba <b>Conta Corrente</b>, se houver: é ali que a corretagem
    /// de cada dia está em dinheiro e é dela que o valor de cada operação é conferido.</summary>
    public static IReadOnlyList<LinhaB3> Ler(
        IReadOnlyDictionary<string, IReadOnlyList<string[]>> abas, List<string> erros)
        => LerLinhas(abas[Aba], ContaCorrenteDaAba(abas), erros);

    public static IReadOnlyList<LinhaB3> LerLinhas(
        IReadOnlyList<string[]> linhas,
        IReadOnlyList<LinhaDaConta> contaCorrente,
        List<string> erros,
        string ondeLe = "a aba «CriptoAtivos»")
    {
        var saida = new List<LinhaB3>();
        var dedup = new ExtratoDeArquivo.Contador("btgcr");
        string[]? cab = null;

        for (var r = 0; r < linhas.Count; r++)
        {
            var cap = linhas[r];
            var preenchidos = cap.Where(c => c.Trim().Length > 0).Select(c => c.Trim()).ToList();
            string C(int i) => i >= 0 && i < cap.Length ? cap[i].Trim() : "";

            if (preenchidos.Count == 0) continue;
            // A row whose first filled cell is "Data" becomes the header. Any later row like that
            // replaces it, and rows before the first header are skipped.
            if (preenchidos[0] == "Data") { cab = cap; continue; }
            if (cab == null) continue;

            // Columns are found by the start of the header text, so "Valor Liquido" and "Valor
            // Líquido" both match. A column that isn't there gives -1, and C then returns an empty
            // string.
            int Col(params string[] inicios) => Array.FindIndex(cab,
                c => inicios.Any(i => c.Trim().StartsWith(i, StringComparison.OrdinalIgnoreCase)));

            var data = XlsxMinimo.DataIso(C(Col("Data")));
            if (data == null) continue;                  // a linha do total da aba não tem data

            var ativo = C(Col("Ativo"));
            var desc = C(Col("Descrição")).ToUpperInvariant();
            var qtd = XlsxMinimo.Numero(C(Col("Qtde")));
            var preco = XlsxMinimo.Numero(C(Col("Preço")));
            var liquido = XlsxMinimo.Numero(C(Col("Valor Liquido", "Valor Líquido")));
            var bruto = XlsxMinimo.Numero(C(Col("Valor Bruto")));

            var simbolo = SimboloDe(ativo);

            var destino = desc switch
            {
                "COMPRA" => DestinoB3.CriptoCompra,
                "VENDA" => DestinoB3.CriptoVenda,
                _ => DestinoB3.Ignorado,
            };

            var aba = "Cripto · " + C(Col("Descrição"));
            if (destino == DestinoB3.Ignorado)
            {
                saida.Add(new LinhaB3(data, "", aba, ativo, simbolo, "BTG Pactual",
                    qtd, preco, liquido, DestinoB3.Ignorado,
                    $"«{desc}»: o BRABELIX não importa este movimento de cripto",
                    dedup.Id(data, desc, simbolo, "fora"), r));
                continue;
            }
            if (qtd is null or <= 0 || preco is null or <= 0)
            {
                saida.Add(new LinhaB3(data, "", aba, ativo, simbolo, "BTG Pactual",
                    qtd, preco, liquido, DestinoB3.Ignorado,
                    "cripto sem quantidade ou preço", dedup.Id(data, desc, simbolo, "fora"), r));
                continue;
            }

            // O «Valor Bruto» é o valor do negócio em si; sem ele, fica o líquido. Os custos
            // entram à parte.
            var valor = bruto ?? liquido;

            saida.Add(new LinhaB3(data,
                EntradaSaida: destino == DestinoB3.CriptoCompra ? "Credito" : "Debito",
                Movimentacao: aba,
                Produto: ativo, Ticker: simbolo, Instituicao: "BTG Pactual",
                Quantidade: qtd, PrecoUnitario: preco, Valor: valor,
                Destino: destino,
                Motivo: "",
                IdExterno: dedup.Id(data, desc, simbolo, qtd.Value.ToString(CultureInfo.InvariantCulture),
                    preco.Value.ToString(CultureInfo.InvariantCulture)),
                Ordem: r) { Custos = 0m });
        }

        // A sheet whose only rows are ignored or skipped still produces lines, so this error fires
        // only when nothing at all was read.
        if (saida.Count == 0)
            erros.Add(ondeLe + " não tem movimentações");

        // Os custos de corretagem são do dia e se repartem entre as operações daquele dia,
        // proporcionais ao valor: o que sobrar depois de arredondar fica na última linha,
        // para a soma bater com o que sai da conta.
        var corretagem = CorretagemPorDia(contaCorrente);
        // The index k is kept because the lines are records: each fee share replaces the item at
        // its original position in the output list.
        foreach (var dia in saida
            .Select((l, k) => (l, k))
            .Where(x => x.l.Destino is DestinoB3.CriptoCompra or DestinoB3.CriptoVenda)
            .GroupBy(x => x.l.DataIso))
        {
            // Days with no fee line in the checking account, or with a fee of zero, keep Custos at
            // the 0 set when the line was built.
            if (!corretagem.TryGetValue(dia.Key, out var custo) || custo <= 0) continue;
            var posicoes = dia.ToList();
            var total = posicoes.Sum(x => x.l.Valor ?? 0);
            decimal rateado = 0;
            for (var k = 0; k < posicoes.Count; k++)
            {
                // The last trade of the day takes whatever is left of the day's fee, so the shares
                // always add up to the fee exactly. Example: a fee of 1.00 over trades of 100 and
                // 200 gives 0.33 to the first and 0.67 to the second.
                var valor = k == posicoes.Count - 1
                    ? custo - rateado
                    : total > 0
                        ? Math.Round(custo * (posicoes[k].l.Valor ?? 0) / total, 2)
                        : Math.Round(custo / posicoes.Count, 2);
                saida[posicoes[k].k] = posicoes[k].l with { Custos = valor };
                rateado += valor;
            }
        }

        AmarrarAoDinheiroDaConta(saida, contaCorrente);
        return saida;
    }

    /// <summary>Quantas compras e vendas de cripto o extrato traz, em PDF ou XLSX; 0 quando o
    /// arquivo não é o extrato do BTG, não tem cripto ou não se deixa ler.</summary>
    public static int OperacoesNoExtrato(byte[] bytes)
    {
        try
        {
            IReadOnlyList<LinhaB3> operacoes;
            if (ExtratoDeArquivo.EhPdf(bytes))
            {
                var texto = PdfTextoExtractor.Linhas(bytes);
                if (!BtgExtratoPdf.EhExtrato(texto) || !BtgExtratoPdf.TemCripto(texto)) return 0;
                operacoes = BtgExtratoPdf.LerCripto(texto, new List<string>());
            }
            else if (ExtratoDeArquivo.EhZip(bytes))
            {
                var abas = XlsxMinimo.LerAbas(bytes);
                // The spreadsheet is read only if it is the BTG investment account statement and
                // has the crypto sheet.
                if (!ExtratoBtgXlsx.EhExtratoDaContaInvestimento(abas) || !TemAba(abas)) return 0;
                operacoes = Ler(abas, new List<string>());
            }
            else
            {
                return 0;
            }
            // Only purchases and sales are counted; ignored lines are not.
            return operacoes.Count(l => l.Destino is DestinoB3.CriptoCompra or DestinoB3.CriptoVenda);
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            return 0;
        }
    }

    /// <summary>A mesma amarração do XP de cripto: o <b>Valor</b> da operação é o dinheiro
    /// que saiu da conta, do lançamento da Conta Corrente no mesmo dia, do mesmo sentido e
    /// mais próximo do bruto. Venda e compra do mesmo valor no mesmo dia não se trocam,
    /// porque o sinal e o início da descrição têm de bater.
    /// A folga é de 1% do bruto: a seção de cripto diz o valor bruto em outras casas
    /// (<c>299,7523</c>), e a conta corrente traz <c>-299,75</c>.</summary>
    public const decimal FolgaDoDinheiro = 0.01m;

    private static void AmarrarAoDinheiroDaConta(List<LinhaB3> saida,
        IReadOnlyList<LinhaDaConta> contaCorrente)
    {
        var pt = CultureInfo.GetCultureInfo("pt-BR");
        var lancamentos = contaCorrente
            .Select((c, k) => (c, k))
            .Where(x =>
            {
                var d = x.c.Descricao.ToUpperInvariant();
                // Fee lines are left out here because they also mention crypto and could start
                // with the same words. The fee is handled separately in CorretagemPorDia.
                return d.Contains("CRIPTO") && !d.Contains("CORRETAGEM") &&
                       (d.StartsWith("COMPRA") || d.StartsWith("VENDA"));
            })
            .ToList();
        var usadas = new HashSet<int>();

        for (var i = 0; i < saida.Count; i++)
        {
            var l = saida[i];
            if (l.Destino is not (DestinoB3.CriptoCompra or DestinoB3.CriptoVenda)) continue;
            if (l.Valor is not { } bruto || bruto <= 0) continue;

            var compra = l.Destino == DestinoB3.CriptoCompra;

            var casa = lancamentos
                .Where(x => !usadas.Contains(x.k) && x.c.DataIso == l.DataIso &&
                            (compra ? x.c.Valor < 0 : x.c.Valor > 0) &&
                            x.c.Descricao.ToUpperInvariant().StartsWith(compra ? "COMPRA" : "VENDA"))
                .OrderBy(x => Math.Abs(Math.Abs(x.c.Valor) - bruto))
                .ThenBy(x => x.k)
                .Cast<(LinhaDaConta c, int k)?>()
                .FirstOrDefault();

            if (casa == null) continue;
            var (c, k) = casa.Value;
            // The closest entry is used only if it lies within 1% of the gross value. Example: a
            // gross of 299.7523 allows up to about 3.00 of difference, so -299.75 matches.
            if (Math.Abs(Math.Abs(c.Valor) - bruto) > bruto * FolgaDoDinheiro) continue;
            // Each checking-account entry is used for at most one trade, so two equal trades on
            // the same day take two different entries.
            usadas.Add(k);

            var valor = Math.Abs(c.Valor);
            // If the cash matches the gross value exactly, the line is left as it is, with no
            // Motivo added.
            if (valor == bruto) continue;
            saida[i] = l with
            {
                Valor = valor,
                Motivo = $"o dinheiro desta {(compra ? "compra" : "venda")} é o lançamento " +
                         $"«{c.Descricao}» de {valor.ToString("N2", pt)} da conta corrente do extrato " +
                         $"(a seção de cripto diz {bruto.ToString("N2", pt)} de valor bruto)",
            };
        }
    }

    /// <summary>Uma linha de «Conta Corrente» com data e movimentação.</summary>
    public sealed record LinhaDaConta(string DataIso, string Descricao, decimal Valor);

    private static IReadOnlyList<LinhaDaConta> ContaCorrenteDaAba(
        IReadOnlyDictionary<string, IReadOnlyList<string[]>> abas)
    {
        var saida = new List<LinhaDaConta>();
        if (!abas.TryGetValue("Conta Corrente", out var linhas)) return saida;

        string[]? cab = null;
        foreach (var cap in linhas)
        {
            // Rows before the header that has both "Data" and "Descrição" are skipped. With no
            // such header, the list is empty.
            if (cab == null)
            {
                if (cap.Any(c => c.Trim() == "Data") && cap.Any(c => c.Trim() == "Descrição"))
                    cab = cap;
                continue;
            }
            var data = XlsxMinimo.DataIso(C(Col("Data")));
            var valor = XlsxMinimo.Numero(C(Col("Movimentação")));
            // Rows without a date or an amount, such as balances or totals, are dropped.
            if (data != null && valor is not null)
                saida.Add(new LinhaDaConta(data, C(Col("Descrição")), valor.Value));

            string C(int i) => i >= 0 && i < cap.Length ? cap[i].Trim() : "";
        }
        return saida;
        int Col(string ini) => Array.FindIndex(cab!,
            c => c.Trim().StartsWith(ini, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>A corretagem de cripto da conta corrente, somada por dia.</summary>
    private static Dictionary<string, decimal> CorretagemPorDia(
        IReadOnlyList<LinhaDaConta> contaCorrente)
    {
        var porDia = new Dictionary<string, decimal>(StringComparer.Ordinal);
        foreach (var c in contaCorrente)
        {
            var d = c.Descricao.ToUpperInvariant();
            if (!d.Contains("CORRETAGEM") || !d.Contains("CRIPTO")) continue;
            // Fees are summed by their absolute value, so several fee lines on the same day add up
            // whatever their sign.
            porDia[c.DataIso] = porDia.GetValueOrDefault(c.DataIso) + Math.Abs(c.Valor);
        }
        return porDia;
    }
}
