/*
 * Records and evaluates money set aside for goals ("metas") on a SQLite connection, in three
 * forms. Fixed amounts of an application go through MetaAlocacaoRepository. A percentage of a
 * whole application or group ("caixinha") is kept in meta_alocacao_percentual, and a percentage of
 * a B3 or foreign holding in meta_alocacao_ativo. Each form is stored as dated signed movement
 * rows: allocating inserts a positive row, removing inserts a negative one, and every read sums
 * the rows up to a date. Writes validate first: calendar date, goal open and not of type "medida",
 * not company-owned, forms not mixed, and totals within 100% or within the free balance. Table and
 * column existence checks let the same code run on bases that lack the newer tables.
 */
using System.Globalization;
using Dapper;
using BRABELIX.Data.Domain;
using BRABELIX.Data.Infra;
using BRABELIX.Data.Repositories;
using BRABELIX.Vocabulario;
using Microsoft.Data.Sqlite;

namespace BRABELIX.Data.Services;

/// <summary>
/// ALOCAÇÃO EM META: separar o dinheiro do patrimônio por destino.
///
/// A meta referencia POSIÇÕES do patrimônio e nunca as copia: aplicações em valor
/// fixo (<see cref="MetaAlocacao"/>), aplicações ou caixinhas inteiras por percentual,
/// e papéis de B3 e do exterior por percentual da posição. Valor fixo e percentual
/// não se misturam na mesma aplicação.
/// </summary>
public sealed class MetaService
{
   /// <summary>
   /// Calls DataMapping.Ensure before any query runs. The one connection and timer are shared with
   /// both repositories, so all reads and writes here use the same connection. Without a timer, a
   /// TimedExecutor built with null is used.
   /// </summary>
   public MetaService(SqliteConnection conn, TimedExecutor? timing = null)
   {
      DataMapping.Ensure();
      _conn = conn;
      _timing = timing ?? new TimedExecutor(null);
      _metas = new MetaRepository(conn, _timing);
      _aloc = new MetaAlocacaoRepository(conn, _timing);
   }

   /// <summary>
   /// Used only for text shown to the user (Fmt, Pct), never for values that are stored or parsed.
   /// </summary>
   private static readonly CultureInfo Br = new("pt-BR");
   /// <summary>
   /// Stored percentages are written with Inv and parsed back with Ler or DecimalDe under the same
   /// culture, so a value stored as "12.5" reads back as 12.5 whatever the thread culture is.
   /// </summary>
   private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

   private readonly SqliteConnection _conn;
   private readonly TimedExecutor _timing;
   private readonly MetaRepository _metas;
   private readonly MetaAlocacaoRepository _aloc;

   /// <summary>
   /// O dia em que se AVALIA a meta quando nenhuma data é dada; sem ele, vale a data de hoje.
   /// </summary>
   public string? HojeIso { get => field; init; }

   /// <summary>
   /// This value and AtivoExterior are the only tipo values AlocarAtivo accepts. They are written
   /// to meta_alocacao_ativo and set on each PapelParaMeta built by PapeisNaData.
   /// </summary>
   public const string AtivoB3 = "b3";
   public const string AtivoExterior = "exterior";
   /// <summary>
   /// These strings go into the motivo column. Asset and percentage rows share the same "alocacao"
   /// and "desalocacao_manual" values.
   /// </summary>
   private const string MotivoAtivoAlocacao = "alocacao";
   private const string MotivoAtivoManual = "desalocacao_manual";
   private const string MotivoPctAlocacao = "alocacao";
   private const string MotivoPctManual = "desalocacao_manual";
   /// <summary>
   /// Marks the 100% row that ConverterParaCaixinhaInteira writes in place of a fixed amount.
   /// </summary>
   private const string MotivoPctConversao = "conversao";

   /// <summary>
   /// These cache the table-existence checks for the life of the instance. After the first check, a
   /// table created later is not seen by this object.
   /// </summary>
   private bool? _temAtivo;
   private bool? _temPercentual;

   /// <summary>
   /// Precedence is the explicit date, then HojeIso, then the local date formatted as yyyy-MM-dd
   /// with the invariant culture.
   /// </summary>
   private string DiaDaAvaliacao(string? ate) => ate ?? HojeIso ?? DateTime.Today.ToString("yyyy-MM-dd", Inv);

   /// <summary>
   /// Counts the table in sqlite_master once; later calls reuse the cached answer.
   /// </summary>
   private bool TemAtivo() => _temAtivo ??= _conn.ExecuteScalar<long>(
      "SELECT count(*) FROM sqlite_master WHERE type='table' "
      + "AND name='meta_alocacao_ativo'") > 0;

   /// <summary>
   /// Cada papel do patrimônio que pode ir para uma meta, com a SOBRA que ainda
   /// cabe nele — no mesmo molde do percentual em aplicação: a soma dos % de um
   /// ativo nas metas não passa de 100.
   /// </summary>
   public IReadOnlyList<PapelParaMeta> PapeisNaData(string? ate = null) =>
      _timing.Run("Meta.PapeisNaData", () =>
   {
      // The same day is passed as both ends of the range below, so each position is valued on that
      // single day.
      var dia = DiaDaAvaliacao(ate);
      var resultado = new List<PapelParaMeta>();

      // "Da Empresa" é dado da pessoa: a conta é de uma PF ou de uma PJ.
      Dictionary<long, (string Nome, bool DaEmpresa)> pessoas;
      // When the pessoa table is missing, the dictionary stays empty, so every paper comes out
      // with a null owner name and DaEmpresa false.
      try
      {
         // The flag is true only for natureza exactly "juridica".
         pessoas = _conn.Query<(long Id, string Nome, string Natureza)>(
               "SELECT id, nome, natureza FROM pessoa")
            .ToDictionary(p => p.Id, p => (p.Nome, Da: p.Natureza == "juridica"));
      }
      catch (SqliteException) { pessoas = []; }

      // B3: as posições da carteira na data.
      try
      {
         // A fresh CarteiraService is built on each call, sharing this connection and timer.
         var carteira = new CarteiraService(_conn, _timing);
         foreach (var l in carteira.Carteira(dia, dia))
         {
            // Zero or negative quantities are skipped, so such a paper cannot be allocated on this
            // date.
            if (l.Posicao.Quantidade <= 0) continue; // posição zerada não entra
            // Na data: a conta pertence a quem era dona DELA, não a quem é hoje.
            var pessoaDaOperacao = _conn.ExecuteScalar<long?>(
               "SELECT c.pessoa_id FROM operacao o JOIN conta c ON c.id = o.conta_id "
               + "WHERE o.ativo_id=@a AND o.data <= @d ORDER BY o.data DESC, o.id DESC LIMIT 1",
               new { a = l.Ativo.Id, d = dia });
            // The owner comes from the latest operation on the asset up to the day, with ties on
            // the date broken by the highest operation id. With no operation, or a person not in
            // the dictionary, the name is null and the paper counts as personal.
            var (donoNome, daEmpresa) = pessoaDaOperacao is { } p
               && pessoas.TryGetValue(p, out var quem) ? quem : ((string?)null, false);
            // Market value is rounded to cents, away from zero. It is null when there is no quote,
            // and only then is the message asking for a quote update set.
            var v = l.ValorMercado is {} vm ? Math.Round(vm, 2, MidpointRounding.AwayFromZero) : (decimal?)null;
            resultado.Add(new PapelParaMeta(AtivoB3, l.Ativo.Id, l.Ativo.Ticker, pessoaDaOperacao,
               donoNome, l.Posicao.Quantidade, v, l.Posicao.CustoTotal,
               l.Cotacao?.Data, v is null ? $"sem cotação de {l.Ativo.Ticker}: clique em Atualizar cotações" : null,
               daEmpresa));
         }
      }
      catch (SqliteException) { /* base sem a carteira de B3 ainda */ }

      // Exterior: as posições avaliadas na data.
      foreach (var ap in AvaliacaoDoExterior.Avaliar(_conn, dia, dia))
      {
         (string? Nome, bool DaEmp) d = ap.PessoaId is { } idp && pessoas.TryGetValue(idp, out var p)
            ? p : (null, false);
         // Foreign positions arrive already valued in BRL from AvaliacaoDoExterior. The id is the
         // aplicacao_exterior id, under tipo "exterior". This loop is outside the try above, so a
         // SqliteException thrown here propagates.
         resultado.Add(new PapelParaMeta(AtivoExterior, ap.AplicacaoId, ap.Ticker, ap.PessoaId,
            d.Nome, ap.Quantidade, ap.ValorBrl, ap.CustoBrl, ap.DataCotacao, ap.Falta, d.DaEmp));
      }

      // B3 entries come first, followed by foreign ones.
      return resultado;
   });

