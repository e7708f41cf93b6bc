using Dapper;

using BRABELIX.Data.Domain;
using BRABELIX.Data.Repositories;

using Microsoft.Data.Sqlite;

namespace BRABELIX.Data.Services;

/// <summary>O que o mês pede para cada R$ recebido ter destino (inc. 285, alínea c da 284).</summary>
/// <remarks>
/// Este serviço não recalcula o Orçamento nem o Gerencial — ele <b>junta os totais</b> do mês:
/// <b>R$ X que recebi &minus; R$ Y destinados = R$ Z por dar destino.</b> O destinado soma os tetos do
/// Orçamento, os aportes previstos e o que as metas pedem no mês.
/// </remarks>
public sealed class FaltaDarDestinoService
{
    private readonly SqliteConnection _c;
    private readonly string _hojeIso;

    /// <summary>Prefixo da chave de preferência que liga um grupo de aporte a uma meta.</summary>
    public const string PrefixoDoAporteDaMeta = "meta.aporte.";

    public FaltaDarDestinoService(SqliteConnection c, string hojeIso)
    {
        DataMapping.Ensure();
        // The date is validated here so every later query receives the same well-formed reference
        // date.
        if (!DataCalendario.EhValida(hojeIso))
            throw new ArgumentException("Data inválida: «" + hojeIso + "» — o formato é AAAA-MM-DD.", nameof(hojeIso));
        _c = c;
        _hojeIso = hojeIso;
    }

    /// <summary>
    /// Competência <b>AAAA-MM</b>. Os aportes contam só as contas em BRL de pessoa física; os de contas em
    /// outra moeda ou de pessoa jurídica ficam fora.
    /// </summary>
    public DestinoDoMes DoMes(int ano, int mes)
    {
        var comp = $"{ano:D4}-{mes:D2}";
        var rel = new RelatorioGerencialService(_c, _hojeIso);
        var receita = rel.Resultado(comp, comp).Receita;
        // The range is a single month, so the cash flow returns one period and index 0 is that
        // month.
        var aReceber = rel.FluxoDeCaixa(comp, comp)[0].Previsto.AReceber;

        var pOrc = new OrcamentoService(_c).Painel(ano, mes);

        // Os TETOS — o orçado das linhas de cima com teto.
        decimal tetos = 0m; int comTeto = 0;
        // The filter is applied twice: LinhasDeCima may return lines beyond the ones passed in, so
        // each returned line is checked again before it is added.
        foreach (var linha in new OrcamentoService(_c).LinhasDeCima(pOrc.Orcadas.Where(x => x.TemTeto && x.Orcado < 0).ToList()))
        {
            if (linha.TemTeto && linha.Orcado < 0)
            {
                // Ceilings are stored as negative amounts; the sign is flipped so Tetos is
                // positive. For example, an Orcado of -1200.50 adds 1200.50.
                tetos += -linha.Orcado;
                comTeto++;
            }
        }

        // Grupos de aporte que já estão ligados a uma meta: o pedido deles vem da própria meta.
        var metasDaConta = new HashSet<string>(StringComparer.Ordinal);
        try
        {
            // The LIKE pattern must match PrefixoDoAporteDaMeta, because Substring cuts exactly
            // that many characters to get the group name.
            foreach (var chave in _c.Query<string>("SELECT chave FROM preferencia WHERE chave LIKE 'meta.aporte.%'"))
                metasDaConta.Add(chave.Substring(PrefixoDoAporteDaMeta.Length));
        }
        catch (SqliteException) { /* banco de antes das preferências — nenhum aporte, e metasDaConta fica vazio */ }

        var aportes = 0m;
        foreach (var (valor, grupo) in _c.Query<(decimal Valor, string? Grupo)>(
            "SELECT p.valor AS Valor, p.grupo AS Grupo FROM previsto p JOIN categoria c ON c.id = p.categoria_id " +
            "WHERE c.natureza = 'nao_consumo' AND p.tipo <> 'agenda' AND substr(p.data,1,7) = @comp AND " +
            "p.conta_id IN (SELECT k.id FROM conta k LEFT JOIN pessoa pk ON pk.id = k.pessoa_id " +
            "WHERE COALESCE(k.moeda,'BRL') = 'BRL' AND COALESCE(pk.natureza,'fisica') <> 'juridica')",
            new { comp }))
        {
            // Only negative planned values are outflows toward an allocation. Positive entries in
            // the same categories are ignored rather than subtracted.
            if (valor < 0)
            {
                // A group linked to a goal is skipped because the goal's own monthly request
                // already counts it in Metas; counting it here too would add it twice to
                // Destinado.
                if (grupo is { Length: > 0 } g && metasDaConta.Contains(g)) continue;   // já conta pela meta
                aportes += -valor;
            }
        }

        var sobra = MetasNoQueSobra.Calcular(PedidosDasMetas(out var foraDaConta), null, foraDaConta);

        return new DestinoDoMes(
            Competencia: comp,
            Recebido: receita,
            AReceber: aReceber,
            Tetos: Math.Round(tetos, 2, MidpointRounding.AwayFromZero),
            CategoriasComTeto: comTeto,
            Aportes: Math.Round(aportes, 2, MidpointRounding.AwayFromZero),
            Metas: sobra.Pedem,
            MetasNaConta: sobra.Ordem.Count);
    }

    /// <summary>
    /// O quanto cada meta do tipo <c>etiqueta</c> PEDE NESTE MÊS: o aporte mensal necessário do plano dela.
    /// Atingidas ficam de fora sem contar; metas sem prazo, com prazo vencido, sem meses restantes ou sem
    /// aporte positivo ficam de fora e entram em <paramref name="foraDaConta"/>.
    /// </summary>
    public IReadOnlyList<PedidoDaMeta> PedidosDasMetas(out int foraDaConta)
    {
        foraDaConta = 0;
        var pedem = new List<PedidoDaMeta>();
        var ms = new MetaService(_c) { HojeIso = _hojeIso };
        var corr = new CorrecaoDoAlvoService(_c);
        foreach (var m in new MetaRepository(_c).Listar(false))
        {
            if (m.Tipo != "etiqueta") continue;
            var plano = ms.Plano(m, corr.Alvo(m, _hojeIso), _hojeIso, ms.Progresso(m.Id, null));
            // Goals already reached are skipped without being counted in foraDaConta.
            if (plano.Situacao == SituacaoDaMeta.Atingida) continue;
            // A goal with no deadline, an expired deadline, no remaining months or a non-positive
            // contribution gives no monthly request. It is counted in foraDaConta rather than
            // silently dropped.
            if (plano.PrazoIso is null || plano.PrazoVencido
                || !(plano.MesesRestantes is > 0)
                || plano.AporteMensalNecessario is not { } pedido || pedido <= 0)
            {
                foraDaConta++;
                continue;
            }
            pedem.Add(new PedidoDaMeta(m.Id, m.Nome, m.Objetivo == "reserva", plano.PrazoIso, pedido));
        }
        return pedem;
    }
}
