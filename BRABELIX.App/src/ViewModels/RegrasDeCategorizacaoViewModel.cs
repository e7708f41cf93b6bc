/*
 * Wraps categorization rules and their optional previews in records whose properties build display
 * text, all numbers formatted in pt-BR. Picker options are declared as well: categories exposed
 * through IOpcaoDeCategoria, and generic options that can carry an account.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Globalization;
using BRABELIX.App.Services;
using BRABELIX.Data;
using BRABELIX.Data.Services;

namespace BRABELIX.App.ViewModels;

/// <summary>
/// Uma regra de categorização com a prévia opcional do que ela pegaria na base.
/// </summary>
public sealed record RegraDeCategoriaVM(RegraDeCategoria Regra, PreviaDaRegra? Previa)
{
    private static readonly CultureInfo Br = new("pt-BR");

    public long Id => Regra.Id;

    public string Chave => Regra.Chave;

    public long CategoriaId => Regra.CategoriaId;

    public string Categoria => Regra.Categoria;

    public int Vezes => Regra.Vezes;

    /// <summary>Instante como o banco guarda.</summary>
    public string AtualizadoEm => Regra.AtualizadoEm;

    public string VezesFmt => Vezes == 1 ? "1 vez" : $"{Vezes} vezes";

    /// <summary>
    /// Stamps shorter than 10 characters show nothing; longer ones go to CarimboLocal.Data.
    /// </summary>
    public string QuandoFmt => AtualizadoEm.Length >= 10 ? CarimboLocal.Data(AtualizadoEm) : "";

    public string CondicaoFmt
    {
        get
        {
            // Any operator code other than "comeca" or "contem", null included, falls to the
            // exact-match wording.
            var partes = new List<string> { Regra.Operador switch
            {
                "comeca" => "descrição começa com",
                "contem" => "descrição contém",
                _ => "descrição é",
            } };
            if (Regra.ContaId is not null) partes.Add($"conta «{Regra.Conta}»");
            // The value clause appears only when both bounds are set; with ValorIgual only the
            // minimum is shown, so 1234.5 becomes "valor de 1.234,50".
            if (Regra.ValorMin is { } vmin && Regra.ValorMax is { } vmax)
                partes.Add(Regra.ValorIgual
                    ? $"valor de {vmin.ToString("N2", Br)}"
                    : $"valor entre {vmin.ToString("N2", Br)} e {vmax.ToString("N2", Br)}");
            // Example: operator "contem" with an account gives "descrição contém e conta «X» ·
            // especificidade" followed by Pontos.
            return $"{string.Join(" e ", partes)} · especificidade {Regra.Pontos}";
        }
    }

    /// <summary>
    /// Null entries are filtered out, so a rule with neither name nor tag yields an empty string,
    /// which TemAcoes reads as false.
    /// </summary>
    public string AcoesFmt => string.Join(" · ",
        new[]
        {
            Regra.Nome is { } n ? $"nome «{n}»" : null,
            Regra.Etiqueta is { } e ? $"etiqueta «{e}»" : null,
        }.Where(x => x is not null));

    public bool TemAcoes => AcoesFmt.Length > 0;

    /// <summary>
    /// Empty when there is no preview, and NomeAcessivel relies on that to drop its "pegaria"
    /// suffix.
    /// </summary>
    public string PegariaFmt => Previa is { } p ? Plural.De(p.SemCategoria, "sem categoria", "sem categoria") : "";

    public string PegariaDica => Previa is { } p
        ? $"Casa com {Plural.De(p.Casa, "lançamento", "lançamentos")} da base. " +
          $"{Plural.De(p.SemCategoria, "deles está sem categoria e receberia", "deles estão sem categoria e receberiam")} " +
          "esta regra no «Aplicar às linhas sem categoria»."
        : "";

    public string NomeAcessivel => $"{Chave} → {Categoria} · {CondicaoFmt} · {VezesFmt}"
                                    + (PegariaFmt.Length > 0 ? $" · pegaria {PegariaFmt}" : "");
}

/// <summary>
/// Uma categoria do plano de contas pronta para o seletor da dialog que troca a categoria de
/// uma regra.
/// </summary>
public sealed record CategoriaParaRegra(long Id, string Rotulo) : IOpcaoDeCategoria
{
    long? IOpcaoDeCategoria.IdDaCategoria => Id;

    string IOpcaoDeCategoria.TextoDaOpcao => Rotulo;

    /// <summary>
    /// Each category sits at level zero and is selectable, so the picker shows a flat list.
    /// </summary>
    int IOpcaoDeCategoria.NivelDaOpcao => 0;

    bool IOpcaoDeCategoria.Selecionavel => true;

    /// <summary>
    /// Controls that display the item directly show the label.
    /// </summary>
    public override string ToString() => Rotulo;
}

/// <summary>Uma opção de seletor da regra, com a conta quando houver.</summary>
public sealed record OpcaoDaRegra(string Codigo, string Rotulo, long? ContaId = null)
{
    public override string ToString() => Rotulo;
}
