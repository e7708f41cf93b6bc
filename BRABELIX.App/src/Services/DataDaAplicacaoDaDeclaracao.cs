using Dapper;
using BRABELIX.Data.Domain;
using BRABELIX.Data.Repositories;
using Microsoft.Data.Sqlite;

namespace BRABELIX.App.Services;

/// <summary>
/// A data da aplicação e a tabela regressiva do IR (Lei 11.033/2004, art. 1º: a alíquota desce com o
/// tempo de permanência, quebrada nos 180, 360 e 720 dias — 22,5%, 20%, 17,5%, 15%).
/// </summary>
public static class DataDaAplicacaoDaDeclaracao
{
    /// <summary>Prefixo da preferência que guarda a data confirmada de cada aplicação: <c>`aplicacao.data_confirmada.{Id}`</c>.</summary>
    public const string Prefixo = "aplicacao.data_confirmada.";

    /// <summary>A regra da tabela, para a tela de confirmar a data.</summary>
    public const string TabelaRegressiva =
        "A tabela regressiva do imposto de renda conta os dias desde a data da aplicação: 22,5% até 180 dias, 20% até 360, 17,5% até 720 e 15% depois disso (Lei 11.033/2004, art. 1º).";

    /// <summary>
    /// A data de uma aplicação vinda da declaração: a data do bem, quando válida e não posterior à
    /// abertura; senão, a data da abertura.
    /// </summary>
    public static string DaDeclaracao(string? dataDoBemIso, string aberturaIso)
    {
        // A data da declaração só vale se for data mesmo (dez caracteres e válida).
        var fonte = dataDoBemIso is { Length: 10 } s && DataCalendario.EhValida(s) ? s : null;
        // Ordinal comparison works as date order only because both values are ISO yyyy-MM-dd. A
        // date after the opening, or an invalid one, falls back to the opening. For example,
        // "2023-05-10" against "2023-12-31" keeps 2023-05-10.
        return fonte is not null && string.CompareOrdinal(fonte, aberturaIso) <= 0 ? fonte : aberturaIso;
    }

    /// <summary>
    /// <c>true</c> quando a aplicação é de <c>rf</c>/<c>fundo</c>, veio da importação da declaração e
    /// ninguém confirmou a data.
    /// </summary>
    public static bool PrecisaConfirmar(SqliteConnection c, AplicacaoFinanceira a)
    {
        // Aplicação é de rf/fundo com origem do dirpf.
        var eDoDirpf = (a.Classe == "rf" || a.Classe == "fundo")
                       && a.OrigemId is { } o
                       && c.ExecuteScalar<string?>("SELECT tipo FROM origem_import WHERE id=@o", new { o }) == "dirpf";
        // Only rf and fundo investments whose origin row has type "dirpf" are ever asked about. A
        // null OrigemId or any other class never needs confirming.
        if (!eDoDirpf) return false;

        // The preference key uses the invariant culture so the id is written the same way
        // everywhere, for example "aplicacao.data_confirmada.42". Any stored value, even one equal
        // to the current date, counts as confirmed.
        return new PreferenciaRepository(c).Obter(Prefixo + a.Id.ToString(System.Globalization.CultureInfo.InvariantCulture)) is null;
    }

    /// <summary>A frase da tela.</summary>
    public static string Frase(AplicacaoFinanceira a)
    {
        var data = Vocabulario.DataDoDominio.ParaTela(a.DataAplicacao);
        // A date ending in 12-31 is read as the balance date standing in for a missing one, so the
        // wording says the declaration gave no date.
        var veio = a.DataAplicacao.EndsWith("-12-31", StringComparison.Ordinal)
            ? $"A declaração não traz a data desta aplicação: ela começou em {data}, o dia do saldo. "
            : $"A data desta aplicação veio da declaração: {data}. ";
        return veio + "Confirme-a ou informe a data original. " + TabelaRegressiva;
    }

    /// <summary>Grava a data confirmada. Data inválida ou depois de hoje é recusada antes de gravar.</summary>
    public static string Confirmar(SqliteConnection c, long aplicacaoId, string dataIso, string hojeIso)
    {
        // Data inválida recusada de ponta a ponta.
        if (!DataCalendario.EhValida(dataIso))
            throw new InvalidOperationException("Data inválida: use dd/mm/aaaa. Nada foi alterado.");

        // Data depois de hoje recusada.
        if (string.CompareOrdinal(dataIso, hojeIso) > 0)
            throw new InvalidOperationException(
                "A data da aplicação não pode ser depois de hoje. Nada foi alterado.");

        // The validity and future-date checks run before this lookup, so a bad date is refused
        // even when the investment no longer exists.
        var a = new AplicacaoFinanceiraRepository(c).Obter(aplicacaoId)
                ?? throw new InvalidOperationException("Esta aplicação não está mais na base.");

        // Troca a data e grava a preferência.
        var anterior = a.DataAplicacao;
        // The date update and the preference write are not wrapped in a transaction here. If the
        // second write fails, the first stays applied unless the caller's connection is inside
        // one.
        c.Execute("UPDATE aplicacao_financeira SET data_aplicacao=@dataIso WHERE id=@aplicacaoId", new { dataIso, aplicacaoId });
        new PreferenciaRepository(c).Definir(Prefixo + aplicacaoId.ToString(System.Globalization.CultureInfo.InvariantCulture), dataIso);

        var br = Vocabulario.DataDoDominio.ParaTela(dataIso);
        // If the old and new dates are equal, this is reported as a confirmation, otherwise as a
        // correction from the old date to the new one.
        return anterior == dataIso
            ? $"Data da aplicação «{a.Nome}» confirmada: {br}. A tabela regressiva conta os dias desde ela."
            : $"Data da aplicação «{a.Nome}» corrigida de {Vocabulario.DataDoDominio.ParaTela(anterior)} para {br}. A tabela regressiva conta os dias desde ela.";
    }
}
