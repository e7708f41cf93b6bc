using BRABELIX.Data.Domain;
using BRABELIX.Data.Repositories;
using BRABELIX.Motores;

namespace BRABELIX.App.Services;

public sealed partial class EspelhoDirpfService
{
    // O contexto que as linhas do exterior e da renda variável consultam (EspelhoDirpfService.Auxiliares):
    // o serviço, o ano e o corte, as operações de renda variável e as deduções já carregadas.
    private sealed partial class bnr
    {
        internal EspelhoDirpfService shw = null!;
        internal int ano;
        internal string corte = "";
        internal OperacaoRepository opsRv = null!;
        internal readonly Dictionary<long, Dictionary<long, DeducaoExterior>> deducoes = new();
    }

    /// <summary>
    /// O saldo devedor do contrato no corte, pelo que estava pago até ele: a parcela paga depois do
    /// corte conta como em aberto. Sem taxa legível, o cálculo recusa (InvalidOperationException).
    /// </summary>
    private decimal SaldoDevedorEm(ContratoFinanciamento contrato, IReadOnlyList<Parcela> parcelas, string corteIso)
    {
        var ateOCorte = parcelas
            .Select(p => p.Pago && string.CompareOrdinal(p.DataPagamento ?? "", corteIso) > 0 ? p with { Pago = false } : p)
            .ToList();
        return new BRABELIX.Data.Services.FinanciamentoService(_conn).SaldoDevedorRestante(contrato, ateOCorte, corteIso);
    }

    // Os valores gravados como texto invariante («1234.56»); texto nulo, vazio ou ilegível vale 0.
    private static decimal ValorDoTexto(string? texto) =>
        decimal.TryParse(texto, System.Globalization.NumberStyles.Number | System.Globalization.NumberStyles.AllowExponent,
            System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : 0m;
    private static decimal ValorOuZero(string? texto) => ValorDoTexto(texto);
    private static decimal ParsearValorDb(string? texto) => ValorDoTexto(texto);
    private static decimal ValorRecebimentoPj(string? texto) => ValorDoTexto(texto);

    /// <summary>Um recebimento de pessoa jurídica é uma entrada: o valor lançado é positivo.</summary>
    private static bool EhPj(string valorTexto) => ValorDoTexto(valorTexto) > 0m;
}
