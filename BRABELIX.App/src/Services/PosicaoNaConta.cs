using System.Globalization;

namespace BRABELIX.App.Services;

/// <summary>Uma posição no espelho da declaração: o que está na conta, a quantidade e o valor na data.</summary>
public sealed record PosicaoNaConta(
    long ContaId, long AtivoId, string Ticker, string ClasseDoCadastro,
    decimal Quantidade, decimal ValorBrl)
{
    static readonly CultureInfo Br = new("pt-BR");

    /// <summary>O grupo onde ela cai na declaração ("Ações", "FIIs", "ETFs", "BDRs" ou "Outros").</summary>
    public string Classe => ClassesDaRendaVariavel.DaB3(ClasseDoCadastro);

    /// <summary>
    /// Shows up to eight decimal places and drops trailing zeros, with pt-BR separators, so 1234.5
    /// becomes "1.234,5" and 10 becomes "10".
    /// </summary>
    public string QuantidadeFmt => Quantidade.ToString("#,##0.########", Br);
    /// <summary>
    /// The singular is used only when the quantity is exactly 1; 0.5 or 0 read "unidades".
    /// </summary>
    public string NomeNaArvore => $"{Ticker} · {QuantidadeFmt} {(Quantidade == 1m ? "unidade" : "unidades")}";
    public string ValorNaArvore => ValorBrl.ToString("N2", Br);
    public string RotuloComSaldo => $"{NomeNaArvore} — {ValorNaArvore}";
}
