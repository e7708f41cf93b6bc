using BRABELIX.App.Services;
using BRABELIX.Data.Domain;

namespace BRABELIX.App.ViewModels;

/// <summary>
/// Uma declaração no índice: o aggregate Declaracao mais o que a tela precisa ler de uma linha
/// sem recomputar leitura do domínio. Registro de igualdade por valor.
/// </summary>
public sealed record DeclaracaoLinha(Declaracao D, string UnidadeRotulo, int Apuracoes,
                                     long? PessoaId = null)
{
    /// <summary>
    /// These delegate to D, so value equality of the record also depends on how Declaracao
    /// compares.
    /// </summary>
    public long Id => D.Id;
    public int Ano => D.Ano;

    /// <summary>
    /// Estado relies on FoiEntregue; EntregueEm is formatted only on the delivered branch.
    /// </summary>
    public string Estado => D.FoiEntregue
        ? "entregue em " + Vocabulario.DataDoDominio.ParaTela(D.EntregueEm)
        : "em preparo no Espelho";

    public bool Entregue => D.FoiEntregue;

    /// <summary>rótulo em voz neutra, ano, de quem é a linha e quantas apurações ela reúne.</summary>
    public string Rotulo => $"{D.Ano} · {UnidadeRotulo} · {Estado} · {Plural.De(Apuracoes, "apuração", "apurações")}";
    /// <summary>
    /// Screen readers get the same text as the visible label, keeping both in step.
    /// </summary>
    public string NomeAcessivel => Rotulo;

    /// <summary>De quem é a linha.</summary>
    public string Declarante => UnidadeRotulo;

    public string ApuracoesFmt => Plural.De(Apuracoes, "apuração ligada", "apurações ligadas");

    /// <summary>Rota <c>tela.espelho-dirpf</c> com o exercício e a pessoa da linha;
    /// sem pessoa, a rota simples.</summary>
    public string RotaDoEspelho => PessoaId is { } pessoa
        ? RotaComCompetencia.Montar("tela.espelho-dirpf", D.Ano, 12, pessoa, true)
        : "tela.espelho-dirpf";
    /// <summary>Rota do ajuste anual simplificado
    /// (<c>tela.declaracao-daa</c>).</summary>
    public string RotaDaDaa => $"tela.declaracao-daa?decl={D.Id}";
    public string NomeDoEspelho
        => $"Abrir o espelho da declaração de {D.Ano} de {UnidadeRotulo}";
    public string NomeDaDaa
        => $"Abrir o ajuste anual (DAA) de {D.Ano} de {UnidadeRotulo}";
}

/// <summary>
/// Um membro da declaração no índice de declarações, com o papel que tem nela.
/// </summary>
public sealed record MembroLinha(DeclaracaoMembro M, string Nome)
{
    /// <summary>
    /// The label joins the name and the role with an em dash, for example "Ana — titular".
    /// </summary>
    public string Rotulo => Nome + " — " + M.PapelNaDeclaracao;
    public string NomeAcessivel => Rotulo;
}