   /// <summary>
   /// Quanto do ATIVO está alocado na meta, por ativo, e a data do percentual mais
   /// recente.
   /// </summary>
   private IReadOnlyList<(string Tipo, long AlvoId, decimal Percentual, string Data)>
      PercentuaisEmAtivos(long metaId, string? ate)
   {
      // On a base without the table, the goal simply has no asset parts.
      if (!TemAtivo()) return [];
      // Rows are summed per (tipo, alvo_id), with percentages parsed by Ler. The date kept is the
      // latest among positive rows, or "" when none is positive. Rows with invalid dates are
      // ignored, and pairs that net to zero are dropped. Example: +30 and later −10 give 20, dated
      // on the +30 row. Ordinal Max is correct because dates are ISO yyyy-MM-dd.
      return _conn.Query<(string Tipo, long AlvoId, string Percentual, string Data)>(
            "SELECT tipo, alvo_id, percentual, data FROM meta_alocacao_ativo "
            + "WHERE meta_id=@metaId" + (ate == null ? "" : " AND data <= @ate"),
            new { metaId, ate })
         .Where(x => DataCalendario.EhValida(x.Data))
         .GroupBy(x => (x.Tipo, x.AlvoId))
         .Select(g => (g.Key.Tipo, g.Key.AlvoId,
            Percentual: g.Sum(x => Ler(x.Percentual)),
            DataMaisRecente: g.Where(x => Ler(x.Percentual) > 0)
               .Select(x => x.Data).DefaultIfEmpty("")
               .Max(StringComparer.Ordinal)!))
         .Where(x => x.Percentual != 0)
         .ToList();
   }

   /// <summary>O percentual somado do ativo nas metas — usado para não passar de 100.</summary>
   public decimal PercentualAlocadoNoAtivo(string tipo, long alvoId, string? ate = null,
      long? excetoMeta = null)
   {
      // Only goals still open (encerrada_em null) count, so closing a goal frees its share.
      // excetoMeta leaves one goal out of the sum.
      if (!TemAtivo()) return 0;
      return _conn.Query<(string Percentual, string Data)>(
            "SELECT p.percentual, p.data FROM meta_alocacao_ativo p JOIN meta m ON m.id = p.meta_id "
            + "WHERE m.encerrada_em IS NULL AND p.tipo=@tipo AND p.alvo_id=@alvoId"
            + (excetoMeta == null ? "" : " AND p.meta_id<>@excetoMeta")
            + (ate == null ? "" : " AND p.data <= @ate"),
            new { tipo, alvoId, ate, excetoMeta })
         .Where(x => DataCalendario.EhValida(x.Data))
         .Sum(x => Ler(x.Percentual));
   }

   /// <summary>
   /// No date limit applies, and the result is floored at zero. Example: 70 allocated gives 30
   /// free; 110 gives 0.
   /// </summary>
   public decimal PercentualLivreNoAtivo(string tipo, long alvoId) =>
      Math.Max(0m, 100m - PercentualAlocadoNoAtivo(tipo, alvoId));

   /// <summary>
   /// As partes da meta em ativos: o valor de mercado da fatia e o que ela custou
   /// (nunca acima do valor), pelo papel na data.
   /// </summary>
   private IReadOnlyList<(string Tipo, long AlvoId, string Nome, decimal Percentual, decimal Valor,
      decimal Posto, string? DataCotacao, string Data)> PartesEmAtivos(long metaId, string? ate)
   {
      // With no percentages, the method returns before building the holdings list.
      var percentuais = PercentuaisEmAtivos(metaId, ate);
      if (percentuais.Count == 0) return [];
      // If two papers share the same Chave, the first one wins.
      var papeis = PapeisNaData(ate).GroupBy(p => p.Chave).ToDictionary(g => g.Key, g => g.First());
      var partes = new List<(string Tipo, long AlvoId, string Nome, decimal Percentual, decimal Valor,
         decimal Posto, string? DataCotacao, string Data)>();
      foreach (var (tipo, alvoId, percentual, data) in percentuais)
      {
         // Papers are looked up by the string "tipo:alvoId".
         papeis.TryGetValue($"{tipo}:{alvoId}", out var papel);
         // A paper without a position on the day still gets a part. Its name comes from the
         // database, and its value and cost are 0.
         var nome = papel?.Ticker ?? NomeDoPapel(tipo, alvoId);
         // Example: market value 10,000.00 at 25% gives 2,500.00.
         var valor = papel?.ValorBrl is { } mercado
            ? Math.Round(mercado * percentual / 100m, 2, MidpointRounding.AwayFromZero)
            : 0m;
         // Cost share is clamped to [0, value]. Example: cost 12,000.00 at 25% gives 3,000.00,
         // clamped to 2,500.00 when the value is 2,500.00. A zero value gives zero cost.
         var posto = papel?.CustoBrl is { } custo && valor > 0
            ? Math.Clamp(Math.Round(custo * percentual / 100m, 2, MidpointRounding.AwayFromZero), 0m, valor)
            : 0m;
         // The quote date is carried only when there is a market value.
         partes.Add((tipo, alvoId, nome, percentual, valor, posto,
            papel?.ValorBrl is null ? null : papel.DataCotacao, data));
      }
      return partes;
   }

   /// <summary>
   /// Builds all parts again, so PapeisNaData runs again on every call.
   /// </summary>
   private decimal ValorEmAtivos(long metaId, string? ate)
   {
      decimal total = 0;
      foreach (var p in PartesEmAtivos(metaId, ate)) total += p.Valor;
      return total;
   }

   /// <summary>
   /// The cost counterpart of ValorEmAtivos, built from the same parts.
   /// </summary>
   private decimal PostoEmAtivos(long metaId, string? ate)
   {
      decimal total = 0;
      foreach (var p in PartesEmAtivos(metaId, ate)) total += p.Posto;
      return total;
   }

   /// <summary>
   /// Asset rows use aplicacao id 0 and a label such as "TICKER (B3)" or "TICKER (exterior)". The
   /// percentage, asset type and id, and quote date are set on the row, and its date is the latest
   /// positive allocation.
   /// </summary>
   private IEnumerable<AlocadoNaAplicacao> LinhasEmAtivos(long metaId, string? ate) =>
      PartesEmAtivos(metaId, ate).Select(p => new AlocadoNaAplicacao(0,
         p.Nome + " (" + (p.Tipo == AtivoB3 ? "B3" : AtivoExterior) + ")", null, false, p.Valor, p.Data)
      {
         Percentual = p.Percentual,
         TipoDoAtivo = p.Tipo,
         AtivoId = p.AlvoId,
         DataDaCotacao = p.DataCotacao
      });

   // ── Ativo: percentual da posição de um papel (B3 ou exterior) ──────────────

   private string NomeDoPapel(string tipo, long alvoId)
   {
      // For B3 the name comes from ativo.ticker. For foreign assets it is the ticker, or the name
      // when the ticker is null. A missing row or missing table falls back to "ativo {id}".
      try
      {
         return (tipo == AtivoB3
            ? _conn.ExecuteScalar<string?>("SELECT ticker FROM ativo WHERE id=@alvoId", new { alvoId })
            : _conn.ExecuteScalar<string?>(
               "SELECT COALESCE(ticker, nome) FROM aplicacao_exterior WHERE id=@alvoId",
               new { alvoId })) ?? $"ativo {alvoId}";
      }
      catch (SqliteException) { return $"ativo {alvoId}"; }
   }

   /// <summary>Aloca um percentual da posição de um papel; a soma entre as metas não passa de 100.</summary>
   public AlocacaoEmAtivo AlocarAtivo(long metaId, string tipo, long alvoId,
      decimal percentual, string dataIso) => _timing.Run("Meta.AlocarAtivo", () =>
   {
      // The table check comes before argument validation, so an old base always gets the migration
      // message.
      if (!TemAtivo())
         throw new InvalidOperationException(
            "Esta base ainda não tem as metas com ações: abra o BRABELIX atualizado para ela migrar.");
      if (tipo is not (AtivoB3 or AtivoExterior))
         throw new ArgumentException($"Tipo de ativo desconhecido: «{tipo}».", nameof(tipo));
      // Zero is rejected and exactly 100 is accepted.
      if (percentual is <= 0 or > 100)
         throw new ArgumentException(
            $"A porcentagem da posição fica entre 0% e 100% (você pediu {Pct(percentual)}).",
            nameof(percentual));
      ExigirDataValida(dataIso);

      // MetaQueRecebe throws for an unknown goal, a "medida" goal, or a closed goal.
      var meta = MetaQueRecebe(metaId);
      // O papel precisa ter posição NA DATA.
      var papel = PapeisNaData(dataIso).FirstOrDefault(p => p.Tipo == tipo && p.AlvoId == alvoId)
         ?? throw new InvalidOperationException(
            $"«{NomeDoPapel(tipo, alvoId)}» não tem posição em {DataDoDominio.ParaTela(dataIso)}: "
            + "registre a compra antes de alocá-lo a uma meta.");
      // Company ownership comes from the owner of the latest operation, as resolved in
      // PapeisNaData.
      if (papel.DaEmpresa)
         throw new InvalidOperationException(
            $"«{papel.Ticker}» é de uma empresa: ele não entra no seu patrimônio nem nas suas metas.");

      // Takes the larger of the share allocated up to the date and the share allocated overall, so
      // allocations dated later also count. Example: 40% by the date and 70% overall gives 70, so
      // a request for 40 makes 110 and is refused.
      var jaAlocado = Math.Max(
         PercentualAlocadoNoAtivo(tipo, alvoId, dataIso),
         PercentualAlocadoNoAtivo(tipo, alvoId));
      if (jaAlocado + percentual > 100m)
         throw new InvalidOperationException(
            $"«{papel.Ticker}» já tem {Pct(jaAlocado)} da posição alocados a metas: sobram "
            + $"{Pct(Math.Max(0, 100m - jaAlocado))}. "
            + $"Não dá para alocar {Pct(percentual)} em «{meta.Nome}».");

      // Writes a positive movement row.
      return InserirAtivo(metaId, tipo, alvoId, percentual, dataIso, MotivoAtivoAlocacao);
   });

