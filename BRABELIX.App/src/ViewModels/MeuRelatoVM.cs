namespace BRABELIX.App.ViewModels;

// Uma pergunta que o estudante já fez pela Ajuda, com o que voltou do suporte
public sealed record MeuRelatoVM(string Protocolo, string Categoria, string Status)
{
    // As respostas do suporte a este relato
    public IReadOnlyList<RespostaDoRelatoVM> Respostas { get; init; } = Array.Empty<RespostaDoRelatoVM>();

    // Quantas respostas o aluno ainda não abriu
    public int RespostasNovas { get; init; }

    public bool TemRespostas => Respostas.Count > 0;
    public bool TemRespostaNova => RespostasNovas > 0;

    // Sem resposta nova, o aviso fica vazio
    public string AvisoDeRespostaNova => RespostasNovas switch { > 1 => $"{RespostasNovas} respostas novas do suporte", 1 => "Resposta nova do suporte", _ => "" };

}
