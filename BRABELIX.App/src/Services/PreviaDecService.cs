namespace BRABELIX.App.Services;

/// <summary>Prévia da importação: a declaração lida, o arquivo, o hash e os itens a conferir.</summary>
public sealed record PreviaDec(
    BRABELIX.Import.Dec.DeclaracaoDec Declaracao, string ArquivoNome, string Hash, IReadOnlyList<ItemDec> Itens);

/// <summary>Resultado da execução da prévia.</summary>
public sealed record ResultadoDec(
    int Pessoas, int Contas, int Aplicacoes, int RendaVariavel,
    int Bens, int Previdencias, int ForaOuDesmarcados,
    int Criptos = 0,
    string PrejuizoDeAbertura = "", int Exteriores = 0, int Empresas = 0,
    int Dividas = 0, int ContasNoExterior = 0, string FraseDasDividas = "",
    int EmprestimosConcedidos = 0, string FraseDoExterior = "", int OutrosCreditos = 0,
    int PorCodigo = 0);