   /// <summary>Tira um percentual do ativo desta meta, até o que ela tem.</summary>
   public AlocacaoEmAtivo DesalocarAtivo(long metaId, string tipo, long alvoId,
      decimal percentual, string dataIso) => _timing.Run("Meta.DesalocarAtivo", () =>
   {
      // There is no upper bound on the request other than what this goal holds.
      if (!TemAtivo()) throw new InvalidOperationException(
         "Esta base ainda não tem as metas com ações.");
      if (percentual <= 0) throw new ArgumentException(
         "A porcentagem a tirar tem de ser positiva.", nameof(percentual));
      ExigirDataValida(dataIso);

      // Uses every row of this goal regardless of date, so at most the current net share can be
      // removed.
      var alocadoNestaMeta = PercentuaisEmAtivos(metaId, null)
         .Where(p => p.Tipo == tipo && p.AlvoId == alvoId).Sum(p => p.Percentual);
      if (percentual > alocadoNestaMeta)
         throw new InvalidOperationException(
            $"Esta meta tem {Pct(alocadoNestaMeta)} de «{NomeDoPapel(tipo, alvoId)}». "
            + $"Não dá para tirar {Pct(percentual)}.");

      // Removal is stored as a negative movement row.
      return InserirAtivo(metaId, tipo, alvoId, -percentual, dataIso, MotivoAtivoManual);
   });

   /// <summary>Insere uma movimentação de percentual em ativo.</summary>
   private AlocacaoEmAtivo InserirAtivo(long metaId, string tipo, long alvoId,
      decimal percentual, string dataIso, string motivo)
   {
      // Inserts and reads last_insert_rowid in one command. The percentage is stored as invariant
      // text, and criado_em as a UTC round-trip timestamp.
      var id = _conn.ExecuteScalar<long>(
         "INSERT INTO meta_alocacao_ativo(meta_id, tipo, alvo_id, percentual, data, motivo, criado_em) "
         + "VALUES(@metaId, @tipo, @alvoId, @p, @dataIso, @motivo, @agora); SELECT last_insert_rowid();",
         new
         {
            metaId,
            tipo,
            alvoId,
            p = percentual.ToString(Inv),
            dataIso,
            motivo,
            agora = DateTime.UtcNow.ToString("o", Inv)
         });
      return new AlocacaoEmAtivo(id, metaId, tipo, alvoId, percentual, dataIso, motivo);
   }

   /// <summary>
   /// Example: 1234.5 becomes "1.234,50".
   /// </summary>
   private static string Fmt(decimal v) => v.ToString("N2", Br);

   // ── Aplicação: base, aplicado, eventos e posto ─────────────────────────────

   /// <summary>
   /// O saldo da aplicação até o dia dado: o valor aplicado (ou a última posição
   /// informada, quando a data é anterior à posição) mais aportes e rendimentos,
   /// menos resgates e come-cotas.
   /// </summary>
   public decimal BaseDaAplicacao(long aplicacaoId, string? ate = null) => _timing.Run(
      "Meta.BaseDaAplicacao", () =>
   {
      // A missing row yields the default tuple with a null value, which leads to the
      // ArgumentException below.
      var (valor, data) = _conn.QuerySingleOrDefault<(decimal? Valor, string Data)>(
         "SELECT valor_aplicado AS Valor, data_aplicacao AS Data FROM aplicacao_financeira WHERE id=@id",
         new { id = aplicacaoId });
      if (valor is null)
         throw new ArgumentException($"Aplicação {aplicacaoId} não existe.", nameof(aplicacaoId));
      var saldo = valor.Value;
      // An application that starts after the day contributes 0. Ordinal comparison works on ISO
      // dates.
      if (ate != null && string.CompareOrdinal(data, ate) > 0) return 0m;

      // posicao_em is read only when a date is given and the column exists.
      var posicaoEm = ate != null && _conn.ExecuteScalar<long>(
            "SELECT count(*) FROM pragma_table_info('aplicacao_financeira') WHERE name='posicao_em'") != 0
         ? _conn.ExecuteScalar<string?>(
            "SELECT posicao_em FROM aplicacao_financeira WHERE id=@id", new { id = aplicacaoId })
         : null;
      // The default event filter comes from PosicaoInformada and is replaced below when an
      // informed position is used as the start.
      var filtro = PosicaoInformada.Filtro(_conn);
      string? desde = null;
      // When the day falls before a 10-character posicao_em and there is an informed position up
      // to that day, the sum starts from that position's value (Item2). Only events after its date
      // (Item1) are then added.
      if (ate != null && posicaoEm is { Length: 10 } && string.CompareOrdinal(ate, posicaoEm) < 0
         && PosicaoInformada.UltimaAte(_conn, aplicacaoId, ate) is { } informada)
      {
         saldo = informada.Item2;
         filtro = " AND data > @desde";
         desde = informada.Item1;
      }

      // aporte and rendimento add, resgate and come_cotas subtract, and other types are ignored.
      // Example: applied 1,000, aporte 200, rendimento 15, resgate 300 gives 915.
      decimal movimento = 0;
      foreach (var (tipo, dataEvento, v) in _conn.Query<(string Tipo, string Data, decimal Valor)>(
         "SELECT tipo AS Tipo, data AS Data, valor AS Valor FROM evento_aplicacao WHERE aplicacao_id=@id"
         + filtro + (ate == null ? "" : " AND data <= @ate"),
         new { id = aplicacaoId, ate, desde }))
      {
         // Events with invalid dates never count.
         if (!DataCalendario.EhValida(dataEvento)) continue;
         if (tipo is "aporte" or "rendimento") movimento += v;
         else if (tipo is "resgate" or "come_cotas") movimento -= v;
      }
      return saldo + movimento;
   });

   /// <summary>O que foi aplicado: o valor original (ou o aplicado) mais os aportes.</summary>
   public decimal AplicadoDaAplicacao(long aplicacaoId) => _timing.Run(
      "Meta.AplicadoDaAplicacao", () =>
   {
      // valor_original is optional. When it parses to a positive value it replaces valor_aplicado
      // as the starting amount. Both are read as text, and unparseable text counts as 0.
      var temOriginal = _conn.ExecuteScalar<long>(
         "SELECT count(*) FROM pragma_table_info('aplicacao_financeira') WHERE name='valor_original'") > 0;
      var (valor, original) = _conn.QuerySingleOrDefault<(string Valor, string? Original)>(
         "SELECT valor_aplicado AS Valor, " + (temOriginal ? "valor_original" : "NULL")
         + " AS Original FROM aplicacao_financeira WHERE id=@id", new { id = aplicacaoId });
      var inicial = !string.IsNullOrWhiteSpace(original) && DecimalDe(original) > 0
         ? DecimalDe(original) : DecimalDe(valor);
      decimal aportes = 0;
      // Only aporte events count, with no date limit.
      foreach (var v in _conn.Query<string>(
         "SELECT valor FROM evento_aplicacao WHERE aplicacao_id=@id AND tipo='aporte'"
         + PosicaoInformada.Filtro(_conn), new { id = aplicacaoId }))
         aportes += DecimalDe(v);
      return inicial + aportes;
   });

   /// <summary>
   /// Sums one event type, skipping values that don't parse. This method does not filter events by
   /// date validity.
   /// </summary>
   public decimal SomaDeEventos(long aplicacaoId, string tipo, string? ate = null) => _timing.Run(
      "Meta.SomaDeEventos", () =>
   {
      var valores = _conn.Query<string>(
         "SELECT valor FROM evento_aplicacao WHERE aplicacao_id=@id AND tipo=@tipo"
         + (ate == null ? "" : " AND data <= @ate"), new { id = aplicacaoId, tipo, ate });
      decimal total = 0;
      foreach (var v in valores)
      {
         if (decimal.TryParse(v, NumberStyles.Number, Inv, out var d)) total += d;
      }
      return total;
   });

