using System;
using BRABELIX.App.Services;

namespace BRABELIX.App.ViewModels;

/// <summary>
/// Uma linha da lista vertical de categorias.
/// </summary>
/// <param name="Id">O <c>id</c> da categoria; abaixo de zero, uma linha que não é categoria.</param>
/// <param name="Rotulo">O caminho da categoria, completo (<c>Casa/Aluguel</c>) — é o que se vê.</param>
/// <param name="Codigo">O código contábil da categoria, quando ela o tem.</param>
/// <param name="Tratamento">
/// O tratamento fiscal (<c>dedutivel</c>, <c>isento</c>…), quando a categoria o tem — é o que diz
/// se a categoria serve à declaração.
/// </param>
/// <param name="Natureza">
/// Receita ou despesa, quando a categoria o diz.
/// </param>
public sealed record CategoriaDaLista(long Id, string Rotulo, string? Codigo = null,
                                      string? Tratamento = null, string? Natureza = null)
    : IOpcaoDeCategoria
{
    /// <summary>
    /// Only a positive Id yields a category id. Zero counts neither as a category id nor as a
    /// non-category line, so a row with Id 0 offers no id to the picker and still reports
    /// NaoECategoria as false.
    /// </summary>
    long? IOpcaoDeCategoria.IdDaCategoria => Id > 0 ? Id : null;
    /// <summary>
    /// Negative Ids mark list rows that are not categories. Zero is excluded here too, so it falls
    /// between this test and the one above.
    /// </summary>
    public bool NaoECategoria => Id < 0;
    string IOpcaoDeCategoria.TextoDaOpcao => Rotulo;
    /// <summary>
    /// Every row sits at level zero, because the label already carries the full path (Casa/Aluguel)
    /// instead of relying on indentation. Every row, including the negative-Id ones, is also
    /// selectable.
    /// </summary>
    int IOpcaoDeCategoria.NivelDaOpcao => 0;
    bool IOpcaoDeCategoria.Selecionavel => true;

    /// <summary>
    /// Se a categoria carrega um tratamento fiscal — entra na declaração. By default, its own
    /// treatment says so; the import list sets it from the treatment the category inherits.
    /// </summary>
    public bool Fiscal { get; init; } = !string.IsNullOrEmpty(Tratamento);

    /// <summary>O que o seletor mostra.</summary>
    public override string ToString() => Rotulo;
}

/// <summary>
/// Uma conta cadastrada. Leve: traz o que o seletor mostra e basta guardar.
/// </summary>
/// <param name="Id">O <c>id</c> da conta.</param>
/// <param name="Nome">O apelido da conta.</param>
/// <param name="Tipo">O tipo de conta — <c>corrente</c>, <c>poupanca</c>…</param>
/// <param name="Pessoa">De quem a conta é.</param>
public sealed record ContaDoApp(long Id, string Nome, string Tipo, string Pessoa)
{
    /// <summary>Se a conta é um cartão de crédito.</summary>
    public bool EhCartao => Tipo == "cartao";

    /// <summary>O tipo, escrito para quem lê.</summary>
    public string TipoLegivel => Tipo switch
    {
        "corrente"     => "conta corrente",
        "poupanca"     => "poupança",
        "cartao"       => "cartão de crédito",
        "corretora"    => "corretora",
        "investimento" => "investimento",
        "exterior"     => "exterior",
        "dinheiro"     => "dinheiro",
        _              => "outra",
    };

    /// <summary>O seletor lista a conta como <c>Nome · tipo-legível · pessoa</c>.</summary>
    public string Rotulo =>
        Nome
        + (Nome.Contains(TipoLegivel, StringComparison.CurrentCultureIgnoreCase) ? "" : " · " + TipoLegivel)
        + (string.IsNullOrWhiteSpace(Pessoa) ? "" : " · " + Pessoa);

    /// <summary>A linha curta — o nome e quem é o dono, sem o tipo da conta.</summary>
    public string NomeEPessoa => string.IsNullOrWhiteSpace(Pessoa) ? Nome : Nome + " · " + Pessoa;

    /// <summary>O que o seletor mostra.</summary>
    public override string ToString() => Rotulo;
}
