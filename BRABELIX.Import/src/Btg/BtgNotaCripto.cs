using System.Globalization;
using System.Text.RegularExpressions;
using BRABELIX.Import.B3;
using BRABELIX.Import.Pdf;

namespace BRABELIX.Import.Btg;

/// <summary>
/// A nota de negociação de criptoativos do BTG (PDF): o título «Nota de Negociação», a palavra
/// cripto, o nome do BTG Pactual e uma linha por operação — a data (ou a da nota), o lado
/// («Compra»/«Venda», «C»/«V»), o ativo e, por fim, a quantidade, o preço e o valor.
/// As taxas da nota (corretagem, taxa de negociação) são do dia e se rateiam pelo valor das
/// operações, como em <see cref="BtgCripto"/>; o «Valor líquido» confere a soma.
/// Os tipos de movimento são os de cripto da B3 (<see cref="DestinoB3.CriptoCompra"/>).
/// </summary>
public static class BtgNotaCripto
{
    private static readonly CultureInfo PtBr = CultureInfo.GetCultureInfo("pt-BR");

    /// <summary>Um número da nota: quantidade com até oito casas, preço e valor com milhar.</summary>
    private static readonly Regex RxNumero = new(@"^-?(\d{1,3}(\.\d{3})+|\d+)(,\d+)?$", RegexOptions.Compiled);

    private static readonly Regex RxNumeroDaNota = new(@"^\d{3,}$", RegexOptions.Compiled);

    /// <summary>Os rótulos das taxas da nota; cada valor à direita do rótulo entra no custo do dia.</summary>
    private static readonly string[] RotulosDeTaxa = ["Corretagem", "Taxa de negociação", "Taxa operacional", "Emolumentos"];

    /// <summary>É a nota de negociação de criptoativos do BTG? O título, a palavra cripto e o BTG.</summary>
    public static bool EhNotaDeCripto(IReadOnlyList<LinhaDeTexto> linhas) =>
        linhas.Any(l => Inteira(l).Contains("NOTA DE NEGOCIAÇÃO", StringComparison.OrdinalIgnoreCase))
        && linhas.Any(l => Inteira(l).Contains("CRIPTO", StringComparison.OrdinalIgnoreCase))
        && linhas.Any(l => Inteira(l).Contains("BTG", StringComparison.OrdinalIgnoreCase));

