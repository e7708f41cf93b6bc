namespace BRABELIX.App.ViewModels;

/// <summary>
/// Uma opção de destino do investimento, mostrada numa lista.
/// </summary>
public sealed record DestinoDoInvestimento(
    string Rotulo,
    long? AplicacaoId,
    bool DaDeclaracao = false,
    bool Registrar = false,
    bool NaoTrazer = false)
{
    /// <summary>
    /// Every option starts enabled unless an initializer sets this to false.
    /// </summary>
    public bool Habilitada { get; init; } = true;

    public string? Nota { get; init; }

    /// <summary>
    /// A null note and an empty note both count as no note, so the view can hide the note area in
    /// either case.
    /// </summary>
    public bool TemNota => !string.IsNullOrEmpty(Nota);

    public long? ContaId { get; init; }

    public bool PelaTabela { get; init; }

    public long? ExteriorId { get; init; }

    public bool NoExterior { get; init; }

    /// <summary>
    /// List controls that show an item's text display the label rather than the record's generated
    /// member dump.
    /// </summary>
    public override string ToString() => Rotulo;
}

/// <summary>
/// O que a tela precisa para perguntar o destino do investimento: as opções,
/// a sugerida, o porquê, a pergunta e o dinheiro de onde saiu.
/// </summary>
public sealed record MontagemDoInvestimento(
    IReadOnlyList<DestinoDoInvestimento> Opcoes,
    DestinoDoInvestimento? Sugerida,
    string PorQue,
    string Pergunta,
    string ContaDoRegistro,
    string Detalhe,
    IReadOnlyList<DestinoDoInvestimento> Dinheiro,
    DestinoDoInvestimento? DinheiroSugerido,
    bool NoExterior = false);