   /// <summary>O que foi POSTO na aplicação até o dia: o valor aplicado mais aportes, menos resgates.</summary>
   public decimal PostoNaAplicacao(long aplicacaoId, string? ate = null) => _timing.Run(
      "Meta.PostoNaAplicacao", () =>
   {
      // Unlike BaseDaAplicacao, only aporte and resgate move the total, and no informed position
      // replaces the start. Rendimento and come_cotas leave what was put in unchanged. Example:
      // 1,000 + 200 − 300 gives 900, where the base would be 915 with a 15 rendimento.
      var (valor, data) = _conn.QuerySingleOrDefault<(decimal? Valor, string Data)>(
         "SELECT valor_aplicado AS Valor, data_aplicacao AS Data FROM aplicacao_financeira WHERE id=@id",
         new { id = aplicacaoId });
      if (valor is null)
         throw new ArgumentException($"Aplicação {aplicacaoId} não existe.", nameof(aplicacaoId));
      if (ate != null && string.CompareOrdinal(data, ate) > 0) return 0m;

      decimal movimento = 0;
      foreach (var (tipo, dataEvento, v) in _conn.Query<(string Tipo, string Data, decimal Valor)>(
         "SELECT tipo AS Tipo, data AS Data, valor AS Valor FROM evento_aplicacao WHERE aplicacao_id=@id"
         + PosicaoInformada.Filtro(_conn) + (ate == null ? "" : " AND data <= @ate"),
         new { id = aplicacaoId, ate }))
      {
         if (!DataCalendario.EhValida(dataEvento)) continue;
         if (tipo == "aporte") movimento += v;
         else if (tipo == "resgate") movimento -= v;
      }
      return valor.Value + movimento;
   });

   /// <summary>
   /// Pairs the base on the day with the fixed amount allocated to the application on the day.
   /// Alocar reads Base, Alocado and Livre from the result.
   /// </summary>
   public LivreDaAplicacao Livre(long aplicacaoId, string? ate = null) =>
      new(aplicacaoId, BaseDaAplicacao(aplicacaoId, ate), _aloc.AlocadoNaAplicacao(aplicacaoId, ate));

   /// <summary>
   /// Follows application to conta to pessoa. A missing table answers false.
   /// </summary>
   public bool EhDaEmpresa(long aplicacaoId)
   {
      try
      {
         return _conn.ExecuteScalar<long>(
            "SELECT count(*) FROM aplicacao_financeira a JOIN conta c ON c.id = a.conta_id "
            + "JOIN pessoa p ON p.id = c.pessoa_id WHERE a.id=@aplicacaoId AND p.natureza='juridica'",
            new { aplicacaoId }) > 0;
      }
      catch (SqliteException) { return false; }
   }

   // ── Valor fixo: parte de uma aplicação ─────────────────────────────────────

   public MetaAlocacao Alocar(long metaId, long aplicacaoId, decimal valor, string dataIso) =>
      _timing.Run("Meta.Alocar", () =>
   {
      // Fixed amounts only grow through this method; removal goes through Desalocar with a
      // positive value.
      if (valor <= 0)
         throw new ArgumentException(
            "O valor a alocar tem de ser positivo — para tirar, use Desalocar.", nameof(valor));
      ExigirDataValida(dataIso);
      var meta = _metas.Obter(metaId)
         ?? throw new ArgumentException($"Meta {metaId} não existe.", nameof(metaId));
      // Repeats the checks MetaQueRecebe makes, with wording for fixed amounts.
      if (meta.Tipo == "medida")
         throw new InvalidOperationException(
            $"«{meta.Nome}» é uma meta que MEDE (independência): ela acompanha o patrimônio "
            + "inteiro contra o alvo e não reserva fatia. Não há o que etiquetar nela.");
      if (meta.EncerradaEm != null)
         throw new InvalidOperationException(
            $"«{meta.Nome}» foi encerrada em {meta.EncerradaEm}.");
      if (EhDaEmpresa(aplicacaoId))
         throw new InvalidOperationException(
            "Esta aplicação está numa conta de empresa: ela é da empresa, não entra no seu "
            + "patrimônio nem nas suas metas.");
      // Refuses the application when it, or its group as a whole, already carries a percentage.
      ExigirSemPercentualNaAplicacao(aplicacaoId);

      // Free balance is checked both on the day and with no date limit. Example: 500 free on the
      // day and 300 today means a request for 400 is refused, and the message quotes today's
      // figures.
      var naData = Livre(aplicacaoId, dataIso);
      var hoje = Livre(aplicacaoId);
      if (valor > naData.Livre || valor > hoje.Livre)
      {
         // The smaller of the two is reported, together with when it applies.
         var menor = naData.Livre <= hoje.Livre ? naData : hoje;
         var quando = naData.Livre <= hoje.Livre ? "em " + DataDoDominio.ParaTela(dataIso) : "hoje";
         throw new InvalidOperationException(
            $"Esta aplicação tem {Fmt(menor.Base)} {quando}, dos quais {Fmt(menor.Alocado)} já estão "
            + $"etiquetados a metas — sobram {Fmt(menor.Livre)}. Não dá para etiquetar {Fmt(valor)}. "
            + "Desaloque de outra meta ou etiquete o que sobra.");
      }
      // MetaAlocacao.Alocar builds the row, and the repository stores it.
      return _aloc.Inserir(MetaAlocacao.Alocar(metaId, aplicacaoId, valor, dataIso));
   });

   public MetaAlocacao Desalocar(long metaId, long aplicacaoId, decimal valor, string dataIso) =>
      _timing.Run("Meta.Desalocar", () =>
   {
      if (valor <= 0)
         throw new ArgumentException("O valor a tirar da meta tem de ser positivo.", nameof(valor));
      ExigirDataValida(dataIso);
      var meta = _metas.Obter(metaId)
         ?? throw new ArgumentException($"Meta {metaId} não existe.", nameof(metaId));
      // A goal not present in the list gives the default tuple, so its amount is 0.
      var naData = _aloc.PorMetaNaAplicacao(aplicacaoId, dataIso)
         .FirstOrDefault(m => m.Item1 == metaId).Item2;
      var hoje = _aloc.PorMetaNaAplicacao(aplicacaoId, null)
         .FirstOrDefault(m => m.Item1 == metaId).Item2;
      // Caps removal at the smaller of the amount held on the day and the amount held now.
      // Example: 500 on the day and 200 now allows at most 200.
      var alocado = Math.Min(naData, hoje);
      if (valor > alocado)
         throw new InvalidOperationException(
            $"«{meta.Nome}» tem {Fmt(alocado)} etiquetados nesta aplicação. Não dá para tirar {Fmt(valor)}.");
      // The last argument is false here and true for rows written by DesalocarPorResgate.
      return _aloc.Inserir(MetaAlocacao.Desalocar(metaId, aplicacaoId, valor, dataIso, false));
   });

   public PlanoDeResgate PlanoDeResgate(long aplicacaoId, decimal valorResgate, string dataIso) =>
      _timing.Run("Meta.PlanoDeResgate", () =>
   {
      if (valorResgate <= 0)
         throw new ArgumentException("O valor do resgate tem de ser positivo.", nameof(valorResgate));
      // The plan receives the free balance on the day and each goal's amount in the application on
      // that day.
      var livre = Livre(aplicacaoId, dataIso);
      return new PlanoDeResgate(aplicacaoId, valorResgate, livre.Livre,
         _aloc.PorMetaNaAplicacao(aplicacaoId, dataIso));
   });

   public IReadOnlyList<MetaAlocacao> DesalocarPorResgate(long aplicacaoId, decimal valorResgate,
      string dataIso, IReadOnlyList<(long MetaId, decimal Valor)> desalocacoes) =>
      _timing.Run("Meta.DesalocarPorResgate", () =>
   {
      ExigirDataValida(dataIso);
      var plano = PlanoDeResgate(aplicacaoId, valorResgate, dataIso);
      // Each entry must be positive, and together they must cover PrecisaSairDeMetas without
      // exceeding the withdrawal.
      var indicado = desalocacoes.Sum(d => d.Valor);
      if (desalocacoes.Any(d => d.Valor <= 0))
         throw new ArgumentException(
            "Cada desalocação tem de ser positiva — ela DIMINUI a meta.", nameof(desalocacoes));
      if (indicado < plano.PrecisaSairDeMetas)
         throw new InvalidOperationException(
            $"O resgate de {Fmt(valorResgate)} não cabe no livre ({Fmt(plano.Livre)}): "
            + $"{Fmt(plano.PrecisaSairDeMetas)} TÊM de sair de metas, e você indicou {Fmt(indicado)}. "
            + "Sem isso o progresso ficaria mentiroso — o dinheiro sai e a meta continua cheia.");
      if (indicado > valorResgate)
         throw new InvalidOperationException(
            $"Você mandou tirar {Fmt(indicado)} de metas, mas o resgate é de {Fmt(valorResgate)} — "
            + "Não desalocar mais do que saiu deixaria o progresso menor que a realidade.");

      // Entries for the same goal are summed before the per-goal cap, which is the smaller of the
      // amount on the day and the amount now. Example: goal 7 listed with 100 and 50 while holding
      // 120 is refused.
      var hoje = _aloc.PorMetaNaAplicacao(aplicacaoId, null);
      foreach (var grupo in desalocacoes.GroupBy(d => d.MetaId))
      {
         var pedido = grupo.Sum(g => g.Valor);
         var naData = plano.Metas.FirstOrDefault(m => m.Item1 == grupo.Key).Item2;
         var atual = hoje.FirstOrDefault(m => m.Item1 == grupo.Key).Item2;
         var alocado = Math.Min(naData, atual);
         if (pedido > alocado)
            throw new InvalidOperationException(
               $"A meta {grupo.Key} tem {Fmt(alocado)} etiquetados nesta aplicação — "
               + $"Não dá para tirar {Fmt(pedido)}.");
      }

      // Writes one row per entry as given, so a goal listed twice gets two rows.
      return desalocacoes
         .Select(d => _aloc.Inserir(MetaAlocacao.Desalocar(d.MetaId, aplicacaoId, d.Valor, dataIso, true)))
         .ToList();
   });

