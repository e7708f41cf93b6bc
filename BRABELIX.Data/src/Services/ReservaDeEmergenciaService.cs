using System.Data;
using System.Globalization;
using System.Text.Json;
using Dapper;
using Microsoft.Data.Sqlite;
using BRABELIX.Data.Domain;
using BRABELIX.Data.Infra;
using BRABELIX.Data.Repositories;

namespace BRABELIX.Data.Services;

/// <summary>
/// Sugestão da Reserva de Emergência: lê a despesa dos meses cheios da janela,
/// deixa de fora receita, não-consumo, fora da cesta e os motivos de fora da
/// reserva, e devolve a média mensal multiplicada pelos meses escolhidos.
/// Só lê o banco para a sugestão; grava apenas a escolha do dono e o valor mantido.
/// </summary>
public sealed class ReservaDeEmergenciaService
{
    /// Quantidade de meses de despesa sugerida por padrão.
    public const int MesesPadrao = 6;

    /// Quantos meses cheios, anteriores ao mês corrente, entram na janela.
    public const int JanelaEmMeses = 12;

    public const int MesesMinimo = 1;
    public const int MesesMaximo = 36;

    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    private readonly SqliteConnection _conn;
    private readonly KakeiboService _kakeibo;
    private readonly TimedExecutor _timing;

    public ReservaDeEmergenciaService(SqliteConnection conn, TimedExecutor? timing = null)
    {
        DataMapping.Ensure();
        _conn = conn;
        _timing = timing ?? new TimedExecutor();
        _kakeibo = new KakeiboService(conn, _timing);
    }

    /// Os meses da janela de sugestão — os N anteriores ao mês corrente.
    /// Não entra o mês corrente: ele costuma estar no meio e sub-representa a
    /// despesa, o que derrubaria a média comparando meses cheios com um parcial.
    public static IReadOnlyList<string> Janela(string hojeIso)
    {
        // Only the first ten characters are parsed, so a full timestamp is accepted as long as it
        // begins with yyyy-MM-dd.
        var b = DateTime.ParseExact(hojeIso[..10], "yyyy-MM-dd", Inv);
        var primeiroDoMes = new DateTime(b.Year, b.Month, 1);
        // Oldest month first; with a day in March, the window runs from March of the previous year
        // to February.
        return Enumerable.Range(1, JanelaEmMeses)
            .Reverse()
            .Select(i => primeiroDoMes.AddMonths(-i).ToString("yyyy-MM", Inv))
            .ToList();
    }