    /// <summary>As operações da nota, com as taxas rateadas, como linhas da B3.</summary>
    public static IReadOnlyList<LinhaB3> Ler(IReadOnlyList<LinhaDeTexto> linhas, List<string> erros)
    {
        string? dataDaNota = null, numero = null;
        decimal taxas = 0m;
        decimal? liquido = null;
        var saida = new List<LinhaB3>();
        var dedup = new ExtratoDeArquivo.Contador("btgnc");

        foreach (var linha in linhas)
        {
            var cols = linha.Colunas.Select(c => c.Texto.Trim()).Where(t => t.Length > 0).ToList();
            if (cols.Count == 0) continue;

            // Os rótulos do cabeçalho e do resumo: o valor vem na coluna à direita.
            string? Par(string rotulo)
            {
                int i = cols.FindIndex(c => c.StartsWith(rotulo, StringComparison.OrdinalIgnoreCase));
                return i >= 0 && i + 1 < cols.Count ? cols[i + 1] : null;
            }
            if (dataDaNota is null && Par("Data") is { } d && ValorDoPdf.Data(d) is { } iso) dataDaNota = iso;
            if (numero is null && (Par("Nº da nota") ?? Par("Número da nota") ?? Par("Nota")) is { } n && RxNumeroDaNota.IsMatch(n)) numero = n;
            if (Par("Valor líquido") is { } vl && ValorDoPdf.Ler(vl) is { } vliq) { liquido = vliq; continue; }
            if (RotulosDeTaxa.FirstOrDefault(r => cols[0].StartsWith(r, StringComparison.OrdinalIgnoreCase)) is not null)
            {
                if (ValorDoPdf.Ler(cols[^1]) is { } t) taxas += Math.Abs(t);
                else erros.Add($"p.{linha.Pagina + 1} «{linha.Texto}»: taxa ilegível; ficou de fora do custo");
                continue;
            }

            // A linha da operação: o lado numa coluna própria e três números no fim.
            int iLado = cols.FindIndex(c => Lado(c) is not null);
            if (iLado < 0 || cols.Count < iLado + 5) continue;
            var numeros = cols.Skip(iLado + 1).Reverse().TakeWhile(c => RxNumero.IsMatch(c)).Reverse().ToList();
            var ativo = string.Join(" ", cols.Skip(iLado + 1).Take(cols.Count - iLado - 1 - numeros.Count));
            if (ativo.Length == 0) continue;
            if (numeros.Count < 3)
            { erros.Add($"p.{linha.Pagina + 1} «{linha.Texto}»: a operação não tem a quantidade, o preço e o valor; ficou de fora"); continue; }
            decimal? qtd = Numero(numeros[^3]), preco = Numero(numeros[^2]), valor = Numero(numeros[^1]);
            var data = cols.Take(iLado).Select(ValorDoPdf.Data).FirstOrDefault(x => x is not null) ?? dataDaNota;
            if (data is null || qtd is null or <= 0 || preco is null or <= 0 || valor is null or <= 0)
            { erros.Add($"p.{linha.Pagina + 1} «{linha.Texto}»: a operação não tem data, quantidade, preço ou valor legível; ficou de fora"); continue; }

            var destino = Lado(cols[iLado])!.Value;
            var simbolo = BtgCripto.SimboloDe(ativo);
            saida.Add(new LinhaB3(data,
                EntradaSaida: destino == DestinoB3.CriptoCompra ? "Credito" : "Debito",
                Movimentacao: "Cripto · nota" + (numero is null ? "" : " " + numero) + " · " + (destino == DestinoB3.CriptoCompra ? "Compra" : "Venda"),
                Produto: ativo, Ticker: simbolo, Instituicao: "BTG Pactual",
                Quantidade: qtd, PrecoUnitario: preco, Valor: valor,
                Destino: destino, Motivo: "",
                IdExterno: dedup.Id(numero ?? "", data, destino.ToString(), simbolo,
                    qtd.Value.ToString(CultureInfo.InvariantCulture), preco.Value.ToString(CultureInfo.InvariantCulture)),
                Ordem: -saida.Count) { Custos = 0m });
        }

        if (saida.Count == 0)
        {
            erros.Add("nenhuma operação de compra ou venda reconhecida na nota de criptoativos");
            return saida;
        }

        // As taxas se repartem pelo valor das operações; o resto do arredondamento fica na
        // última, para a soma bater com a nota.
        var total = saida.Sum(l => l.Valor ?? 0);
        decimal rateado = 0;
        for (var k = 0; k < saida.Count && taxas > 0; k++)
        {
            var parte = k == saida.Count - 1 ? taxas - rateado : Math.Round(taxas * (saida[k].Valor ?? 0) / total, 2);
            saida[k] = saida[k] with { Custos = parte };
            rateado += parte;
        }

        // O líquido da nota: as vendas menos as compras menos as taxas.
        var soma = saida.Sum(l => l.Destino == DestinoB3.CriptoVenda ? l.Valor ?? 0 : -(l.Valor ?? 0)) - taxas;
        if (liquido is { } liq && !ValorDoPdf.Fecha(Math.Abs(liq), Math.Abs(soma)))
            erros.Add($"as operações lidas não fecham a nota: as vendas menos as compras e as taxas dão {ValorDoPdf.Br(soma)}, e o valor líquido é {ValorDoPdf.Br(liq)}; confira antes de gravar");
        return saida;
    }

    private static DestinoB3? Lado(string c) => c.ToUpperInvariant() switch
    {
        "COMPRA" or "C" => DestinoB3.CriptoCompra,
        "VENDA" or "V" => DestinoB3.CriptoVenda,
        _ => null,
    };

    private static decimal? Numero(string s) =>
        decimal.TryParse(s, NumberStyles.AllowLeadingSign | NumberStyles.AllowThousands | NumberStyles.AllowDecimalPoint, PtBr, out var v) ? v : null;

    private static string Inteira(LinhaDeTexto l) =>
        Regex.Replace(string.Join(" ", l.Colunas.Select(c => c.Texto.Trim())), @"\s+", " ");
}