   /// <summary>
   /// Reads skip rows with invalid dates, so such a row would never count.
   /// </summary>
   private static void ExigirDataValida(string dataIso)
   {
      if (!DataCalendario.EhValida(dataIso))
         throw new ArgumentException(
            $"«{dataIso}» não é uma data do calendário — ela não entraria em soma nenhuma depois.",
            nameof(dataIso));
   }

   // ── Progresso e plano ──────────────────────────────────────────────────────

   /// <summary>O progresso da meta: valor fixo, percentuais e ativos.</summary>
   public decimal Progresso(long metaId, string? ate = null) =>
      _aloc.Progresso(metaId, ate) + ValorDoPercentual(metaId, ate) + ValorEmAtivos(metaId, ate);

   /// <summary>
   /// Without an informed progress, progress is computed at hojeIso. A "medida" goal gets 0 months
   /// and no starting progress. Other goals get both from the start of the window, when
   /// InicioDaJanela finds one.
   /// </summary>
   public PlanoDaMeta Plano(Meta meta, AlvoDaMeta alvo, string hojeIso,
      decimal? progressoInformado = null) => _timing.Run("Meta.Plano", () =>
   {
      var progresso = progressoInformado ?? Progresso(meta.Id, hojeIso);
      decimal? progressoNoInicio = null;
      var meses = 0;
      if (meta.Tipo != "medida")
      {
         var inicio = CalculoDoPlanoDaMeta.InicioDaJanela(meta.CriadoEm, meta.AlvoEm, hojeIso);
         if (inicio != null)
         {
            meses = HorizonteDaMeta.MesesEntre(inicio, hojeIso);
            progressoNoInicio = Progresso(meta.Id, inicio);
         }
      }
      return CalculoDoPlanoDaMeta.Calcular(alvo.Vigente, progresso, progressoNoInicio, meses,
         meta.DataAlvo, hojeIso);
   });

   /// <summary>
   /// O que foi POSTO na meta: por aplicação, a fatia da meta na proporção do posto
   /// sobre a base (nunca acima da fatia), mais o posto em ativos.
   /// </summary>
   public decimal PostoDaMeta(long metaId, string? ate = null)
   {
      // For each application, the goal's share is scaled by posto over base and clamped to [0,
      // share]. Example: share 600, base 1,200, posto 1,000 gives 500. A posto above the base is
      // clamped to the full 600. A share or base of zero or less is skipped. Asset cost is then
      // added, and the total is rounded to cents.
      return this._timing.Run("Meta.PostoDaMeta", delegate
      {
         var nPercentualPostoRdt = this.ValoresPorAplicacao(metaId, ate);
         decimal nRdt = 0m;
         foreach ((long rdtId, decimal nPorNaMeta) in nPercentualPostoRdt)
         {
            if (nPorNaMeta <= 0) continue;
            var nBase = BaseDaAplicacao(rdtId, ate);
            if (nBase <= 0) continue;
            nRdt += Math.Clamp(nPorNaMeta * (PostoNaAplicacao(rdtId, ate) / nBase), 0m, nPorNaMeta);
         }
         nRdt += PostoEmAtivos(metaId, ate);
         return Math.Round(nRdt, 2, MidpointRounding.AwayFromZero);
      });
   }

   // ── Patrimônio alocado a METAS — como "Alocado por alvo", agregado pela meta ──

   /// <summary>
   /// O patrimônio de UMA meta, linha a linha: aplicações em valor fixo, percentuais
   /// (aplicação ou caixinha inteira) e ativos.
   /// </summary>
   public AlocadoNaMeta AlocadoPorAplicacao(long metaId, string? ate = null) => _timing.Run(
      "Meta.AlocadoPorAplicacao", () =>
   {
      // Nets fixed rows per application and keeps the latest positive date of each. Rows with
      // invalid dates are ignored.
      var fixo = new Dictionary<long, decimal>();
      var ultimoEm = new Dictionary<long, string>();
      foreach (var (aplicacaoId, data, valor) in _conn.Query<(long, string, decimal)>(
         "SELECT aplicacao_id AS AplicacaoId, data AS Data, valor AS Valor FROM meta_alocacao WHERE meta_id=@id" +
         (ate == null ? "" : " AND data <= @ate"), new { id = metaId, ate }))
      {
         if (!DataCalendario.EhValida(data)) continue;
         fixo[aplicacaoId] = fixo.GetValueOrDefault(aplicacaoId) + valor;
         if (valor > 0 && (!ultimoEm.TryGetValue(aplicacaoId, out var ultimaData) || string.CompareOrdinal(data, ultimaData) > 0))
            ultimoEm[aplicacaoId] = data; // a data do aporte MAIS RECENTE desta aplicação nesta meta
      }

      // Group columns are optional. Without resto_id, no application is treated as a group's
      // undetailed part.
      var temCaixinha = TemColuna("aplicacao_financeira", "grupo_id");
      var caixinhaEhParteSemDetalhe = temCaixinha
         && TemColuna("aplicacao_grupo", "resto_id");

      var linhas = new List<AlocadoNaAplicacao>();
      decimal total = 0;
      foreach (var (aplicacaoId, nt) in fixo)
      {
         // Applications whose fixed rows net to zero produce no row.
         if (nt == 0) continue;
         var nome = _conn.ExecuteScalar<string>(
            "SELECT nome FROM aplicacao_financeira WHERE id=@aplicacaoId", new { aplicacaoId });
         // A parte sem detalhe de uma caixinha leva o nome dela; as outras aplicações,
         // o da caixinha a que pertencem.
         string? caixinha = null;
         var parteSemDetalhe = false;
         // An application that is some group's resto takes that group's name and is flagged as the
         // undetailed part. Any other application takes the name of the group it belongs to, if
         // any.
         if (caixinhaEhParteSemDetalhe)
         {
            var nomePsd = _conn.ExecuteScalar<string>(
               "SELECT nome FROM aplicacao_grupo WHERE resto_id=@aplicacaoId LIMIT 1",
               new { aplicacaoId });
            if (nomePsd is not null) { caixinha = nomePsd; parteSemDetalhe = true; }
         }
         if (temCaixinha && !parteSemDetalhe)
            caixinha = _conn.ExecuteScalar<string?>(
               "SELECT g.nome FROM aplicacao_financeira a JOIN aplicacao_grupo g ON g.id = a.grupo_id "
               + "WHERE a.id=@aplicacaoId", new { aplicacaoId });
         // A missing name falls back to "Aplicação {id}".
         linhas.Add(new AlocadoNaAplicacao(aplicacaoId, nome ?? $"Aplicação {aplicacaoId}", caixinha,
            parteSemDetalhe, nt, ultimoEm.GetValueOrDefault(aplicacaoId)));
         total += nt;
      }

      // Percentual: aplicação inteira ou caixinha inteira. A caixinha aparece como UMA
      // linha (nome, percentual).
      foreach (var p in PercentuaisDaMeta(metaId, ate))
      {
         // PercentuaisDaMeta keeps targets that net to zero, so they are skipped here.
         if (p.Percentual == 0) continue;
         // The value is the percentage of the base on the day, summed over the target's
         // applications.
         var fatia = ValorDoAlvo(p.AplicacaoId, p.GrupoId, p.Percentual, ate).Values.Sum();
         // A whole group becomes one row with aplicacao id 0 and its GrupoId set. A single
         // application becomes a row with its own id and its group's name.
         if (p.GrupoId is { } gId)
         {
            var nome = _conn.ExecuteScalar<string>(
               "SELECT nome FROM aplicacao_grupo WHERE id=@g", new { g = gId }) ?? $"Caixinha {gId}";
            linhas.Add(new AlocadoNaAplicacao(0, nome, nome, false, fatia, p.Data)
               { Percentual = p.Percentual, GrupoId = gId });
         }
         else if (p.AplicacaoId is { } aId)
         {
            var nome = _conn.ExecuteScalar<string>(
               "SELECT nome FROM aplicacao_financeira WHERE id=@a", new { a = aId }) ?? $"Aplicação {aId}";
            var caix = temCaixinha
               ? _conn.ExecuteScalar<string?>(
                  "SELECT g.nome FROM aplicacao_financeira x JOIN aplicacao_grupo g ON g.id = x.grupo_id "
                  + "WHERE x.id=@a", new { a = aId })
               : null;
            linhas.Add(new AlocadoNaAplicacao(aId, nome, caix, false, fatia, p.Data)
               { Percentual = p.Percentual });
         }
         total += fatia;
      }

      // Ativo: cabe no mesmo relatório.
      foreach (var l in LinhasEmAtivos(metaId, ate))
      { linhas.Add(l); total += l.Valor; }

      // Sorted by value, highest first, then by name ignoring case in the current culture.
      return new AlocadoNaMeta(
         [.. linhas.OrderByDescending(l => l.Valor).ThenBy(l => l.Nome, StringComparer.CurrentCultureIgnoreCase)],
         total);
   });

