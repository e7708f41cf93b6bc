/*
 * Wraps one company's panel data and exposes display strings formatted as Brazilian currency, plus
 * flags for the sign of the month's result.
 */
using System.Globalization;
using BRABELIX.App.Services;

namespace BRABELIX.App.ViewModels;

/// <summary>
/// Cartão da empresa do usuário na tela inicial, contrato inteiro.
/// </summary>
public sealed record EmpresaDoPainelVM(EmpresaNoPainel E)
{
    private static readonly CultureInfo Br = new("pt-BR");

    public string Nome => E.Nome;
    public string CaixaFmt => E.Caixa.ToString("C2", Br);
    public string ContasFmt => E.Contas == 0 ? "nenhuma conta da empresa cadastrada" : Plural.De(E.Contas, "conta", "contas");
    public string EntradasFmt => E.Mes.Entradas.ToString("C2", Br);
    public string SaidasFmt => E.Mes.Saidas.ToString("C2", Br);
    /// <summary>
    /// The sign is written out because the absolute value drops it: −1234.5 becomes "− R$
    /// 1.234,50", and zero shows "+ R$ 0,00" with both flags false.
    /// </summary>
    public string ResultadoFmt => (E.Mes.Resultado < 0 ? "− " : "+ ") + Math.Abs(E.Mes.Resultado).ToString("C2", Br);
    public bool Negativo => E.Mes.Resultado < 0;
    public bool Positivo => E.Mes.Resultado > 0;
}
