using Dapper;
using Microsoft.Data.Sqlite;

namespace BRABELIX.Data.Services;

/// <summary>Onde o dinheiro veio e para onde foi, em colunas paralelas, num intervalo de datas.</summary>
public sealed record FluxoDoDinheiro(
    string De,
    string Ate,
    IReadOnlyList<NoDoFluxo> Entradas,
    IReadOnlyList<NoDoFluxo> Saidas,
    decimal Total,
    decimal Receita,
    decimal Despesa,
    decimal EntradaSemCategoria)
{
    /// <summary>
    /// Only a positive total counts as data; a zero or negative total hides the flow as empty.
    /// </summary>
    public bool TemDado => Total > 0m;
    /// <summary>
    /// Can go negative when spending exceeds income, e.g. 3000 in and 3500 out gives -500.
    /// </summary>
    public decimal Sobra => Receita - Despesa;

    /// <summary>Caixa que entrou antes de "De": o inicial que abre o fluxo.</summary>
    public decimal SaldoInicial { get; init; }

    /// <summary>
    /// Any nonzero balance shows, including a negative one; exactly zero hides it.
    /// </summary>
    public bool TemSaldoInicial => SaldoInicial != 0m;

    /// <summary>Valor de contrapartida vindo da planilha.</summary>
    public decimal ContrapartidaDaPlanilha { get; init; }
}

/// <summary>Um retângulo da barra: o valor que cabe e, quando abre, as categorias dentro dele.</summary>
public sealed record NoDoFluxo(string Nome, decimal Valor, TipoDoNoDoFluxo Tipo, IReadOnlyList<GastoDaCategoria> Categorias)
{
    /// <summary>Abre-se o nó que tem o que rachar. Categoria única não abre: seria girar em falso.</summary>
    public bool Abre => Categorias.Count > 1;
}