   /// <summary>As metas de etiqueta, separadas entre as que entram na projeção e as que não entram.</summary>
   public (IReadOnlyList<Meta> Entram, IReadOnlyList<Meta> Fora) MetasNaProjecao()
   {
      // Only goals of type "etiqueta" are kept, split by EntraNaProjecao.
      var etiquetas = _metas.Listar(false).Where(m => m.Tipo == "etiqueta").ToList();
      return (etiquetas.Where(m => m.EntraNaProjecao).ToList(),
         etiquetas.Where(m => !m.EntraNaProjecao).ToList());
   }

   /// <summary>
   /// Example: 12.5 becomes "12,5%", and 100 becomes "100%".
   /// </summary>
   private static string Pct(decimal p) => p.ToString("0.##", Br) + "%";

   // ── Percentual: a aplicação INTEIRA, ou a caixinha INTEIRA ──────────────────
   //
   // Valor fixo responde "R$ X fica segurado contra queda". Percentual responde a
   // OUTRA pergunta — "X% do que eu tenho nesta aplicação vai para esta meta":
   //  - na aplicação: o saldo dela todo mês, aporte, resgate, rendimento e CDI;
   //  - na caixinha: a base do dia em que a meta é lida — o que entrou e o que saiu
   //    mudam a meta sozinhos, que é o ponto de etiquetar a caixinha.
   // Valor fixo e percentual NÃO se misturam na mesma aplicação.

   private bool TemPercentual() => _temPercentual ??= _conn.ExecuteScalar<long>(
      "SELECT count(*) FROM sqlite_master WHERE type='table' "
      + "AND name='meta_alocacao_percentual'") > 0;

   private bool TemColuna(string tabela, string coluna)
   {
      try
      {
         return _conn.ExecuteScalar<long>(
            "SELECT count(*) FROM pragma_table_info(@tabela) WHERE name=@coluna",
            new { tabela, coluna }) > 0;
      }
      catch (SqliteException)
      {   // base ainda sem a tabela
         return false;
      }
   }

   /// <summary>
   /// Null, empty or unparseable text counts as 0.
   /// </summary>
   private static decimal Ler(string? v) =>
      decimal.TryParse(v, NumberStyles.Number, Inv, out var d) ? d : 0m;

   /// <summary>
   /// Same parsing as Ler, reachable from outside this class.
   /// </summary>
   internal static decimal DecimalDe(string? v) =>
      decimal.TryParse(v, NumberStyles.Number, CultureInfo.InvariantCulture, out var d) ? d : 0m;

   /// <summary>
   /// As aplicações que a caixinha COMPÕE HOJE: os itens ativos + a parte sem detalhe
   /// (REST), quando ela existe.
   /// </summary>
   public IReadOnlyList<long> AplicacoesDaCaixinha(long grupoId)
   {
      // Lists active items plus the resto, even when the resto is inactive, using the group's
      // current composition. -1 stands in for a missing resto so the parameter is never null.
      if (!TemColuna("aplicacao_financeira", "grupo_id")) return [];
      var temRestId = TemColuna("aplicacao_grupo", "resto_id");
      var restoId = temRestId
         ? _conn.ExecuteScalar<long?>(
            "SELECT resto_id FROM aplicacao_grupo WHERE id=@grupoId", new { grupoId })
         : null;
      return _conn.Query<long>(
         "SELECT id FROM aplicacao_financeira WHERE grupo_id=@grupoId "
         + "AND (ativa=1 OR id=@resto) ORDER BY id",
         new { grupoId, resto = restoId ?? -1L }).ToList();
   }

   /// <summary>
   /// A base da CAIXINHA até o dia dado = a soma da BASE de cada aplicação dela naquele
   /// dia (o saldo real delas: o que entrou e o que saiu mudam a meta sozinhos). A REST,
   /// quando existe, faz parte desta soma.
   /// </summary>
   public decimal BaseDaCaixinha(long grupoId, string? ate = null) => _timing.Run(
      "Meta.BaseDaCaixinha", () =>
   {
      // Sums each current item's base on the given day: today's composition with balances as of
      // that day.
      decimal total = 0;
      foreach (var rdtId in AplicacoesDaCaixinha(grupoId))
         total += BaseDaAplicacao(rdtId, ate);
      return total;
   });

   /// <summary>A caixinha à qual a aplicação pertence, se alguma (itens e REST valem igual).</summary>
   private long? CaixinhaDa(long aplicacaoId)
   {
      // Null when the column is missing or the application has no group.
      if (!TemColuna("aplicacao_financeira", "grupo_id")) return null;
      return _conn.ExecuteScalar<long?>(
         "SELECT grupo_id FROM aplicacao_financeira WHERE id=@aplicacaoId", new { aplicacaoId });
   }

   /// <summary>É a parte sem detalhe (REST) de uma caixinha?</summary>
   private bool EhParteSemDetalhe(long aplicacaoId)
   {
      // False when the column is missing.
      if (!TemColuna("aplicacao_grupo", "resto_id")) return false;
      return _conn.ExecuteScalar<long>(
         "SELECT count(*) FROM aplicacao_grupo WHERE resto_id=@aplicacaoId",
         new { aplicacaoId }) > 0;
   }

   /// <summary>
   /// Falls back to the id as text when the name is missing.
   /// </summary>
   private string NomeDaCaixinha(long grupoId) =>
      _conn.ExecuteScalar<string>(
         "SELECT nome FROM aplicacao_grupo WHERE id=@grupoId", new { grupoId })
      ?? $"{grupoId}";

   private string NomeDaAplicacao(long aplicacaoId) =>
      _conn.ExecuteScalar<string>(
         "SELECT nome FROM aplicacao_financeira WHERE id=@aplicacaoId", new { aplicacaoId })
      ?? $"{aplicacaoId}";

   /// <summary>
   /// Os percentuais da meta até a data, por alvo (aplicação ou caixinha), com a data
   /// do percentual mais recente.
   /// </summary>
   private IReadOnlyList<(long? AplicacaoId, long? GrupoId, decimal Percentual, string Data)>
      PercentuaisDaMeta(long metaId, string? ate)
   {
      // Same grouping as PercentuaisEmAtivos, keyed by (aplicacao_id, grupo_id). Targets that net
      // to zero are kept here.
      if (!TemPercentual()) return [];
      return _conn.Query<(long? AplicacaoId, long? GrupoId, string Percentual, string Data)>(
            "SELECT aplicacao_id, grupo_id, percentual, data FROM meta_alocacao_percentual "
            + "WHERE meta_id=@metaId" + (ate == null ? "" : " AND data <= @ate"),
            new { metaId, ate })
         .Where(x => DataCalendario.EhValida(x.Data))
         .GroupBy(x => (x.AplicacaoId, x.GrupoId))
         .Select(g => (g.Key.AplicacaoId, g.Key.GrupoId,
            Percentual: g.Sum(x => Ler(x.Percentual)),
            DataMaisRecente: g.Where(x => Ler(x.Percentual) > 0)
               .Select(x => x.Data).DefaultIfEmpty("")
               .Max(StringComparer.Ordinal)!))
         .ToList();
   }

