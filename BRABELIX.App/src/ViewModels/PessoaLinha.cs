/*
 * Wraps one PessoaNaCasa as a table row and turns its person data into display strings and flags.
 * Tree level, the parent's name, dependent count and collapse state are set through init
 * properties when the row is built. Missing documents and birth dates show "—". CPF and CNPJ are
 * masked only when their digit count fits.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BRABELIX.App.Services;
using BRABELIX.Data.Services;
using BRABELIX.Vocabulario;

namespace BRABELIX.App.ViewModels;

/// <summary>Uma linha da tabela de pessoas.</summary>
public sealed record PessoaLinha(PessoaNaCasa P, long? VinculoAbertoId = null, string? Alerta = null)
{
    /// <summary>Nivel 0 = titular; acima de 0 = dependente desdobrado na arvore.</summary>
    public int Nivel { get; init; }

    public bool EhDependenteNaArvore => Nivel > 0;

    public string DependeDe { get; init; } = "";

    public bool TemDependeDe => DependeDe.Length > 0;

    public int Dependentes { get; init; }

    public bool TemDependentes => Dependentes > 0;

    public bool Recolhido { get; init; }

    /// <summary>
    /// Empty when there are no dependents; otherwise, for example, Dependentes 3 with Recolhido
    /// true gives "mostrar 3 dependentes".
    /// </summary>
    public string RotuloDosDependentes => TemDependentes
        ? (Recolhido ? "mostrar " : "ocultar ") + (Dependentes == 1 ? "1 dependente" : $"{Dependentes} dependentes")
        : "";

    public string AlertaDependencia => Alerta ?? "";

    public bool TemAlerta => !string.IsNullOrWhiteSpace(Alerta);

    public string Nome => P.Pessoa.Nome;

    public string CpfFmt => !string.IsNullOrWhiteSpace(P.Pessoa.Cpf) ? Formatar(P.Pessoa.Cpf) : "—";

    public bool EhJuridica => P.Pessoa.EhJuridica;

    public string NaturezaTxt => EhJuridica ? "Pessoa jurídica" : "Pessoa física";

    public string DocumentoFmt => !string.IsNullOrWhiteSpace(P.Pessoa.Documento) ? Formatar(P.Pessoa.Documento) : "—";

    /// <summary>
    /// Exact string comparisons, so any state other than "ativa" or "visivel" counts as inactive or
    /// hidden.
    /// </summary>
    public bool Ativa => P.Pessoa.EstadoCiclo == "ativa";

    public bool Visivel => P.Pessoa.Visibilidade == "visivel";

    /// <summary>
    /// The " · " separator appears only when both flags are false, so an inactive hidden person
    /// shows "inativa · oculta" and an active visible one shows "".
    /// </summary>
    public string EstadoTxt =>
        (Ativa ? "" : "inativa") + (Ativa || Visivel ? "" : " · ") + (Visivel ? "" : "oculta");

    public bool TemEstado => EstadoTxt.Length > 0;

    public string NascimentoFmt => !string.IsNullOrWhiteSpace(P.Pessoa.DataNascimento)
        ? DataDoDominio.ParaTela(P.Pessoa.DataNascimento)
        : "—";

    public string NomeAcessivel => EhJuridica
        ? Nome + " · pessoa juridica · CNPJ " + DocumentoFmt
        : $"{Nome} · CPF {CpfFmt} · nascimento {NascimentoFmt}";

    public string SituacaoDeclaratoria => P.TemUnidade
        ? P.UnidadeRotulo + " · " + DeclaracoesDosAnos(P.Declaracoes, P.Anos)
        : "não declara (fora de «Quem declara»)";

    /// <summary>
    /// Zero or negative counts take the first branch. When years are given they replace the count,
    /// so [2022, 2023, 2024] gives "declarações de 2022, 2023 e 2024".
    /// </summary>
    public static string DeclaracoesDosAnos(int quantas, IReadOnlyList<int>? anos)
    {
        if (quantas <= 0)
            return "nenhuma declaração ainda";
        if (anos == null || anos.Count <= 0)
            return Plural.De(quantas, "declaração anual", "declarações anuais");
        var rotulos = anos.Select(a => a.ToString(CultureInfo.InvariantCulture)).ToList();
        if (rotulos.Count == 1)
            return "declaração de " + rotulos[0];
        return "declarações de " + string.Join(", ", rotulos.Take(rotulos.Count - 1)) + " e " + rotulos[^1];
    }

    public bool SemUnidade => !P.TemUnidade;

    public bool EhDependenteSemDeclarar { get; init; }

    /// <summary>
    /// A row without a unit counts as pending only if it is not flagged as a dependent who does not
    /// declare.
    /// </summary>
    public bool SemUnidadePendente => SemUnidade && !EhDependenteSemDeclarar;

    public string HistoricoDaDependencia { get; init; } = "";

    public bool TemHistoricoDaDependencia => HistoricoDaDependencia.Length > 0;

    /// <summary>
    /// Keeps only ASCII digits: 11 digits get the CPF mask, so "12345678901" becomes
    /// "123.456.789-01", and 14 get the CNPJ mask. Any other length returns the input unchanged.
    /// </summary>
    private static string Formatar(string texto)
    {
        var digitos = new string(texto.Where(char.IsAsciiDigit).ToArray());
        return digitos.Length switch
        {
            11 => $"{digitos.Substring(0, 3)}.{digitos.Substring(3, 3)}.{digitos.Substring(6, 3)}-{digitos.Substring(9)}",
            14 => $"{digitos.Substring(0, 2)}.{digitos.Substring(2, 3)}.{digitos.Substring(5, 3)}/{digitos.Substring(8, 4)}-{digitos.Substring(12)}",
            _ => texto,
        };
    }
}
