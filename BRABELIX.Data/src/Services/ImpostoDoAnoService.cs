using System.Globalization;
using BRABELIX.Data.Repositories;
using Microsoft.Data.Sqlite;

namespace BRABELIX.Data.Services;

/// <summary>Resumo dos DARFs de um ano de competência: o que foi pago, o que segue pendente e quantos documentos houve.</summary>
public sealed record ImpostoDoAno(int Ano, decimal Pago, decimal Pendente, int Documentos)
{
    /// <summary>Total = pago + pendente.</summary>
    public decimal Total => Pago + Pendente;
    public bool Tem => Documentos > 0;
}

public sealed class ImpostoDoAnoService
{
    private readonly DarfRepository _darf;
    public ImpostoDoAnoService(SqliteConnection conn) { _darf = new DarfRepository(conn); }

    /// <summary>Soma os DARFs cuja competência cai no ano pedido.</summary>
    public ImpostoDoAno Do(int ano)
    {
        // prefixo "YYYY-" a partir do número do ano (4 dígitos, padding pro caso de ano baixo)
        var prefixo = ano.ToString("D4", CultureInfo.InvariantCulture) + "-";
        decimal pago = 0, pendente = 0;
        int docs = 0;

        foreach (var d in _darf.Listar())
        {
            if (!d.Competencia.StartsWith(prefixo, StringComparison.Ordinal)) continue;
            // Counted before the skips below, so a below-minimum DARF already added to another
            // still counts as a document.
            docs++;

            // pago parcial soma o que veio; o saldo aberto segue pendente
            var quitado = d.Status is "pago" or "pago_parcial" ? d.ValorPago ?? 0 : 0;
            pago += quitado;

            // abaixo do mínimo que já foi somado a outro DARF não conta como pendente
            if (d.Status == "abaixo_minimo" && d.SomadoEm is not null) continue;
            // Only "pago" adds nothing here. Any other status leaves the unpaid rest pending,
            // floored at zero so overpayment never lowers the total. Example: 500 due with 200
            // paid partially leaves 300.
            if (d.Status != "pago") pendente += Math.Max(0, d.TotalARecolher - quitado);
        }
        return new ImpostoDoAno(ano, pago, pendente, docs);
    }
}
