namespace BRABELIX.App.Services;

/// <summary>A que lado do plano de categorias um código pertence: pessoa física, pessoa jurídica ou ambos.</summary>
public enum LadoDaCategoria { Ambos, PessoaFisica, PessoaJuridica }