   /// <summary>O percentual somado de UM alvo nas metas — usado para não passar de 100.</summary>
   public decimal PercentualAlocado(long? aplicacaoId, long? grupoId, string? ate = null,
      long? excetoMeta = null)
   {
      // With aplicacaoId given it filters by application; otherwise by group. Passing both as null
      // matches no row and returns 0. Only open goals count.
      if (!TemPercentual()) return 0;
      return _conn.Query<(string Percentual, string Data)>(
            "SELECT p.percentual, p.data FROM meta_alocacao_percentual p JOIN meta m ON m.id = p.meta_id "
            + "WHERE m.encerrada_em IS NULL "
            + (aplicacaoId is not null ? "AND p.aplicacao_id=@aplicacaoId" : "AND p.grupo_id=@grupoId")
            + (excetoMeta == null ? "" : " AND p.meta_id<>@excetoMeta")
            + (ate == null ? "" : " AND p.data <= @ate"),
            new { aplicacaoId, grupoId, ate, excetoMeta })
         .Where(x => DataCalendario.EhValida(x.Data))
         .Sum(x => Ler(x.Percentual));
   }

   /// <summary>
   /// Quanto um alvo percentual vale, por aplicação que o compõe: uma aplicação
   /// inteira vale só ela; uma caixinha vale a pró-rata de cada uma das aplicações
   /// que a compõem HOJE.
   /// </summary>
   private Dictionary<long, decimal> ValorDoAlvo(long? aplicacaoId, long? grupoId,
      decimal percentual, string? ate)
   {
      // A group is valued over its current items and an application over itself; with neither, the
      // result is empty. Each base is floored at 0, multiplied by the percentage, and rounded per
      // application. Example: bases 3,000.00 and 1,000.50 at 50% give 1,500.00 and 500.25. Zero
      // values are not stored.
      var por = new Dictionary<long, decimal>();
      var ids = grupoId is { } g ? (IReadOnlyList<long>)AplicacoesDaCaixinha(g)
         : aplicacaoId is { } a ? [a] : [];
      foreach (var id in ids)
      {
         var valor = Math.Round(Math.Max(0, BaseDaAplicacao(id, ate)) * percentual / 100m,
            2, MidpointRounding.AwayFromZero);
         if (valor != 0) por[id] = por.GetValueOrDefault(id) + valor;
      }
      return por;
   }

   /// <summary>Quanto os percentuais da meta valem na data.</summary>
   private decimal ValorDoPercentual(long metaId, string? ate)
   {
      // Adds up what every nonzero percentage target is worth on the day.
      decimal total = 0;
      foreach (var p in PercentuaisDaMeta(metaId, ate))
      {
         if (p.Percentual == 0) continue;
         total += ValorDoAlvo(p.AplicacaoId, p.GrupoId, p.Percentual, ate).Values.Sum();
      }
      return total;
   }


   /// <summary>
   /// O que a meta segura DE CADA APLICAÇÃO: o VALOR FIXO somado com o que o PERCENTUAL
   /// atribui (percentual × base de cada aplicação, pelo mesmo <see cref="ValorDoAlvo"/>).
   /// </summary>
   public IReadOnlyDictionary<long, decimal> ValoresPorAplicacao(long metaId,
      string? ate = null) => _timing.Run("Meta.ValoresPorAplicacao", () =>
   {
      // Fixed rows net per application. Percentage shares come from the same ValorDoAlvo used for
      // progress, so both views agree. Applications that net to zero are removed.
      var por = new Dictionary<long, decimal>();
      foreach (var (rdtId, data, valor) in _conn.Query<(long RdtId, string Data, decimal Valor)>(
         "SELECT aplicacao_id AS AplicacaoId, data AS Data, valor AS Valor FROM meta_alocacao WHERE meta_id=@id" +
         (ate == null ? "" : " AND data <= @ate"), new { id = metaId, ate }))
      {
         if (!DataCalendario.EhValida(data)) continue;
         por[rdtId] = por.GetValueOrDefault(rdtId) + valor;
      }
      foreach (var p in PercentuaisDaMeta(metaId, ate))
      {
         if (p.Percentual == 0) continue;
         foreach (var (rdtId, valor) in ValorDoAlvo(p.AplicacaoId, p.GrupoId, p.Percentual, ate))
            por[rdtId] = por.GetValueOrDefault(rdtId) + valor;
      }
      return por.Where(kv => kv.Value != 0).ToDictionary(kv => kv.Key, kv => kv.Value);
   });

   // ── Alocação: aplicação INTEIRA ─────────────────────────────────────────

   private void ExigirSemPercentualNaAplicacao(long aplicacaoId)
   {
      // Without the percentage table there is nothing to clash with. Percentages in open goals at
      // any date count.
      if (!TemPercentual()) return;
      var porAplicacao = PercentualAlocado(aplicacaoId, null);
      if (porAplicacao != 0)
         throw new InvalidOperationException(
            $"«{NomeDaAplicacao(aplicacaoId)}» já tem {Pct(porAplicacao)} alocados a metas por "
            + "percentual. Valor fixo e percentual não se misturam na mesma aplicação: aloque "
            + "por percentual, ou desaloque o percentual antes.");
      // A percentage on the whole group also blocks fixed amounts on each of its applications.
      if (CaixinhaDa(aplicacaoId) is { } porCaixinha)
      {
         var porCaixinhaInteira = PercentualAlocado(null, porCaixinha);
         if (porCaixinhaInteira != 0)
            throw new InvalidOperationException(
               $"«{NomeDaAplicacao(aplicacaoId)}» está na caixinha «{NomeDaCaixinha(porCaixinha)}», "
               + $"que tem {Pct(porCaixinhaInteira)} alocados a metas como caixinha inteira. "
               + "Aloque pela caixinha (por percentual), para o mesmo dinheiro não contar duas vezes.");
      }
   }

   /// <summary>
   /// Single gate for goals that receive asset or percentage allocations.
   /// </summary>
   private Meta MetaQueRecebe(long metaId)
   {
      var meta = _metas.Obter(metaId)
         ?? throw new ArgumentException($"Meta {metaId} não existe.", nameof(metaId));
      if (meta.Tipo == "medida")
         throw new InvalidOperationException(
            $"«{meta.Nome}» é uma meta que MEDE (independência): ela acompanha o patrimônio "
            + "inteiro contra o alvo e não reserva fatia. Não há o que alocar nela.");
      if (meta.EncerradaEm != null)
         throw new InvalidOperationException(
            $"«{meta.Nome}» foi encerrada em {meta.EncerradaEm}.");
      return meta;
   }

   public AlocacaoPercentual AlocarPercentual(long metaId, long? aplicacaoId, long? grupoId,
      decimal percentual, string dataIso) => _timing.Run("Meta.AlocarPercentual", () =>
   {
      if (!TemPercentual())
         throw new InvalidOperationException(
            "Esta base ainda não tem a alocação por percentual: abra o BRABELIX atualizado para ela migrar.");
      // Exactly one target is required; passing both or neither is refused.
      if (aplicacaoId.HasValue == grupoId.HasValue)
         throw new ArgumentException("Escolha UMA aplicação ou UMA caixinha.", nameof(aplicacaoId));
      if (percentual is <= 0 or > 100)
         throw new ArgumentException(
            $"O percentual a alocar fica entre 0% e 100% (você pediu {Pct(percentual)}).",
            nameof(percentual));
      ExigirDataValida(dataIso);

      var meta = MetaQueRecebe(metaId);
      string alvo;
      // Application target: it must not be company-owned, must not be a group's resto, must have
      // no fixed amount in any goal, and its group must not already carry a percentage.
      if (aplicacaoId is { } aId)
      {
         alvo = $"«{NomeDaAplicacao(aId)}»";
         if (EhDaEmpresa(aId))
            throw new InvalidOperationException(
               "Esta aplicação está numa conta de empresa: ela é da empresa, não entra no seu "
               + "patrimônio nem nas suas metas.");
         if (EhParteSemDetalhe(aId) && CaixinhaDa(aId) is { } gResto)
            throw new InvalidOperationException(
               $"{alvo} é a parte da caixinha «{NomeDaCaixinha(gResto)}» que os CDBs ainda não "
               + "explicam, e ela encolhe a cada CDB que entra. "
               + $"Aloque a caixinha inteira («{NomeDaCaixinha(gResto)} (inteira)»): o que entrar "
               + "nela continua na meta.");
         // No date is passed, so a fixed amount at any date blocks the percentage.
         var fixo = _aloc.AlocadoNaAplicacao(aId, null);
         if (fixo != 0)
            throw new InvalidOperationException(
               $"{alvo} já tem {Fmt(fixo)} alocados a metas em valor fixo. Valor fixo e percentual "
               + "não se misturam na mesma aplicação: desaloque o valor fixo antes, ou continue "
               + "alocando em valor.");
         if (CaixinhaDa(aId) is { } gId)
         {
            var daCaixinha = PercentualAlocado(null, gId);
            if (daCaixinha != 0)
               throw new InvalidOperationException(
                  $"{alvo} está na caixinha «{NomeDaCaixinha(gId)}», que tem {Pct(daCaixinha)} "
                  + "alocados a metas como caixinha inteira. Aloque pela caixinha.");
         }
      }
      else
      {
         // Group target: it needs at least one current item. No item may be company-owned, have a
         // fixed amount, or have its own percentage.
         var gId = grupoId!.Value;
         alvo = $"A caixinha «{NomeDaCaixinha(gId)}»";
         var itens = AplicacoesDaCaixinha(gId);
         if (itens.Count == 0)
            throw new InvalidOperationException(
               $"{alvo} ainda não tem saldo nem itens: informe o saldo dela em Aplicações antes de alocar.");
         if (itens.Any(EhDaEmpresa))
            throw new InvalidOperationException(
               $"{alvo} está numa conta de empresa: ela é da empresa, não entra no seu patrimônio "
               + "nem nas suas metas.");
         foreach (var item in itens)
         {
            var fixo = _aloc.AlocadoNaAplicacao(item, null);
            if (fixo != 0)
               throw new InvalidOperationException(
                  $"«{NomeDaAplicacao(item)}», dentro da caixinha «{NomeDaCaixinha(gId)}», já tem "
                  + $"{Fmt(fixo)} alocados a metas em valor fixo. "
                  + (EhParteSemDetalhe(item)
                     ? "Se o valor é a parte sem detalhe inteira, use «Converter para 100% da caixinha»; "
                       + "senão, desaloque o valor fixo antes."
                     : "Desaloque o valor fixo antes, para o mesmo dinheiro não contar duas vezes."));
            var porItem = PercentualAlocado(item, null);
            if (porItem != 0)
               throw new InvalidOperationException(
                  $"«{NomeDaAplicacao(item)}», dentro da caixinha «{NomeDaCaixinha(gId)}», já tem "
                  + $"{Pct(porItem)} alocados a metas. Desaloque antes de alocar a caixinha inteira.");
         }
      }

      // Takes the larger of the share by the date and the share overall, as in AlocarAtivo.
      var jaAlocado = Math.Max(
         PercentualAlocado(aplicacaoId, grupoId, dataIso),
         PercentualAlocado(aplicacaoId, grupoId));
      if (jaAlocado + percentual > 100m)
         throw new InvalidOperationException(
            $"{alvo} já tem {Pct(jaAlocado)} alocados a metas: sobram "
            + $"{Pct(Math.Max(0, 100m - jaAlocado))}. "
            + $"Não dá para alocar {Pct(percentual)} em «{meta.Nome}».");

      // Stored as a positive movement row.
      return InserirPercentual(metaId, aplicacaoId, grupoId, percentual, dataIso, MotivoPctAlocacao);
   });