    /// A sugestão que a tela mostra. `meses` é o marco escolhido pelo dono;
    /// `modo` é o modo da reserva (um modo desconhecido vira "atual").
    /// O `hojeIso` vem de quem chama, para que o teste possa fixar o dia.
    public ReservaSugerida Sugerir(string hojeIso, int meses = MesesPadrao, string modo = ModoDaReserva.Atual)
        => _timing.Run("Reserva.Sugerir", () =>
        {
            // Out-of-range months throw rather than clamp, while an unknown mode silently becomes
            // "atual".
            if (meses is < MesesMinimo or > MesesMaximo)
                throw new ArgumentOutOfRangeException(nameof(meses),
                    $"A reserva vai de {MesesMinimo} a {MesesMaximo} meses de despesa.");
            if (!ModoDaReserva.EhModo(modo)) modo = ModoDaReserva.Atual;

            var janela = Janela(hojeIso);
            var janelaJson = JsonSerializer.Serialize(janela);

            // As categorias entram com o pai, para subir a árvore até o código do grupo.
            var cats = _conn.Query<(long Id, long? PaiId, string Codigo, string Nome)>(
                    "SELECT id AS Id, pai_id AS PaiId, codigo AS Codigo, nome AS Nome FROM categoria")
                .ToDictionary(c => c.Id);

            // Código de uma categoria pela árvore, SUBINDO até achar um código.
            // O teto garante a parada de um eventual ciclo na árvore.
            const int TetoDaCadeia = 16;
            string? Grupo(long id)
            {
                long? no = id;
                // The loop stops on a missing id, a null parent or after TetoDaCadeia steps, so a
                // cycle in pai_id returns null instead of looping.
                for (int g = 0; g < TetoDaCadeia && no is { } n && cats.TryGetValue(n, out var dados); g++)
                {
                    if (!string.IsNullOrEmpty(dados.Codigo))
                        return dados.Codigo;
                    no = dados.PaiId;
                }
                return null;
            }

            // No modo "essencial" só entra o grupo de sobrevivência; nos demais, tudo.
            bool Aparece(string grupo)
                => modo != "essencial" || grupo == "sobrevivencia";

            // Despesa por mês e categoria de folha.
            var porMes = janela.ToDictionary(m => m, _ => new Dictionary<long, (string Grupo, decimal Total)>());

            var mesTemLancamento = new HashSet<string>();
            var foraQtd = MotivoForaDaReserva.Todos.ToDictionary(m => m, _ => 0);
            var foraSoma = MotivoForaDaReserva.Todos.ToDictionary(m => m, _ => 0m);
            int despesa = 0;   // lançamentos de despesa sem grupo de Kakeibo

            var linhas = _conn.Query<(string Comp, decimal Valor, long? CategoriaId, string Natureza, string Kakeibo)>(
                @"SELECT substr(l.data,1,7) AS Comp, l.valor AS Valor, l.categoria_id AS CategoriaId,
                         c.natureza AS Natureza, c.kakeibo AS Kakeibo
                    FROM lancamento_por_parte l
                    LEFT JOIN categoria c ON c.id = l.categoria_id
                   WHERE substr(l.data,1,7) IN (SELECT value FROM json_each(@ids))
                     AND l.transferencia_id IS NULL
                     AND " + DataCalendario.SqlLenteEmReais("l.data", "l.conta_id"),
                new { ids = janelaJson });

            foreach (var (comp, valor, categoriaId, natureza, kakeibo) in linhas)
            {
                mesTemLancamento.Add(comp);
                if (categoriaId is null)
                {
                    // Despesa sem categoria fica fora da média e é contada à parte.
                    if (valor >= 0) continue;                // crédito nenhum
                    foraQtd["sem_categoria"]++;
                    foraSoma["sem_categoria"] += -valor;
                    continue;
                }

                if (natureza == "receita" || natureza == "nao_consumo") continue;
                if (kakeibo == "fora_da_cesta") continue;

                // Expenses are stored as negative amounts, so the sign is flipped; a refund in a
                // basket category becomes a negative value and lowers that month's total.
                decimal d = -valor;                              // despesa é negativa
                // The reason is found from the code of the nearest ancestor that has one, so a
                // leaf without a code inherits its group's exclusion.
                var motivo = MotivoForaDaReserva.PeloCodigo(Grupo(categoriaId.Value));
                if (motivo is not null)
                {
                    foraQtd[motivo]++;
                    foraSoma[motivo] += d;
                    continue;
                }
                // An unknown Kakeibo group keeps the entry out of the average; only entries whose
                // nature is "despesa" are counted in the separate tally.
                if (!GrupoKakeibo.EhGrupo(kakeibo))
                {
                    // Sem grupo de Kakeibo: não entra na média, só é contada.
                    if (natureza == "despesa") despesa++;
                    continue;
                }

                // Accumulates per leaf category within the month; the last Kakeibo group seen for
                // that category is the one kept.
                decimal acum = porMes[comp].TryGetValue(categoriaId.Value, out var av) ? av.Total : 0;
                porMes[comp][categoriaId.Value] = (kakeibo, acum + d);
            }

            // A month counts toward the average only if its basket total is positive; months with
            // no entries, or whose credits cancel the debits, are left out so they do not pull the
            // mean down. Example: twelve months in the window, nine with positive spend, so totals
            // are divided by 9, not 12.
            var usados = janela.Where(c => porMes[c].Values.Sum(x => x.Total) > 0).ToList();

            // Months that had entries but no positive basket spend are reported apart, so the
            // screen can say why fewer months were averaged.
            var mesesSemConsumo = janela
                .Where(c => mesTemLancamento.Contains(c) && !usados.Contains(c))
                .ToList();

            var foras = MotivoForaDaReserva.Todos
                .Select(m => new ForaDaReserva(m, foraQtd[m], Math.Round(foraSoma[m], 2, MidpointRounding.AwayFromZero)))
                .ToList();

            int semCategoria = foraQtd["sem_categoria"];
            decimal semCategoriaTotal = foraSoma["sem_categoria"];

            // With no usable month, the result carries zero average and target and null first and
            // last months, but still reports exclusions and months without consumption.
            if (usados.Count == 0)
                return new ReservaSugerida(modo, meses, 0, null, null, 0, 0, semCategoria, despesa, semCategoriaTotal)
                {
                    Fora = foras,
                    MesesSemConsumo = mesesSemConsumo,
                };

            // Divides by the number of months used, not by the window size, and rounds to cents
            // half away from zero. Example: 10000.00 over 3 months gives 3333.33.
            decimal Media(decimal total)
                => Math.Round(total / usados.Count, 2, MidpointRounding.AwayFromZero);

            // Tudo o que entrou na cesta por categoria, SOMADO sobre os meses usados.
            var porCategoria = new Dictionary<long, (string Grupo, decimal Total)>();
            foreach (var ct in usados)
                foreach (var (catId, gt) in porMes[ct])
                    porCategoria[catId] = (gt.Grupo, (porCategoria.TryGetValue(catId, out var av) ? av.Total : 0) + gt.Total);

            // Os grupos aparecem sempre, mesmo zerados.
            var porGrupo = GrupoKakeibo.Todos
                .Select(g => new GrupoNaReserva(
                    g,
                    Media(porCategoria.Values.Where(x => x.Grupo == g).Sum(x => x.Total)),
                    Aparece(g)))
                .ToList();

            // Sum over all used months of the visible groups; Media then turns it into the monthly
            // average.
            decimal cestaCheia = porCategoria
                .Where(kv => Aparece(kv.Value.Grupo))
                .Sum(kv => kv.Value.Total);

            // Top five categories by total spend, ties broken by name ordinally so the order is
            // stable; a category missing from the tree shows an empty name.
            var maiores = porCategoria
                .Where(kv => Aparece(kv.Value.Grupo) && kv.Value.Total > 0)
                .Select(kv => new CategoriaNaReserva(
                    cats.TryGetValue(kv.Key, out var c) ? c.Nome : "",
                    kv.Value.Grupo,
                    kv.Value.Total,
                    Media(kv.Value.Total)))
                .OrderByDescending(c => c.Total)
                .ThenBy(c => c.Nome, StringComparer.Ordinal)
                .Take(5)
                .ToList();

            decimal despesaCheia = Media(cestaCheia);
            // The target is rounded again after multiplying. Example: 3333.33 a month for 6 months
            // gives 19999.98.
            decimal alvo = Math.Round(despesaCheia * meses, 2, MidpointRounding.AwayFromZero);

            return new ReservaSugerida(modo, meses,
                usados.Count, usados[0], usados[^1],
                despesaCheia, alvo,
                semCategoria, despesa, semCategoriaTotal)
            {
                PorGrupo = porGrupo,
                Maiores = maiores,
                Fora = foras,
                MesesSemConsumo = mesesSemConsumo,
            };
        });

