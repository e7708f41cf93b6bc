namespace BRABELIX.Data.Services;

/// <summary>
/// O ano mês a mês (Relatórios › Grade): receitas e despesas por grupo e categoria, os totais do
/// mês e do ano e, acrescentados pelo <see cref="RelatorioGerencialService"/>, o guardado, os
/// resgates, o movimento com as empresas, o saldo inicial, o previsto a vencer e o saldo no fim de
/// cada mês. Um mês sem dado fica nulo, que não quer dizer zero.
/// </summary>
public sealed record GradeDoAno(
    int Ano,
    IReadOnlyList<LinhaDaGrade> Receitas,
    IReadOnlyList<LinhaDaGrade> Despesas,
    IReadOnlyList<decimal?> ReceitaDoMes,
    IReadOnlyList<decimal?> DespesaDoMes,
    IReadOnlyList<decimal?> SobraDoMes,
    decimal ReceitaDoAno,
    decimal DespesaDoAno,
    int MesesComDado)
{
    public bool TemDado => MesesComDado > 0;
    /// <summary>Receita menos despesa do ano.</summary>
    public decimal SobraDoAno => ReceitaDoAno - DespesaDoAno;

    public IReadOnlyList<decimal?> GuardadoDoMes { get; init; } = [];
    public IReadOnlyList<decimal?> ResgatadoDoMes { get; init; } = [];
    public IReadOnlyList<decimal?> EmprestimoTomadoDoMes { get; init; } = [];
    public IReadOnlyList<decimal?> ParcelaDeEmprestimoDoMes { get; init; } = [];
    public IReadOnlyList<decimal?> SaiuParaEmpresasDoMes { get; init; } = [];
    public IReadOnlyList<decimal?> EntrouDosSociosDoMes { get; init; } = [];
    public IReadOnlyList<decimal?> FicouNaContaDoMes { get; init; } = [];
    public IReadOnlyList<decimal?> EntrouSemCategoriaDoMes { get; init; } = [];
    public decimal GuardadoDoAno { get; init; }
    public decimal ResgatadoDoAno { get; init; }
    public decimal EmprestimoTomadoDoAno { get; init; }
    public decimal ParcelaDeEmprestimoDoAno { get; init; }
    public decimal SaiuParaEmpresasDoAno { get; init; }
    public decimal EntrouDosSociosDoAno { get; init; }
    public decimal FicouNaContaDoAno { get; init; }
    public decimal EntrouSemCategoriaDoAno { get; init; }
    /// <summary>A contrapartida que veio da planilha do orçamento, no ano.</summary>
    public decimal ContrapartidaDaPlanilhaDoAno { get; init; }

    /// <summary>O saldo de abertura lançado em cada mês (nulo sem abertura).</summary>
    public IReadOnlyList<decimal?> SaldoInicialDoMes { get; init; } = [];
    public decimal SaldoInicialDoAno { get; init; }
    public bool TemSaldoInicial => SaldoInicialDoMes.Any(v => v.HasValue);

    /// <summary>O primeiro mês (índice 0–11) ainda a vencer; 12 quando o ano já passou.</summary>
    public int PrimeiroMesAVencer { get; init; } = 12;
    public IReadOnlyList<decimal?> ReceitaAVencerDoMes { get; init; } = [];
    public IReadOnlyList<decimal?> DespesaAVencerDoMes { get; init; } = [];
    public decimal ReceitaAVencerDoAno { get; init; }
    public decimal DespesaAVencerDoAno { get; init; }

    /// <summary>O saldo das contas (sem cartões) no último dia de cada mês já realizado.</summary>
    public IReadOnlyList<decimal?> SaldoNoFimDoMes { get; init; } = [];
    /// <summary>O saldo do último mês que tem um; não é soma.</summary>
    public decimal? SaldoNoFimDoAno { get; init; }

    /// <summary>A grade é de uma pessoa só: traz as transferências com a família.</summary>
    public bool DaPessoa { get; init; }
    public IReadOnlyList<decimal?> TransferenciaDeEntradaDoMes { get; set; } = [];
    public IReadOnlyList<decimal?> TransferenciaDeSaidaDoMes { get; set; } = [];
    public decimal TransferenciaDeEntradaDoAno { get; set; }
    public decimal TransferenciaDeSaidaDoAno { get; set; }
    /// <summary>O quanto sobra depois das transferências com a família.</summary>
    public IReadOnlyList<decimal?> SobraDepoisDoMes { get; set; } = [];
    public decimal SobraDepoisDoAno => SobraDoAno + TransferenciaDeEntradaDoAno - TransferenciaDeSaidaDoAno;
    public IReadOnlyList<decimal?> ContaSemTitularDoMes { get; set; } = [];
    public decimal ContaSemTitularDoAno { get; set; }
    /// <summary>Os nomes das contas sem titular com que a pessoa trocou transferências.</summary>
    public IReadOnlyList<string> ContasSemTitular { get; set; } = [];
    public bool TemContaSemTitular => ContasSemTitular.Count > 0;
}
