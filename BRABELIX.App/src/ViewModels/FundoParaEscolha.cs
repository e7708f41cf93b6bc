namespace BRABELIX.App.ViewModels;

/// <summary>Um fundo do apoio, pronto para escolher na janela do aporte.</summary>
public sealed record FundoParaEscolha(string Cnpj, string Subclasse, string Nome,
                                      string? SubclasseNome, bool EhSerieAntiga)
{
    /// <summary>
    /// With an empty Subclasse the label adds a note only for the old series; otherwise it uses the
    /// subclass name, or "subclasse" plus its code when there is no name.
    /// </summary>
    public string Rotulo =>
        $"{Nome}{(Subclasse == "" ? (EhSerieAntiga ? " — série até 11/2023 (sem subclasse)" : "") : " — " + (SubclasseNome ?? $"subclasse {Subclasse}"))} · {Cnpj}";

    /// <summary>
    /// ToString returns Rotulo so a picker that lists the object directly shows the label.
    /// </summary>
    public override string ToString() => Rotulo;
}
