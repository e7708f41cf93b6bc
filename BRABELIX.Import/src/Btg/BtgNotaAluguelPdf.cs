namespace BRABELIX.Import.Btg;

using System.Globalization;
using System.Text.RegularExpressions;
using BRABELIX.Import.B3;
using BRABELIX.Import.Pdf;
using BRABELIX.Vocabulario;

/// <summary>
/// A nota de aditamento do BTG — «Nota de Empréstimo» (parcial ou final) —, e só o aluguel:
/// o que o cliente doa e toma, com a taxa contratada, o prazo, o IRRF retido na remuneração e as
/// despesas (os emolumentos da B3 e as corretagens da execução e do pós-negócio).
///
/// Cada contrato vira uma linha na data de abertura dele: crédito para o doador / débito para
/// o tomador, pela remuneração — o que o cliente recebeu, ou pagou, pelo contrato naquele evento. O
/// IRRF nasce dessa remuneração daquele contrato naquele evento: ele é a retenção em nome do cliente
/// no aluguel. A corretagem é custo da operação e vai na conta da corretora; não reduz a base do
/// IRRF da remuneração.
///
/// O contrato segue até se acabar: a nota que não liquida o último lote é registrada como veio, e a
/// devolução fica em branco, para a nota do fim entregar.
/// </summary>
public static class BtgNotaAluguelPdf
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    private static readonly string RotuloDaAcao = "Papel:";
    private static readonly Regex RxTaxa = new(@"^(\d+(?:[.,]\d+)?)%$", RegexOptions.Compiled);

    /// <summary>É uma nota de «Nota de Empréstimo» do BTG (parcial ou final)? Traz a coluna «Lado».</summary>
    public static bool EhNota(IReadOnlyList<LinhaDeTexto> linhas) =>
        linhas.Any(l => l.Colunas.Any(c => c.Texto.Trim() == "NOTA DE EMPRÉSTIMO"))
        && linhas.Any(l => l.Contem("BTG Pactual"))
        && linhas.Any(l => l.Colunas.Any(c => c.Texto.Trim() == "Lado"));

    /// <summary>
    /// Lê os contratos de cada nota — o que o cliente doa e toma por contrato — e o resumo financeiro
    /// dela para conferência.
    /// </summary>
    public static (IReadOnlyList<ContratoLido> Contratos, IReadOnlyList<ResumoDaNota> Notas) LerContratos(
        IReadOnlyList<LinhaDeTexto> linhas, List<string> erros)
    {
        var contratos = new List<ContratoLido>();
        var notas = new List<ResumoDaNota>();

        foreach (var pagina in linhas.GroupBy(l => l.Pagina).OrderBy(g => g.Key))
        {
            var ls = pagina.ToList();
            // O cabeçalho dos contratos («Lado | Papel | Contrato | … | Data de Liquidação | Número da
            // Nota»); a linha abaixo traz as duas datas e o número da nota na coluna dela.
            int iCab = ls.FindIndex(l => l.Colunas.Any(c => c.Texto.Trim() == "Data de Liquidação")
                                     && l.Colunas.Any(c => c.Texto.Trim() == "Número da Nota"));
            if (iCab < 0 || iCab + 1 >= ls.Count) continue;
            var pares = ls[iCab + 1].Colunas.Select(c => c.Texto.Trim()).ToList();
            var nota = pares.Select(ValorDoPdf.Data).FirstOrDefault(d => d is not null);
            string numero = pares.FirstOrDefault(t => Regex.IsMatch(t, @"^\d{5,}$")) ?? "";
            if (nota is null) { erros.Add($"p.{pagina.Key + 1}: a nota não diz a data de liquidação; os contratos dela ficaram de fora"); continue; }

            for (int i = 0; i < ls.Count; i++)
            {
                string? lado = Par(ls[i], "Lado");
                if (lado is null || i == iCab) continue; // o cabeçalho também traz «Lado», seguido do título «Papel»
                var bloco = ls.Skip(i).Take(8).ToList();
                bool ilegivel = false;
                string acao = Rotulo(RotuloDaAcao, bloco) ?? "", contrato = Rotulo("Contrato:", bloco) ?? "";
                string? abertura = ValorDoPdf.Data(Rotulo("Abertura:", bloco) ?? ""), vencimento = ValorDoPdf.Data(Rotulo("Vencimento:", bloco) ?? "");
                decimal taxa = RxTaxa.Match(Rotulo("Taxa:", bloco) ?? "") is { Success: true } mt
                    ? decimal.Parse(mt.Groups[1].Value.Replace(',', '.'), Inv) : 0m;
                decimal remuneracao = Dinheiro("Remuneração:", ref ilegivel, bloco),
                        emol = Dinheiro("Emolumentos:", ref ilegivel, bloco),
                        irrf = Dinheiro("I.R.R.F:", ref ilegivel, bloco),
                        execucao = Dinheiro("Corret. Execução:", ref ilegivel, bloco),
                        clearing = Dinheiro("Corret. Clearing:", ref ilegivel, bloco),
                        liquido = Dinheiro("Valor Líquido", ref ilegivel, bloco);
                decimal? quantidade = Inteiro("Qtd. Original:", bloco), atual = Inteiro("Qtd. Atual:", bloco),
                         liquidada = Inteiro("Qtd. Liquidação", bloco);
                string? sentido = lado.Equals("Doador", StringComparison.OrdinalIgnoreCase) ? "doador"
                    : lado.Equals("Tomador", StringComparison.OrdinalIgnoreCase) ? "tomador" : null;
                if (sentido is null || abertura is null || quantidade is null || acao.Length == 0 || ilegivel)
                { erros.Add($"p.{pagina.Key + 1}: o contrato «{contrato}» tem lado, ação, abertura, quantidade ou valor ilegível; ficou de fora"); continue; }
                if (!ValorDoPdf.Fecha(remuneracao + emol - irrf - execucao - clearing, liquido))
                    erros.Add($"o contrato «{contrato}» ({acao}) não fecha: a remuneração mais os emolumentos menos o IRRF e as corretagens diferente do valor líquido; confira antes de gravar");
                contratos.Add(new ContratoLido(numero, nota, contrato, sentido, acao.ToUpperInvariant(), quantidade.Value, atual ?? 0m, liquidada ?? quantidade.Value,
                    abertura, vencimento, taxa, remuneracao, emol, irrf, execucao, clearing, liquido, pagina.Key));
            }

            // A nota também traz o resumo financeiro da liquidação dela — bruto, as corretagens, o IRRF e o líquido.
            int iRes = ls.FindIndex(l => l.Colunas.Any(c => c.Texto.Trim() == "Resumo financeiro"));
            if (iRes < 0) continue;
            decimal F(string rotulo) => ls.Skip(iRes).Select(l => Par(l, rotulo)).Where(v => v is not null).Select(ValorDoPdf.Ler).FirstOrDefault() ?? 0m;
            var resumo = new ResumoDaNota(numero, F("Valor Bruto"), F("Emolumentos"), F("I.R.R.F"), F("Execução"), F("Clearing"), F("Valor líquido"));
            notas.Add(resumo);
            var doNota = contratos.Where(c => c.Nota == numero && c.Pagina == pagina.Key).ToList();
            bool soma = ValorDoPdf.Fecha(doNota.Sum(c => c.Remuneracao), resumo.Bruto)
                && ValorDoPdf.Fecha(doNota.Sum(c => c.Liquido), resumo.Liquido)
                && ValorDoPdf.Fecha(doNota.Sum(c => c.Irrf), resumo.Irrf);
            if (!soma) erros.Add($"a nota {numero}: os contratos lidos não dão o resumo financeiro (valor bruto, IRRF ou líquido); confira antes de gravar");
        }

        if (contratos.Count == 0) erros.Add("nenhum contrato de empréstimo reconhecido na nota (o lado, a ação e a quantidade original)");
        return (contratos, notas);
    }

    /// <summary>A nota como linhas do extrato da corretora — crédito para o doador, débito para o tomador.</summary>
    public static IReadOnlyList<LinhaB3> Ler(IReadOnlyList<LinhaDeTexto> linhas, List<string> erros)
    {
        var contratos = LerContratos(linhas, erros).Contratos;
        var extrato = new List<LinhaB3>();
        int ordem = 0;
        foreach (var c in contratos)
        {
            bool doador = c.Lado == "doador";
            decimal corretagem = c.CorretagemExecucao + c.CorretagemClearing;
            string? fim = c.QuantidadeAtual == 0m ? c.Liquidacao : null; // a nota que zerou o contrato
            string detalhe = $"contrato {c.Contrato}, nota {c.Nota}, taxa {c.TaxaPercentual.ToString("0.00", CultureInfo.GetCultureInfo("pt-BR"))}% "
                + (doador ? $"· remuneração {ValorDoPdf.Br(c.Remuneracao)}, IRRF {ValorDoPdf.Br(c.Irrf)}"
                          : $"· taxa paga {ValorDoPdf.Br(Math.Abs(c.Remuneracao))}, emolumentos {ValorDoPdf.Br(Math.Abs(c.Emolumentos))}")
                + (corretagem != 0m ? $" · a corretagem de {ValorDoPdf.Br(corretagem)} entra como custo na conta da corretora, em {DataDoDominio.ParaTela(c.Liquidacao)}"
                    + (doador ? ", e não reduz a base do IRRF da remuneração" : "") : "")
                + (fim is null ? " · o contrato segue (a nota não liquidou tudo): a devolução fica em branco" : "");
            extrato.Add(new LinhaB3(c.Abertura, doador ? "Credito" : "Debito", doador ? "Aluguel de ações · doador" : "Aluguel de ações · tomador",
                c.Ticker, c.Ticker, "BTG Pactual", c.Quantidade, null, doador ? c.Remuneracao : Math.Abs(c.Remuneracao),
                doador ? DestinoB3.AluguelDoador : DestinoB3.AluguelTomador, detalhe,
                ExtratoDeArquivo.Hash("btgbtc", c.Contrato, c.Nota, c.Lado), ordem--)
            {
                IrRetido = doador ? c.Irrf : 0m,
                Custos = doador ? 0m : Math.Abs(c.Emolumentos),
                FimDoAluguel = fim,
                Corretagem = Math.Abs(corretagem),
                NotaDoAluguel = c.Nota.Length > 0 ? c.Nota : c.Contrato,
                LiquidacaoDoAluguel = c.Liquidacao
            });
        }
        return extrato;
    }

    /// <summary>O valor da coluna de um rótulo da nota de empréstimo do BTG, ou <c>null</c>.</summary>
    internal static string? Par(LinhaDeTexto l, string rotulo)
    {
        var pares = l.Colunas.Select(c => c.Texto.Trim()).ToList();
        int i = pares.FindIndex(c => c == rotulo);
        return i >= 0 && i + 1 < pares.Count ? pares[i + 1] : null;
    }

    private static string? Rotulo(string rotulo, List<LinhaDeTexto> bloco) =>
        bloco.Select(b => Par(b, rotulo)).FirstOrDefault(v => v is not null);

    private static decimal Dinheiro(string rotulo, ref bool ilegivel, List<LinhaDeTexto> bloco)
    {
        string? s = Rotulo(rotulo, bloco);
        decimal? v = ValorDoPdf.Ler(s);
        if (s is not null && v is null) ilegivel = true;
        return v ?? 0m;
    }

    private static decimal? Inteiro(string rotulo, List<LinhaDeTexto> bloco) =>
        decimal.TryParse((Rotulo(rotulo, bloco) ?? "").Replace(".", ""), NumberStyles.None, Inv, out decimal v) ? v : null;

    /// <summary>O contrato como a nota o liquidou — o que o cliente doou, ou tomou.</summary>
    public sealed record ContratoLido(string Nota, string Liquidacao, string Contrato, string Lado, string Ticker,
        decimal Quantidade, decimal QuantidadeAtual, decimal QuantidadeLiquidada, string Abertura, string Vencimento,
        decimal TaxaPercentual, decimal Remuneracao, decimal Emolumentos, decimal Irrf,
        decimal CorretagemExecucao, decimal CorretagemClearing, decimal Liquido, int Pagina);

    /// <summary>O resumo financeiro da nota de aluguel do BTG — para conferir a soma dos contratos lidos.</summary>
    public sealed record ResumoDaNota(string Nota, decimal Bruto, decimal Emolumentos, decimal Irrf,
        decimal Execucao, decimal Clearing, decimal Liquido);
}
