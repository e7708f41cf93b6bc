namespace BRABELIX.App.ViewModels;

/// <summary>Uma pessoa na lista de escolha: o id e o nome.</summary>
public sealed record PessoaParaEscolha(long Id, string Nome);
