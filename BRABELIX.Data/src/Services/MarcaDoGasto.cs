namespace BRABELIX.Data.Services;

/// <summary>A marca da categoria de despesa pela natureza do orçamento: fixa (essencial, compromisso) ou variável (lazer).</summary>
public enum MarcaDoGasto { SemMarca, Fixa, Variavel }
