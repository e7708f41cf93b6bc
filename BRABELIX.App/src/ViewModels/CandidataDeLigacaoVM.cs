namespace BRABELIX.App.ViewModels;

/// <summary>Uma conta do Open Finance que pode ser a entrada que está sendo ligada, com o porquê.</summary>
public sealed class CandidataDeLigacaoVM
{
    public CandidataDeLigacaoVM(LinhaDoPainelVM linha, string rotulo)
    {
        Linha = linha;
        Rotulo = rotulo;
    }

    public LinhaDoPainelVM Linha { get; }
    public string Rotulo { get; }
    /// <summary>O número, o titular, o saldo de hoje e por que foi sugerida.</summary>
    public string Detalhe { get; init; } = "";
    /// <summary>A que se destaca das outras: vira a proposta.</summary>
    public bool Sugerida { get; set; }

    public override string ToString() => Rotulo;
}
