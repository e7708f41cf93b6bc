/*
 * Builds the printable month-by-month year grid from a GradeDoAno, and keeps the reserve-mode keys
 * with their labels. Montar appends rows in a fixed order: income and expense blocks, totals, the
 * surplus rows, then the block of money saved, withdrawn and left in the account. Each row carries
 * its formatted text cells alongside the raw numbers. The person and saved-block paragraphs of the
 * section note depend on the same conditions as their rows. ModoDaReserva maps each of its two
 * modes to the label and expense wording shown for it.
 */
using BRABELIX.Data.Services;

namespace BRABELIX.Data.Services;
public static class PapelDaGradeDoAno
{
    public const string RotuloGuardado = "Guardado (aplicado: aporte, amortização, previdência)";
    public const string RotuloResgatado = "Resgatado (aplicação virando dinheiro)";
    public const string RotuloEmprestimoTomado = "Empréstimo tomado (entrou como dívida)";
    public const string RotuloParcelaDeEmprestimo = "Parcela de empréstimo paga (a amortização; os juros estão na despesa)";
    public const string RotuloParaEmpresas = "Para as suas empresas, ou para os sócios (fora do consumo)";
    public const string RotuloDosSocios = "Dos sócios (fora do consumo)";
    public const string RotuloFicouNaConta = "Ficou na conta";
    public const string RotuloSaldoNoFimDoMes = "Saldo no fim do mês (quanto as contas tinham no último dia)";
    public const string NotaDoSaldoNoFimDoMes =
        "«Ficou na conta» vale para cada mês, sozinho: os meses não se somam, e por isso a coluna do ano fica "
        + "com «—». «Saldo no fim do mês» é quanto as contas tinham no último dia do mês, como em «Em contas hoje» "
        + "do Início, mas sem os cartões: no mês em curso, o saldo de hoje; no mês que ainda não começou, ou antes "
        + "da primeira conta, «—»; na coluna do ano, o do último mês com dado, que não é soma. De um mês para o "
        + "outro, o saldo muda pelo «Ficou na conta», menos o que segue: a compra no cartão está em «Ficou na conta» "
        + "no mês da compra, e sai da conta quando a fatura é paga; o saldo inicial está no saldo, e não em «Ficou "
        + "na conta»; a conta em moeda estrangeira está no saldo, em reais pela cotação do dia (sem cotação, fica "
        + "fora), e não em «Ficou na conta»; no mês em curso, o lançado para depois de hoje já está em «Ficou na "
        + "conta», e ainda não no saldo; a transferência com conta sem titular, ou entre duas empresas, está no "
        + "saldo de quem a fez, e não em «Ficou na conta».";
    public const string RotuloEntrouSemCategoria = "Entrou sem categoria (não é receita; está em «Ficou na conta»)";
    /// <summary>
    /// Always appended last to the section note that Montar builds, whatever rows the grid
    /// produced.
    /// </summary>
    public const string NotaDaSoma =
        "Ao somar uma coluna, some as linhas de grupo ou as de categoria, não as duas: a linha do grupo já é a soma "
        + "das categorias de dentro dele.";
    public const string RotuloSaldoInicial = "Saldo inicial (disponível)";
    public const string RotuloReceitaAVencer = "Receita a vencer (já lançada para mês que ainda não começou)";
    public const string RotuloDespesaAVencer = "Despesa a vencer (já lançada para mês que ainda não começou)";
    public const string NotaDoGuardado =
        "«Guardado» e «Resgatado» seguem a regra de «Para onde foi»: o que saiu para aplicação, amortização ou "
        + "previdência, e o que voltou dela. O empréstimo tomado tem linha própria, porque é dívida e não "
        + "aplicação; a parcela do empréstimo paga (a amortização) também, porque só devolve a dívida (a do "
        + "financiamento do imóvel ou do carro segue no «Guardado»: vira patrimônio). «Ficou na conta» é o "
        + "«Quanto sobra» (depois das transferências, na grade de uma pessoa), menos o guardado, mais o resgatado e "
        + "o empréstimo tomado, menos o que foi para as empresas e mais o que veio dos sócios e o que entrou sem "
        + "categoria (não é receita, mas está na conta). A transferência para uma conta de investimento sua é troca "
        + "de bolso e não aparece aqui: o guardado conta quando o dinheiro tem destino (a compra das ações, o "
        + "aporte na renda fixa); parado na corretora, ele segue dinheiro. O saldo de abertura (o saldo inicial, "
        + "disponível) não é resgate: fica na linha «Saldo inicial», à parte.";
    public const string RotuloSobraAntes = "Quanto sobra antes das transferências (o que a pessoa cobre sozinha)";
    public const string RotuloSobraDepois = "Quanto sobra depois das transferências";
    public const string NotaDaPessoa =
        "Na grade de uma pessoa, a transferência com outra pessoa da família aparece em «Transferência de entrada» "
        + "e «Transferência de saída»: ela não é receita nem despesa. O «Quanto sobra» sai antes delas (o que a "
        + "pessoa cobre sozinha) e depois delas (com o que alguém supriu, ou com o que ela passou a outra pessoa). "
        + "Na grade da família elas se anulam e não aparecem. A transferência entre contas da mesma pessoa não "
        + "aparece em nenhuma grade. A com as suas empresas segue a regra de Relatórios: a entrada é receita, no "
        + "grupo «Das suas empresas», e a saída para a empresa fica fora do consumo. A transferência com uma conta "
        + "sem titular fica à parte, na linha «Conta sem titular», fora do «Quanto sobra» depois: escolha o titular "
        + "dela em Cadastros › Contas.";
    /// <summary>
    /// A null, empty or whitespace deQuem leaves the subtitle as just the year; otherwise it is
    /// trimmed and appended after a separator.
    /// </summary>
    public static DocumentoDePapel Montar(GradeDoAno g, string? deQuem = null)
    {
        // The header fixes the layout every row follows: a label column, the group, the twelve
        // month abbreviations, then the year total, which makes fifteen cells.
        var linhas = new List<LinhaDoPapel> { LinhaDoPapel.Titulo(["", "grupo", .. Meses, "total do ano"]) };

        // Group rows are labelled with the group name, and category rows are indented three
        // spaces. Both kinds fill the group column, so a category row still shows which group it
        // belongs to.
        void Bloco(string titulo, IReadOnlyList<LinhaDaGrade> lista)
        {
            linhas.Add(LinhaDoPapel.Titulo(titulo));
            foreach (var l in lista)
                linhas.Add(Valores(l.EhGrupo ? l.Grupo : "   " + l.Categoria, l.Grupo, l.Meses, l.Total));
        }

        // Used for summary rows that have a label and no group.
        void Linha(string rotulo, IReadOnlyList<decimal?> meses, decimal ano) =>
            linhas.Add(Valores(rotulo, "", meses, ano));

        // Used for figures that do not add across months, so the year value may be null and then
        // prints "—". TracoNaColuna is set to the column after the label, the group and the
        // months: with twelve months that is index 14, the year column.
        void LinhaSemSoma(string rotulo, IReadOnlyList<decimal?> meses, decimal? ano)
        {
            // The months are walked twice, once for the text cells and once for the raw values.
            var lista = meses.ToList();
            linhas.Add(LinhaDoPapel.ComNumeros([rotulo, "", .. lista.Select(N), N(ano)],
                [null, null, .. lista, ano]) with { TracoNaColuna = lista.Count + 2 });
        }

        // The order of these calls is the order in which the rows print.
        Bloco("Receitas", g.Receitas);
        Bloco("Despesas", g.Despesas);
        linhas.Add(Valores("Receita total", "", g.ReceitaDoMes, g.ReceitaDoAno));
        linhas.Add(Valores("Despesa total", "", g.DespesaDoMes, g.DespesaDoAno));
        // A family grid gets one surplus row. A person's grid splits it into the surplus before
        // and after family transfers, with the transfers in between.
        if (!g.DaPessoa)
            linhas.Add(Valores("Quanto sobra", "", g.SobraDoMes, g.SobraDoAno));
        else
        {
            linhas.Add(Valores(RotuloSobraAntes, "", g.SobraDoMes, g.SobraDoAno));
            linhas.Add(Valores("Transferência de entrada (de outra pessoa da família)", "",
                g.TransferenciaDeEntradaDoMes, g.TransferenciaDeEntradaDoAno));
            linhas.Add(Valores("Transferência de saída (para outra pessoa da família)", "",
                g.TransferenciaDeSaidaDoMes, g.TransferenciaDeSaidaDoAno));
            linhas.Add(Valores(RotuloSobraDepois, "", g.SobraDepoisDoMes, g.SobraDepoisDoAno));
            // Only when such accounts exist; their names, joined by commas, go into the group
            // column.
            if (g.TemContaSemTitular)
                linhas.Add(Valores("Conta sem titular (escolha o titular em Contas)",
                    string.Join(", ", g.ContasSemTitular), g.ContaSemTitularDoMes, g.ContaSemTitularDoAno));
        }
        // The whole saved and left-in-account block, and its paragraph of the note, appear only
        // when GuardadoDoMes holds exactly twelve values. With any other count none of these rows
        // print.
        if (g.GuardadoDoMes.Count == 12)
        {
            Linha(RotuloGuardado, g.GuardadoDoMes, g.GuardadoDoAno);
            Linha(RotuloResgatado, g.ResgatadoDoMes, g.ResgatadoDoAno);
            // These optional rows are tested on the year total alone. Months that cancel out to
            // zero over the year hide the row even though single months were nonzero.
            if (g.EmprestimoTomadoDoAno != 0)
                Linha(RotuloEmprestimoTomado, g.EmprestimoTomadoDoMes, g.EmprestimoTomadoDoAno);
            if (g.ParcelaDeEmprestimoDoAno != 0)
                Linha(RotuloParcelaDeEmprestimo, g.ParcelaDeEmprestimoDoMes, g.ParcelaDeEmprestimoDoAno);
            if (g.SaiuParaEmpresasDoAno != 0)
                Linha(RotuloParaEmpresas, g.SaiuParaEmpresasDoMes, g.SaiuParaEmpresasDoAno);
            if (g.EntrouDosSociosDoAno != 0)
                Linha(RotuloDosSocios, g.EntrouDosSociosDoMes, g.EntrouDosSociosDoAno);
            if (g.EntrouSemCategoriaDoAno != 0)
                Linha(RotuloEntrouSemCategoria, g.EntrouSemCategoriaDoMes, g.EntrouSemCategoriaDoAno);
            // Passing null as the year value makes the year column print "—".
            LinhaSemSoma(RotuloFicouNaConta, g.FicouNaContaDoMes, null);
            // The year cell takes SaldoNoFimDoAno as given; it is not a sum of the monthly
            // balances.
            LinhaSemSoma(RotuloSaldoNoFimDoMes, g.SaldoNoFimDoMes, g.SaldoNoFimDoAno);
            // Unlike the rows around it, this one is gated on a flag rather than on a nonzero year
            // total.
            if (g.TemSaldoInicial)
                Linha(RotuloSaldoInicial, g.SaldoInicialDoMes, g.SaldoInicialDoAno);
            if (g.ReceitaAVencerDoAno != 0)
                Linha(RotuloReceitaAVencer, g.ReceitaAVencerDoMes, g.ReceitaAVencerDoAno);
            if (g.DespesaAVencerDoAno != 0)
                Linha(RotuloDespesaAVencer, g.DespesaAVencerDoMes, g.DespesaAVencerDoAno);
        }

        var sub = string.IsNullOrWhiteSpace(deQuem) ? $"Ano de {g.Ano}" : $"Ano de {g.Ano} · {deQuem.Trim()}";
        // There is one section. Each optional paragraph of its note starts with a space, so the
        // concatenated note reads as continuous text whichever paragraphs are present.
        return new DocumentoDePapel($"BRABELIX · O ano mês a mês ({g.Ano})", sub,
        [
            new SecaoDoPapel($"Ano {g.Ano}", linhas,
                "«Quanto sobra» é a receita menos a despesa de consumo do mês, com os gastos sem categoria na despesa "
                + "(a mesma conta de Relatórios). O mês sem lançamento sai com «—»: o BRABELIX não tem o dado dele, o que "
                + "não quer dizer zero."
                + (g.DaPessoa ? " Na grade de uma pessoa, a transferência com outra pessoa da família aparece em "
                    + "«Transferência de entrada» e «Transferência de saída»: ela não é receita nem despesa. O "
                    + "«Quanto sobra» sai antes delas (o que a pessoa cobre sozinha) e depois delas (com o que "
                    + "alguém supriu, ou com o que ela passou a outra pessoa). Na grade da família elas se anulam "
                    + "e não aparecem. A transferência entre contas da mesma pessoa não aparece em nenhuma grade. "
                    + "A com as suas empresas segue a regra de Relatórios: a entrada é receita, no grupo «Das suas "
                    + "empresas», e a saída para a empresa fica fora do consumo. A transferência com uma conta sem "
                    + "titular fica à parte, na linha «Conta sem titular», fora do «Quanto sobra» depois: escolha o "
                    + "titular dela em Cadastros › Contas." : "")
                + (g.GuardadoDoMes.Count == 12
                    ? " «Guardado» e «Resgatado» seguem a regra de «Para onde foi»: o que saiu para aplicação, "
                        + "amortização ou previdência, e o que voltou dela. O empréstimo tomado tem linha própria, "
                        + "porque é dívida e não aplicação; a parcela do empréstimo paga (a amortização) também, porque "
                        + "só devolve a dívida (a do financiamento do imóvel ou do carro segue no «Guardado»: vira "
                        + "patrimônio). «Ficou na conta» é o «Quanto sobra» (depois das transferências, na grade "
                        + "de uma pessoa), menos o guardado, mais o resgatado e o empréstimo tomado, menos o que "
                        + "foi para as empresas e mais o que veio dos sócios e o que entrou sem categoria (não é receita, "
                        + "mas está na conta). A transferência para uma conta de investimento sua é troca de bolso e não aparece "
                        + "aqui: o guardado conta quando o dinheiro tem destino (a compra das ações, o aporte na renda "
                        + "fixa); parado na corretora, ele segue dinheiro. O saldo de abertura (o saldo inicial, "
                        + "disponível) não é resgate: fica na linha «Saldo inicial», à parte. "
                        + "«Ficou na conta» vale para cada mês, sozinho: os meses não se somam, e por isso a "
                        + "coluna do ano fica com «—». «Saldo no fim do mês» é quanto as contas tinham no último "
                        + "dia do mês, como em «Em contas hoje» do Início, mas sem os cartões: no mês em curso, o "
                        + "saldo de hoje; no mês que ainda não começou, ou antes da primeira conta, «—»; na coluna "
                        + "do ano, o do último mês com dado, que não é soma. De um mês para o outro, o saldo muda "
                        + "pelo «Ficou na conta», menos o que segue: a compra no cartão está em «Ficou na conta» no "
                        + "mês da compra, e sai da conta quando a fatura é paga; o saldo inicial está no saldo, e "
                        + "não em «Ficou na conta»; a conta em moeda estrangeira está no saldo, em reais pela "
                        + "cotação do dia (sem cotação, fica fora), e não em «Ficou na conta»; no mês em curso, o "
                        + "lançado para depois de hoje já está em «Ficou na conta», e ainda não no saldo; a "
                        + "transferência com conta sem titular, ou entre duas empresas, está no saldo de quem a fez, "
                        + "e não em «Ficou na conta»."
                    : "")
                + (g.ContrapartidaDaPlanilhaDoAno != 0 ? " " + NotaDaPlanilha(g.ContrapartidaDaPlanilhaDoAno) : "")
                + " " + NotaDaSoma)
        ]);
    }
    /// <summary>
    /// The absolute value is formatted, so -1234.50 and 1234.50 give the same text. The amount uses
    /// the currency format with two decimals in the PapelService.Br culture.
    /// </summary>
    public static string NotaDaPlanilha(decimal contrapartida) =>
        Math.Abs(contrapartida).ToString("C2", PapelService.Br) +
        " são a diferença entre receita e despesa dos meses trazidos da sua planilha: são totais do mês, "
        + "não passaram por uma conta do BRABELIX e por isso não estão em «Ficou na conta».";
    /// <summary>
    /// Every cell goes through this: a null becomes "—", and anything else gets two decimals with
    /// group separators in the PapelService.Br culture.
    /// </summary>
    private static string N(decimal? v) => v.HasValue ? v.Value.ToString("N2", PapelService.Br) : "—";
    /// <summary>
    /// The twelve headers, from January to December. Monthly lists are printed position by position
    /// under them.
    /// </summary>
    private static readonly string[] Meses = ["jan","fev","mar","abr","mai","jun","jul","ago","set","out","nov","dez"];
    /// <summary>
    /// The text cells and the raw values are built in parallel. The raw entries for the label and
    /// the group are null, and the total is never null here.
    /// </summary>
    private static LinhaDoPapel Valores(string rotulo, string grupo, IEnumerable<decimal?> meses, decimal total)
    {
        var lista = meses.ToList();
        return LinhaDoPapel.ComNumeros([rotulo, grupo, .. lista.Select(N), N(total)], [null, null, .. lista, total]);
    }
}
/// <summary>
/// Holds the two mode keys used to choose which expenses an average is based on.
/// </summary>
public static class ModoDaReserva
{
    public const string Atual = "atual";
    public const string Essencial = "essencial";
    public static readonly IReadOnlyList<string> Todos = new[] { Atual, Essencial };
    /// <summary>
    /// This is an exact, case-sensitive comparison against the two keys, and a null returns false.
    /// </summary>
    public static bool EhModo(string m) => m == Atual || m == Essencial;
    /// <summary>
    /// Any value other than Essencial, including an unknown key or null, gets the all-consumption
    /// label.
    /// </summary>
    public static string Rotulo(string m) => m == Essencial ? "Só o essencial (moradia, comida, transporte e saúde)" : "Todo o consumo (sem aplicações, transferências, compras de bem, amortizações e impostos)";
    /// <summary>
    /// This uses the same fallback as Rotulo: only Essencial selects the essential wording.
    /// </summary>
    public static string NomeDaDespesa(string m) => m == Essencial ? "despesa essencial média" : "despesa média de consumo";
    public static readonly IReadOnlyList<int> MesesComuns = new[] { 3, 6, 9, 12 };
}
