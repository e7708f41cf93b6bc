namespace BRABELIX.App.ViewModels;

/// <summary>Uma seção fixa da tela "Meu processamento".</summary>
public sealed record SecaoDoPainelVM(string Titulo, IReadOnlyList<LinhaDoPainelVM> Linhas)
{
    /// <summary>Aplicações desta seção que entram pelo registro em aplicação, específico (uma de cada vez).</summary>
    public int ParaRegistrar => Linhas.Count(l => l.Investimento is { PodeRegistrar: true }
                                                  && l.Acao == "Registrar aplicação" && !l.Ignorada);

    /// <summary>Há mais de uma para registrar — o botão "Registrar todas" só faz algo nesse caso.</summary>
    public bool TemParaRegistrar => ParaRegistrar > 1;

    /// <summary>Ao menos uma para registrar — o botão some se não há nada a fazer.</summary>
    public bool TemAlgumParaRegistrar => ParaRegistrar > 0;

    /// <summary>O número vai no texto do botão, para o usuário ver a amplitude do clique antes de apertar.</summary>
    public string RotuloRegistrarTodas => $"Registrar todas ({ParaRegistrar})";

    /// <summary>Linhas desta seção que casam com uma aplicação da declaração e cuja ação seria ligar — a
    /// amplitude do "Ligar todos à declaração".</summary>
    public int ParaLigarADeclaracao => Linhas.Count(l => l.Investimento is { CandidataDec: not null }
                                                          && l.Acao == "Ligar à aplicação da declaração"
                                                          && !l.Ignorada);

    /// <summary>Há mais de uma para ligar — o botão só faz algo nesse caso.</summary>
    public bool TemParaLigarADeclaracao => ParaLigarADeclaracao > 1;

    /// <summary>O número vai no texto do botão, para o usuário ver a amplitude do clique antes de apertar.</summary>
    public string RotuloLigarTodosADeclaracao => $"Ligar todos à declaração ({ParaLigarADeclaracao})";
}
