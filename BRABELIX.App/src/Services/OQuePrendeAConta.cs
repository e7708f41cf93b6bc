using CommunityToolkit.Mvvm.ComponentModel;
using BRABELIX.Data;

namespace BRABELIX.App.Services;

/// O que segura a conta na sua casa.
///
/// Uma conta cadastrada aqui carrega coisas que o usuário guardou ao redor dela: lançamentos e
/// compromissos da agenda. Apagar a conta sem avisar leva tudo isso junto.
///
/// `Exemplos` são títulos de lançamentos, para a tela dizer do quê se trata; o total diz o tamanho.
///
/// `Impedimento` é diferente de `Livre`: pode não haver lançamento, e mesmo assim a conta não poder sair.
public sealed record OQuePrendeAConta(
    int     Lancamentos,
    int     Compromissos,
    IReadOnlyList<string> Exemplos,
    string? Impedimento)
{
    /// Pode sair como se nunca tivesse existido — sem nada para perguntar.
    public bool Livre => Lancamentos == 0 && Compromissos == 0;

    /// O caminho normal: há o que levar junto, e nada impede.
    public bool PodeExcluirJunto => !Livre && Impedimento is null;

    /// O que ela ainda lembra, em português de gente — sem precisar saber que isto veio de duas tabelas.
    public string Falta
    {
        // Lançamentos come first with the examples in parentheses, e.g. "2 lançamentos (Aluguel;
        // Luz) e 1 compromisso da agenda"; empty when both counts are zero.
        get
        {
            var partes = new List<string>();
            if (Lancamentos > 0)
                partes.Add(Plural.De(Lancamentos, "lançamento", "lançamentos") +
                           (Exemplos.Count > 0 ? $" ({string.Join("; ", Exemplos)})" : ""));
            if (Compromissos > 0)
                partes.Add(Plural.De(Compromissos, "compromisso da agenda", "compromissos da agenda"));
            return string.Join(" e ", partes);
        }
    }

    /// <summary>
    /// Agrees with the combined total: exactly one item gives "falta", zero or more than one give
    /// "faltam".
    /// </summary>
    public string Verbo => Lancamentos + Compromissos == 1 ? "falta" : "faltam";
}
