using System;
using System.Threading;
using System.Threading.Tasks;

using CommunityToolkit.Mvvm.ComponentModel;

namespace BRABELIX.App.Services;

/// <summary>
/// O relato do andamento de uma etapa da atualização: cada frase dita chega a quem assina.
/// </summary>
public sealed class RelatoDaEtapa
{
    /// <summary>Cada frase curta do andamento da etapa.</summary>
    public event Action<string>? Mudou;
    /// <summary>
    /// With no subscriber the phrase is discarded.
    /// </summary>
    public void Dizer(string frase) => Mudou?.Invoke(frase);
}

/// <param name="Respondeu">A etapa respondeu; falso quando ficou sem resposta.</param>
/// <param name="Voz">O texto do resultado da etapa.</param>
public sealed record ResultadoDaEtapa(bool Respondeu, string Voz)
{
    public static ResultadoDaEtapa Feita(string voz) => new(true, voz);
    public static ResultadoDaEtapa SemResposta(string voz) => new(false, voz);
}

/// <param name="Indice">O número da etapa na passada, de 1 ao <paramref name="Total"/>.</param>
public sealed record EtapaAtual(int Indice, int Total, string Nome)
{
    /// <summary>A contagem «4 de 8».</summary>
    public string Contagem => $"{Indice} de {Total}";

    /// <summary>O texto completo: a contagem e o nome; sem nome, só a contagem.</summary>
    public string Texto => Nome.Length == 0 ? Contagem : $"etapa {Indice} de {Total}: {Nome}";
}

/// <summary>Uma etapa da atualização: o nome que a lista mostra e o trabalho.</summary>
public sealed record EtapaDaAtualizacao(
    string Nome,
    Func<CancellationToken, Task<ResultadoDaEtapa>> Executar)
{
    /// <summary>O andamento que a etapa conta enquanto ainda trabalha.</summary>
    public RelatoDaEtapa? Relato { get; init; }
}

/// <summary>Uma linha da lista de etapas: o nome, se está ligada, o estado e a voz da etapa. Os
/// estados são «aguardando», «em curso», «feita», «sem resposta», «não feita» e «desligada».</summary>
public sealed class LinhaDaEtapaVM : ObservableObject
{
    public const string Aguardando = "aguardando";
    public const string EmCurso = "em curso";
    public const string Feita = "feita";
    public const string SemResposta = "sem resposta";
    public const string NaoFeita = "não feita";
    public const string Desligada = "desligada";

    public LinhaDaEtapaVM(string nome) => Nome = nome;
    public string Nome { get; }
    /// <summary>
    /// Every setter also raises Linha because it is derived from Ligada, Estado and Voz.
    /// </summary>
    public bool Ligada { get => _ligada; set { if (SetProperty(ref _ligada, value)) OnPropertyChanged(nameof(Linha)); } }
    public string Estado
    {
        get => _estado;
        set { if (SetProperty(ref _estado, value)) OnPropertyChanged(nameof(Linha)); }
    }
    public string Voz { get => _voz; set { if (SetProperty(ref _voz, value)) OnPropertyChanged(nameof(Linha)); } }
    /// <summary>
    /// A disabled line always shows "desligada" and ignores Estado and Voz; an empty Voz drops the
    /// trailing colon.
    /// </summary>
    public string Linha => Ligada
        ? (Voz.Length == 0 ? Nome + " — " + Estado : $"{Nome} — {Estado}: {Voz}")
        : Nome + " — desligada";
    private bool _ligada = true;
    private string _estado = Aguardando;
    private string _voz = "";
}