   public AlocacaoPercentual DesalocarPercentual(long metaId, long? aplicacaoId, long? grupoId,
      decimal percentual, string dataIso) => _timing.Run("Meta.DesalocarPercentual", () =>
   {
      if (!TemPercentual())
         throw new InvalidOperationException("Esta base ainda não tem a alocação por percentual.");
      if (aplicacaoId.HasValue == grupoId.HasValue)
         throw new ArgumentException("Escolha UMA aplicação ou UMA caixinha.", nameof(aplicacaoId));
      if (percentual <= 0)
         throw new ArgumentException("O percentual a tirar tem de ser positivo.", nameof(percentual));
      ExigirDataValida(dataIso);

      // Matches the exact (application, group) pair, with null equal to null, across all dates.
      var alocadoNestaMeta = PercentuaisDaMeta(metaId, null)
         .Where(p => p.AplicacaoId == aplicacaoId && p.GrupoId == grupoId).Sum(p => p.Percentual);
      if (percentual > alocadoNestaMeta)
         throw new InvalidOperationException(
            $"Esta meta tem {Pct(alocadoNestaMeta)} deste alvo. Não dá para tirar {Pct(percentual)}.");

      // Stored as a negative movement row.
      return InserirPercentual(metaId, aplicacaoId, grupoId, -percentual, dataIso, MotivoPctManual);
   });

   private AlocacaoPercentual InserirPercentual(long metaId, long? aplicacaoId, long? grupoId,
      decimal percentual, string dataIso, string motivo)
   {
      // Same insert pattern as InserirAtivo: invariant text for the percentage and a UTC
      // timestamp.
      var id = _conn.ExecuteScalar<long>(
         "INSERT INTO meta_alocacao_percentual(meta_id, aplicacao_id, grupo_id, percentual, data, motivo, criado_em) "
         + "VALUES(@metaId, @aplicacaoId, @grupoId, @p, @dataIso, @motivo, @agora); SELECT last_insert_rowid();",
         new
         {
            metaId,
            aplicacaoId,
            grupoId,
            p = percentual.ToString(Inv),
            dataIso,
            motivo,
            agora = DateTime.UtcNow.ToString("o", Inv)
         });
      return new AlocacaoPercentual(id, metaId, aplicacaoId, grupoId, percentual, dataIso, motivo);
   }

   /// <summary>
   /// No date limit, floored at zero.
   /// </summary>
   public decimal PercentualLivre(long? aplicacaoId, long? grupoId) =>
      Math.Max(0m, 100m - PercentualAlocado(aplicacaoId, grupoId));

   // ── Conversão: parte sem detalhe inteira → 100% da caixinha ────────────────

   public IReadOnlyList<CaixinhaParaConverter> CaixinhasParaConverter(long metaId)
   {
      // Only groups with a resto are candidates.
      if (!TemPercentual() || !TemColuna("aplicacao_grupo", "resto_id")) return [];
      var lista = new List<CaixinhaParaConverter>();
      foreach (var (grupoId, restoId, nome) in _conn.Query<(long, long, string)>(
         "SELECT id, resto_id, nome FROM aplicacao_grupo WHERE resto_id IS NOT NULL"))
      {
         // The with expression sets Caixinha from the name returned by this query.
         if (Conversao(metaId, grupoId, restoId) is { } conversao)
            lista.Add(conversao with { Caixinha = nome });
      }
      return lista;
   }

   /// <summary>
   /// A meta pode trocar o valor fixo na parte sem detalhe pela caixinha inteira quando
   /// segura a parte inteira e nenhuma outra alocação toca a caixinha.
   /// </summary>
   private CaixinhaParaConverter? Conversao(long metaId, long grupoId, long restoId)
   {
      // This goal's net fixed amount in the resto must be positive.
      var fixo = _aloc.PorMetaNaAplicacao(restoId, null)
         .Where(x => x.Item1 == metaId).Sum(x => x.Item2);
      if (fixo <= 0) return null;
      var baseResto = BaseDaAplicacao(restoId);
      // It must cover the resto's full base within half a cent. Example: with a base of 1,000.00,
      // 999.996 passes and 999.99 fails.
      if (fixo < baseResto - 0.005m) return null;
      // Every group item must be untouched by other goals. No item other than the resto may hold a
      // fixed amount, and no item or the group may hold a percentage.
      if (PercentualAlocado(null, grupoId) != 0) return null;
      foreach (var id in AplicacoesDaCaixinha(grupoId))
      {
         var porMeta = _aloc.PorMetaNaAplicacao(id, null);
         if (porMeta.Any(x => x.Item1 != metaId && x.Item2 != 0)) return null;
         if (id != restoId && porMeta.Any(x => x.Item2 != 0)) return null;
         if (PercentualAlocado(id, null) != 0) return null;
      }
      return new CaixinhaParaConverter(grupoId, NomeDaCaixinha(grupoId), restoId, fixo, baseResto);
   }

   public string ConverterParaCaixinhaInteira(long metaId, long grupoId, string dataIso) =>
      _timing.Run("Meta.ConverterParaCaixinhaInteira", () =>
   {
      ExigirDataValida(dataIso);
      var meta = MetaQueRecebe(metaId);
      // Null when the column is missing or the group has no resto, which leads to the exception
      // below.
      var restoId = TemColuna("aplicacao_grupo", "resto_id")
         ? _conn.ExecuteScalar<long?>(
            "SELECT resto_id FROM aplicacao_grupo WHERE id=@grupoId", new { grupoId })
         : null;
      if (restoId is not { } resto || Conversao(metaId, grupoId, resto) is not { } conversao)
         throw new InvalidOperationException(
            $"«{meta.Nome}» não tem a parte sem detalhe inteira da caixinha «{NomeDaCaixinha(grupoId)}» "
            + "em valor fixo, ou outra meta já tem parte desta caixinha: "
            + "não há o que converter. Para alocar a caixinha inteira, use o percentual.");

      // Removes the goal's full fixed amount from the resto and adds 100% of the group on the same
      // date, so the goal switches from the fixed amount to the group's whole base.
      Atomico.Executar(_conn, "converter_para_caixinha_inteira", () =>
      {
         _aloc.Inserir(MetaAlocacao.Desalocar(metaId, resto, conversao.Fixo, dataIso, false));
         InserirPercentual(metaId, null, grupoId, 100m, dataIso, MotivoPctConversao);
      }, null);
      // The amount shown is the group's base with no date limit.
      return $"«{meta.Nome}» agora tem 100% da caixinha «{conversao.Caixinha}» "
         + $"({Fmt(BaseDaCaixinha(grupoId))} hoje). Os CDBs que entrarem nela e o rendimento contam sozinhos.";
   });
}