    /// Quantos meses de despesa a reserva atual cobre, com uma casa decimal;
    /// null quando não há despesa média.
    public static decimal? MesesCobertos(decimal reservaAtual, decimal despesaMedia)
        => despesaMedia <= 0
            ? null
            : Math.Round(reservaAtual / despesaMedia, 1, MidpointRounding.AwayFromZero);

    /// Diferença relativa a partir da qual o aviso aparece.
    public const decimal LimiarDoAviso = 0.10m;

    /// O aviso do mês: devolve a sugestão apenas quando o dono já escolheu
    /// marco e modo, há histórico, e o sugerido se afasta mais que o limiar
    /// tanto do alvo vigente quanto do valor que o dono decidiu manter.
    public ReservaSugerida? AvisoDoMes(long metaId, decimal alvoVigente, string hojeIso)
    {
        // Relative difference against the reference; a zero or negative reference never counts as
        // far. Example: 11500 against 10000 is 15%, above the 10% threshold.
        bool Longe(decimal sugerido, decimal referencia)
            => referencia > 0 && Math.Abs(sugerido - referencia) / referencia > LimiarDoAviso;

        var esc = Escolha(metaId);
        // No warning before the owner has chosen a mark, or when there is no current target to
        // compare against.
        if (esc is null || alvoVigente <= 0) return null;

        var sug = Sugerir(hojeIso, esc.Value.Meses, esc.Value.Modo);

        if (!sug.TemHistorico || sug.Alvo <= 0) return null;

        // Avisa APENAS em contradição com o alvo vigente.
        if (Longe(sug.Alvo, alvoVigente) == false) return null;

        // O dono respondeu com "manter X": o aviso só volta quando o sugerido
        // se afasta do valor mantido.
        var keepSuggestion = Mantido(metaId);
        // Once the owner kept a value, the warning stays silent until the suggestion also moves
        // more than the threshold from that kept value.
        if (keepSuggestion != null && !Longe(sug.Alvo, keepSuggestion.Value))
            return null;

        return sug;
    }

    // ─── ESCOLHA (tabela preferencia) ─────────────────────────────────────

    private static string Chave(long metaId) => "meta.reserva." + metaId.ToString(Inv);
    /// <summary>
    /// The kept value lives under its own key next to the choice, so saving a new choice leaves it
    /// in place.
    /// </summary>
    private static string ChaveMantido(long metaId) => Chave(metaId) + ".mantido";

    /// GRAVA a escolha — o marco e o modo, no formato "meses;modo".
    public void GravarEscolha(long metaId, int meses, string modo)
        => new PreferenciaRepository(_conn).Definir(Chave(metaId), meses.ToString(Inv) + ";" + (ModoDaReserva.EhModo(modo) ? modo : ModoDaReserva.Atual));

    /// A última escolha do dono para esta meta, ou null se ele ainda não definiu
    /// ou se o valor gravado não é válido.
    /// A chave carrega {meta}: escolha de uma meta não vale para outra.
    public (int Meses, string Modo)? Escolha(long metaId)
    {
        var valor = new PreferenciaRepository(_conn).Obter(Chave(metaId));
        if (valor is null) return null;
        var partes = valor.Split(';');
        // NumberStyles.None rejects signs and spaces, so a malformed stored choice reads as no
        // choice at all.
        if (!int.TryParse(partes[0], NumberStyles.None, Inv, out int meses)
            || meses is < MesesMinimo or > MesesMaximo)
            return null;
        // A missing or unknown mode after the semicolon falls back to "atual".
        return (meses, partes.Length > 1 && ModoDaReserva.EhModo(partes[1]) ? partes[1] : ModoDaReserva.Atual);
    }
    /// MANTER X — o gesto da resposta à contradição: grava o valor que o dono
    /// decidiu segurar.
    public void Manter(long metaId, decimal sugestaoRecusada)
        => new PreferenciaRepository(_conn).Definir(ChaveMantido(metaId),
            sugestaoRecusada.ToString(Inv));

    /// O valor que o dono segura na resposta à contradição, ou null.
    public decimal? Mantido(long metaId)
        => decimal.TryParse(new PreferenciaRepository(_conn).Obter(ChaveMantido(metaId)),
            NumberStyles.Number, Inv, out var d) ? d : null;
}
