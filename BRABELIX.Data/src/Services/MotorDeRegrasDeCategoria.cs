using System.Globalization;
using System.Text.RegularExpressions;
using Dapper;
using BRABELIX.Data.Domain;
using BRABELIX.Data.Repositories;
using Microsoft.Data.Sqlite;

namespace BRABELIX.Data.Services;

/// <summary>Le, grava, remove e testa as regras de categorização automática, e conta quanto cada uma pega.</summary>
public sealed class MotorDeRegrasDeCategoria
{
    public const string E = "e";
    public const string ComecaCom = "comeca";
    public const string Contem = "contem";

    public static readonly IReadOnlyList<string> Operadores = new[] { E, ComecaCom, Contem };

    private static readonly Regex FeitoEm = new(@"\(\s*feito em [^)]*\)", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>Condição SQL (sobre o alias <c>l</c>) de um lançamento sem categoria que nenhum outro módulo reclama.</summary>
    public const string SqlSemCategoria =
        "l.categoria_id IS NULL AND l.transferencia_id IS NULL AND l.parcela_id IS NULL AND l.compra_parcelada_id IS NULL"
        + " AND NOT EXISTS (SELECT 1 FROM evento_aplicacao e WHERE e.lancamento_id = l.id)"
        + " AND NOT EXISTS (SELECT 1 FROM operacao o WHERE o.lancamento_id = l.id)"
        + " AND NOT EXISTS (SELECT 1 FROM evento_exterior x WHERE x.lancamento_id = l.id)"
        + " AND NOT EXISTS (SELECT 1 FROM cripto_operacao q WHERE q.lancamento_id = l.id)";

    private readonly SqliteConnection _conn;

    /// <summary>
    /// The connection is neither opened nor disposed here.
    /// </summary>
    public MotorDeRegrasDeCategoria(SqliteConnection conn)
    {
        _conn = conn;
    }

    /// <summary>
    /// Invariant culture, so the decimal separator is ".". Text that is not a number throws.
    /// </summary>
    private static decimal? Dec(string? s) => s is null ? null : decimal.Parse(s, NumberStyles.Number, CultureInfo.InvariantCulture);

    /// <summary>
    /// Rounds to two places and always writes two decimals, so the IS comparisons match the same
    /// amount. For example, 12.5 is stored as "12.50" and 3.456 as "3.46".
    /// </summary>
    private static string? Txt(decimal? d) => d is { } v ? decimal.Round(v, 2).ToString("0.00", CultureInfo.InvariantCulture) : null;

    /// <summary>True se já existe a coluna que guarda a natureza da conta de cada regra.</summary>
    private bool TemNatureza() => _conn.ExecuteScalar<long>(
        "SELECT count(*) FROM pragma_table_info('regra_categoria') WHERE name='natureza_conta'") > 0;

    /// <summary>Filtro extra do WHERE que restringe às regras sem natureza de conta, quando a coluna existe.</summary>
    private string SemNatureza() => TemNatureza() ? " AND natureza_conta IS NULL" : "";

    // ------------------------------------------------------------------ consultar

    /// <summary>Todas as regras, com o nome da categoria e da conta, da mais recentemente atualizada para a mais antiga
    ///   (o <c>id</c> desempata).</summary>
    public IReadOnlyList<RegraDeCategoria> Regras()
    {
        // The column is read only when it exists, so older tables still load.
        var guardaNatureza = TemNatureza();
        // Maps account id to the person's nature, skipping nulls. The same dictionary is shared by
        // every rule.
        IReadOnlyDictionary<long, string> naturezas = _conn.Query<(long Id, string Natureza)>(
            @"SELECT k.id, p.natureza FROM conta k JOIN pessoa p ON p.id = k.pessoa_id WHERE p.natureza IS NOT NULL")
            .ToDictionary(x => x.Id, x => x.Natureza);
        var linhas = _conn.Query<Linha>(@"SELECT r.id AS Id, r.chave AS Chave, r.operador AS Operador, r.conta_id AS ContaId, k.nome AS Conta,
                r.valor_min AS ValorMin, r.valor_max AS ValorMax,
                r.categoria_id AS CategoriaId, c.nome AS Categoria, c.ativa AS Ativa, c.tratamento AS Tratamento, c.natureza AS Natureza,
                r.nome AS Nome, r.etiqueta AS Etiqueta,
                r.vezes AS Vezes, r.atualizado_em AS AtualizadoEm, r.criado_em AS CriadoEm" + (guardaNatureza ? ", r.natureza_conta AS NaturezaDaConta " : " ") + @"
                FROM regra_categoria r JOIN categoria c ON c.id = r.categoria_id LEFT JOIN conta k ON k.id = r.conta_id
                ORDER BY r.atualizado_em DESC, r.id DESC");
        // Any non-zero ativa counts as active.
        return linhas
            .Select(l => new RegraDeCategoria(l.Id, l.Chave, l.Operador, l.ContaId, l.Conta, Dec(l.ValorMin), Dec(l.ValorMax),
                l.CategoriaId, l.Categoria.Trim(), l.Ativa != 0, !string.IsNullOrWhiteSpace(l.Tratamento), l.Nome, l.Etiqueta, (int)l.Vezes,
                l.AtualizadoEm, l.CriadoEm, l.Natureza)
            { NaturezaDaConta = l.NaturezaDaConta, NaturezasDasContas = naturezas })
            .ToList();
    }

    // ------------------------------------------------------------------ avaliar (no papel)

    /// <summary>Que regra vence para uma descrição já normalizada.
    ///   <para>Só regras de categoria ativa e que cabem no sinal do valor entram. Entre as que casam, vence a de mais
    ///   pontos; no empate, a da natureza da conta, depois a atualizada mais recentemente e por fim o maior id.
    ///   Nome e etiqueta vêm da regra mais forte que os tenha.
    ///   Se nenhuma casa e <paramref name="comAproximacao"/> está ligado, pega a regra simples mais parecida que cabe na conta.</para></summary>
    public static ResultadoDasRegras? Avaliar(IReadOnlyList<RegraDeCategoria> regras, string? chaveDaLinha, long? contaId, decimal? valor,
        bool comAproximacao, bool soDescricao = false)
    {
        // An empty key matches nothing and is never approximated.
        if (string.IsNullOrEmpty(chaveDaLinha)) return null;
        // Simple rules whose key the repository calls generic are dropped, and so are rules whose
        // category sign does not fit the value. This filter applies to both the exact match and
        // the approximation below.
        regras = regras
            .Where(r => (!r.Simples || !RegraDeCategoriaRepository.ChaveGenerica(r.Chave)) && CabeNoSinal(r, valor))
            .ToList();

        // Sorted ascending so the strongest rule ends up last: more points, then a rule of the
        // account's nature, then the later atualizado_em, then the larger id. The ordinal string
        // comparison sorts correctly only because every timestamp is written as UTC in the "O"
        // format, which has a fixed width.
        var casadas = regras
            .Where(r => r.CategoriaAtiva && (!soDescricao || r.SoDescricao) && r.Casa(chaveDaLinha, contaId, valor))
            .OrderBy(r => r.Pontos)
            .ThenBy(r => r.DaNaturezaDaConta(contaId) ? 1 : 0)
            .ThenBy(r => r.AtualizadoEm, StringComparer.Ordinal)
            .ThenBy(r => r.Id)
            .ToList();
        if (casadas.Count > 0)
        {
            string? nome = null;
            string? etiqueta = null;
            // Later rules are stronger, so a non-blank name or tag from a stronger rule overwrites
            // one from a weaker rule. A blank value never clears an earlier one, so the name can
            // come from a different rule than the winner.
            foreach (var r in casadas)
            {
                if (!string.IsNullOrWhiteSpace(r.Nome)) nome = r.Nome;
                if (!string.IsNullOrWhiteSpace(r.Etiqueta)) etiqueta = r.Etiqueta;
            }
            var vencedora = casadas[casadas.Count - 1];
            return new ResultadoDasRegras(vencedora, vencedora.CategoriaId, nome, etiqueta, false);
        }

        // Approximation considers only active simple rules that fit the account.
        if (!comAproximacao) return null;
        var parecidas = regras
            .Where(r => r.CategoriaAtiva && r.Simples && r.CabeNaConta(contaId))
            .OrderBy(r => !r.DaNaturezaDaConta(contaId) ? 1 : 0)
            .ToList();
        // Rules of the account's nature come first in the list handed to the approximation. First
        // below assumes the returned id is one of the ids passed in.
        if (RegraDeCategoriaRepository.MelhorAproximacao(chaveDaLinha, parecidas.Select(r => (r.Chave, r.Id))) is not { } idAprox)
            return null;
        var aproximada = parecidas.First(r => r.Id == idAprox);
        return new ResultadoDasRegras(aproximada, aproximada.CategoriaId, null, null, true);
    }

    /// <summary>Regra de categoria de despesa não pega entrada, e de receita não pega saída; valor ausente ou zero cabe em todas.</summary>
    private static bool CabeNoSinal(RegraDeCategoria r, decimal? valor)
    {
        // A positive value cannot take a "despesa" rule and a negative value cannot take a
        // "receita" rule. Null or zero fits any rule.
        if (valor is { } v && v != 0)
            return !(v > 0 && r.Natureza == "despesa") && !(v < 0 && r.Natureza == "receita");
        return true;
    }

    /// <summary>Que categoria apareceria para esta descrição, se o lançamento subisse agora?</summary>
    public ResultadoDasRegras? Avaliar(string? descricao, long? contaId, decimal? valor, bool comAproximacao = true)
        => Avaliar(Regras(), RegraDeCategoriaRepository.Normalizar(descricao), contaId, valor, comAproximacao, soDescricao: false);

    /// <summary>Grava a regra. Se já existe outra com a mesma descrição normalizada, operador, conta e valor,
    ///   troca o que ela faz (categoria, nome, etiqueta) em vez de deixar a mesma pergunta duas vezes na lista.
    ///   A conta e os valores se comparam com <c>IS</c>, para que <c>NULL</c> case com <c>NULL</c>.</summary>
    public (long id, bool criada) Criar(NovaRegraDeCategoria n)
    {
        (var chave, var nome, var etiqueta) = Conferir(n);
        var agora = DateTimeOffset.UtcNow.ToString("O");
        var parametros = new { chave, op = n.Operador, conta = n.ContaId, vmin = Txt(n.ValorMin), vmax = Txt(n.ValorMax), cat = n.CategoriaId, nome, etiqueta, agora };
        const string periodo = "chave=@chave AND operador=@op AND conta_id IS @conta AND valor_min IS @vmin AND valor_max IS @vmax";
        // Only rules with no account nature are considered for overwriting, so a nature-specific
        // rule with the same conditions is left alone and a new row is inserted. If several rows
        // match, the first one returned is updated.
        var existente = _conn.ExecuteScalar<long?>(
            $"SELECT id FROM regra_categoria WHERE {periodo}" + SemNatureza(), parametros);
        if (existente is { } regraId)
        {
            // Conditions, vezes and criado_em are kept; only what the rule does is replaced.
            _conn.Execute("UPDATE regra_categoria SET categoria_id=@cat, nome=@nome, etiqueta=@etiqueta, atualizado_em=@agora WHERE id=@id",
                new { cat = parametros.cat, nome = parametros.nome, etiqueta = parametros.etiqueta, agora = parametros.agora, id = regraId });
            return (regraId, false);
        }
        // A new rule starts with vezes at 1, and atualizado_em equal to criado_em.
        var novoId = _conn.ExecuteScalar<long>(
            @"INSERT INTO regra_categoria(chave, operador, conta_id, valor_min, valor_max, categoria_id, nome, etiqueta, vezes, atualizado_em, criado_em)
               VALUES(@chave, @op, @conta, @vmin, @vmax, @cat, @nome, @etiqueta, 1, @agora, @agora);
               SELECT last_insert_rowid();",
            parametros);
        return (novoId, true);
    }

    /// <summary>Confere uma regra digitada (de <see cref="Criar"/> ou <see cref="Editar"/>) e devolve
    ///   (descrição normalizada, nome, etiqueta) já aparados.</summary>
    private (string chave, string? nome, string? etiqueta) Conferir(NovaRegraDeCategoria n)
    {
        if (!Operadores.Contains(n.Operador))
            throw new ArgumentException("Escolha como a descrição se compara: é, começa com ou contém.");
        var chave = RegraDeCategoriaRepository.Normalizar(n.Texto);
        // An empty normalised key would match every description, so it is rejected.
        if (chave.Length == 0)
            throw new ArgumentException("A descrição da regra ficou vazia: o BRABELIX ignora números, acentos, pontuação e palavras de uma letra. Escreva uma palavra do nome que aparece no extrato.");
        // Both values or neither. Equal values mean "igual a"; for example, min 10 and max 5 is
        // rejected below.
        if ((n.ValorMin is null) != (n.ValorMax is null))
            throw new ArgumentException("Para a condição de valor, informe o valor (igual a) ou os dois limites (entre).");
        if (n.ValorMin is { } a && n.ValorMax is { } b)
        {
            if (a < 0 || b < 0) throw new ArgumentException("O valor da regra é sem sinal: vale para entrada e saída do mesmo tamanho.");
            if (b < a) throw new ArgumentException("No «valor entre», o primeiro valor tem de ser o menor.");
        }
        var ativa = _conn.ExecuteScalar<long?>("SELECT ativa FROM categoria WHERE id=@id", new { id = n.CategoriaId });
        // A missing category reads as null and fails the same way as an inactive one.
        if (ativa is null or 0) throw new ArgumentException("Escolha uma categoria ativa para a regra.");
        // Não há FK para a conta nesta tabela: um id que não existe mais viraria uma regra que não casa nunca.
        if (n.ContaId is { } contaEscolhida && _conn.ExecuteScalar<long>("SELECT count(*) FROM conta WHERE id=@conta", new { conta = contaEscolhida }) == 0)
            throw new ArgumentException("A conta escolhida não existe mais. Escolha outra conta ou «qualquer conta».");
        var nome = string.IsNullOrWhiteSpace(n.Nome) ? null : n.Nome.Trim();
        var etiqueta = string.IsNullOrWhiteSpace(n.Etiqueta) ? null : n.Etiqueta.Trim();
        return (chave, nome, etiqueta);
    }

    /// <summary>Troca todas as condições de uma regra que já existe, mantendo o id e as vezes.
    ///   Se as condições novas coincidem com as de outra regra, nada se grava e sai erro.</summary>
    /// <returns>Quantas linhas da tabela de regras foram alteradas.</returns>
    public int Editar(long regraId, NovaRegraDeCategoria n)
    {
        var (chave, nome, etiqueta) = Conferir(n);
        // Se o texto digitado é exatamente a chave bruta já gravada, ela é mantida em vez da normalizada.
        var antiga = _conn.ExecuteScalar<string>("SELECT chave FROM regra_categoria WHERE id=@regraId", new { regraId });
        // The comparison is ordinal after trimming. If the text differs by case, the normalised
        // key replaces the stored one.
        if (antiga is not null && string.Equals((n.Texto ?? "").Trim(), antiga, StringComparison.Ordinal)) chave = antiga;
        var parametros = new { id = regraId, chave, op = n.Operador, conta = n.ContaId, vmin = Txt(n.ValorMin), vmax = Txt(n.ValorMax), cat = n.CategoriaId, nome, etiqueta, agora = DateTimeOffset.UtcNow.ToString("O") };
        // The row itself is excluded. When the column exists, natureza_conta is compared with the
        // row's own current value, so conditions are unique within each nature.
        var dup = _conn.ExecuteScalar<long?>(
            "SELECT id FROM regra_categoria WHERE id<>@id AND chave=@chave AND operador=@op AND conta_id IS @conta AND valor_min IS @vmin AND valor_max IS @vmax"
                + (TemNatureza() ? " AND natureza_conta IS (SELECT x.natureza_conta FROM regra_categoria x WHERE x.id=@id)" : ""),
            parametros);
        if (dup is not null)
            throw new ArgumentException("Já existe outra regra com estas condições. Apague uma das duas ou mude a condição desta.");
        // Returns 0 when the id does not exist. Conferir has already run, so invalid input throws
        // even then.
        return _conn.Execute(
            "UPDATE regra_categoria SET chave=@chave, operador=@op, conta_id=@conta, valor_min=@vmin, valor_max=@vmax, categoria_id=@cat, nome=@nome, etiqueta=@etiqueta, atualizado_em=@agora WHERE id=@id",
            parametros);
    }

    /// <summary>Troca só a categoria de uma regra, somando uma vez ao contador; as condições não mudam.
    ///   <para>Volta 0 quando o id não é de nenhuma regra.</para></summary>
    public int TrocarCategoria(long regraId, long categoriaId)
        => _conn.Execute("UPDATE regra_categoria SET categoria_id=@categoriaId, vezes = vezes + 1, atualizado_em=@agora WHERE id=@regraId",
            new { regraId, categoriaId, agora = DateTimeOffset.UtcNow.ToString("O") });

    /// <summary>Apaga uma regra pelo <c>id</c>.</summary>
    public int RemoverPorId(long regraId)
        => _conn.Execute("DELETE FROM regra_categoria WHERE id=@regraId", new { regraId });

    /// <summary>Os lançamentos que não são transferência, com a descrição, a conta, o valor e se a linha está sem
    ///   categoria (<see cref="SqlSemCategoria"/>) e dentro da lente do calendário.</summary>
    private IReadOnlyList<LinhaDaBase> LinhasDaBase()
        => _conn.Query<LinhaDaBase>(
            @"SELECT l.id AS Id, l.descricao AS Descricao, l.conta_id AS ContaId, l.valor AS Valor,
                    CASE WHEN " + SqlSemCategoria + " AND " + DataCalendario.SqlLente("l.data") + @" THEN 1 ELSE 0 END AS SemCategoria
               FROM lancamento l WHERE l.transferencia_id IS NULL")
          .AsList();

    /// <summary>
    /// Text that does not parse gives null, which fits any sign.
    /// </summary>
    private static decimal? ValorDe(string s) =>
        decimal.TryParse(s, NumberStyles.Number, CultureInfo.InvariantCulture, out var v) ? v : null;

    /// <summary>Para cada regra: em quantos lançamentos ela casa, e em quantos dos que ainda não têm categoria
    ///   ela é a que vence.</summary>
    public IReadOnlyDictionary<long, PreviaDaRegra> PreviaPorRegra()
    {
        var regras = Regras();
        // Every rule starts at zero, so a rule that catches nothing still appears in the result.
        var casa = regras.ToDictionary(r => r.Id, _ => 0);
        var vence = regras.ToDictionary(r => r.Id, _ => 0);
        var candidatas = new CandidatasPorPalavra(regras);
        // Descriptions repeat, so each distinct text is normalised only once.
        var normalizada = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var l in LinhasDaBase())
        {
            var texto = l.Descricao is null ? RegraDeCategoriaRepository.Normalizar(null)
                        : normalizada.TryGetValue(l.Descricao, out var t) ? t : normalizada[l.Descricao] = RegraDeCategoriaRepository.Normalizar(l.Descricao);
            // Rows with empty text are left out of both counts.
            if (texto.Length == 0) continue;                       // descrição sem palavra útil não bate em regra nenhuma
            var valor = ValorDe(l.Valor);
            foreach (var r in candidatas.Da(texto))
                if (r.Casa(texto, l.ContaId, valor)) casa[r.Id]++;
            if (l.SemCategoria == 1)
            {
                // Winners are counted only for rows without a category inside the calendar lens,
                // and without approximation.
                var vencedora = Avaliar(regras, texto, l.ContaId, valor, comAproximacao: false, soDescricao: false);
                if (vencedora is not null) vence[vencedora.Vencedora.Id]++;
            }
        }
        return regras.ToDictionary(r => r.Id, r => new PreviaDaRegra(r.Id, casa[r.Id], vence[r.Id]));
    }

    /// <summary>O que a aplicação das regras faria nas linhas sem categoria: cada linha com a regra que vence,
    ///   sem aproximação, e quantas delas caem em categoria fiscal, ganham nome ou ganham etiqueta.</summary>
    public PreviaDaAplicacao PreviaDaAplicacao()
    {
        var regras = Regras();
        var amostra = new List<(long LancamentoId, ResultadoDasRegras Resultado)>();
        foreach (var l in LinhasDaBase())
        {
            if (l.SemCategoria != 1) continue;
            var texto = RegraDeCategoriaRepository.Normalizar(l.Descricao);
            var vencedora = Avaliar(regras, texto, l.ContaId, ValorDe(l.Valor), comAproximacao: false, soDescricao: false);
            if (vencedora is not null) amostra.Add((l.Id, vencedora));
        }
        return new(amostra.Count, amostra.Count(i => i.Resultado.Vencedora.CategoriaFiscal),
            amostra.Count(i => i.Resultado.Nome is not null), amostra.Count(i => i.Resultado.Etiqueta is not null),
            amostra);
    }

    /// <summary>Aplica as regras em todos os lançamentos que ainda não têm categoria, numa só transação.</summary>
    public int AplicarNasLinhasSemCategoria()
    {
        // The preview is read before the transaction is opened. Microsoft.Data.Sqlite rejects
        // commands that are not given the pending transaction, and the preview's queries do not
        // pass one.
        var amostra = PreviaDaAplicacao();
        if (amostra.Linhas == 0) return 0;
        // If anything throws before Commit, disposing the transaction rolls back every update.
        using var tx = _conn.BeginTransaction();
        var aplicadas = 0;
        foreach (var (lancamentoId, resultado) in amostra.Itens)
        {
            // Checking categoria_id IS NULL again skips rows that were categorised after the
            // preview. Name and tag are only applied when this update actually hit a row.
            var n = _conn.Execute(
                "UPDATE lancamento SET categoria_id=@cat WHERE id=@id AND categoria_id IS NULL AND transferencia_id IS NULL",
                new { cat = resultado.CategoriaId, id = lancamentoId }, tx);
            if (n != 0) { aplicadas++; AplicarNomeEEtiqueta(lancamentoId, resultado, tx); }
        }
        tx.Commit();
        return aplicadas;
    }

    /// <summary>Aplica o nome e a etiqueta das regras às linhas geradas a partir de outra, quando a regra que vence
    ///   aponta a mesma categoria que a linha já tem.</summary>
    /// <param name="origemId">a linha que foi partida</param>
    public int AplicarAcoesNasLinhasNovas(long origemId)
    {
        // As in the bulk apply, everything is read before the transaction is opened, because these
        // queries do not pass the transaction.
        var regras = Regras();
        if (!regras.Any(r => r.Nome is not null || r.Etiqueta is not null)) return 0;
        var filhas = _conn.Query<(long Id, string Descricao, long ContaId, string Valor, long? CategoriaId)>(
            "SELECT id, descricao, conta_id, valor, categoria_id FROM lancamento WHERE origem_id=@origemId AND transferencia_id IS NULL AND categoria_id IS NOT NULL",
            new { origemId }).ToList();
        var aplicadas = 0;
        using var tx = _conn.BeginTransaction();
        foreach (var l in filhas)
        {
            var res = Avaliar(regras, RegraDeCategoriaRepository.Normalizar(l.Descricao), l.ContaId, ValorDe(l.Valor), comAproximacao: false, soDescricao: false);
            // The result is applied only when the winning rule points to the category the row
            // already has. A category chosen some other way is therefore never overridden, and
            // neither is its name or tag.
            if (res is not null && res.CategoriaId == l.CategoriaId && (res.Nome is not null || res.Etiqueta is not null))
                if (AplicarNomeEEtiqueta(l.Id, res, tx)) aplicadas++;
        }
        tx.Commit();
        return aplicadas;
    }

    /// <summary>O nome aparado, seguido da anotação «(feito em …)» que a descrição atual tiver.</summary>
    public static string NomeComAnotacao(string nome, string? descricaoAtual)
    {
        if (descricaoAtual is not null)
        {
            var anotacao = FeitoEm.Match(descricaoAtual);
            // Only the first "(feito em …)" match is kept. For example, " Mercado " with
            // description "PAG X (feito em loja)" becomes "Mercado (feito em loja)".
            if (anotacao.Success) return nome.Trim() + " " + anotacao.Value;
        }
        return nome.Trim();
    }

    /// <summary>Troca a descrição pelo nome da regra (mantendo a anotação) e liga a etiqueta, criando-a se preciso.
    ///   True se algo mudou.</summary>
    private bool AplicarNomeEEtiqueta(long lancamentoId, ResultadoDasRegras res, SqliteTransaction tx)
    {
        var mudou = false;
        if (res.Nome is { } nome)
        {
            var atual = _conn.ExecuteScalar<string>("SELECT descricao FROM lancamento WHERE id=@lancamentoId", new { lancamentoId }, tx);
            var novo = NomeComAnotacao(nome, atual);
            // The description is written only when it differs, so applying the same result again
            // reports no change.
            if (!string.Equals(atual, novo, StringComparison.Ordinal))
                mudou |= _conn.Execute("UPDATE lancamento SET descricao=@novo WHERE id=@lancamentoId", new { novo, lancamentoId }, tx) > 0;
        }
        if (res.Etiqueta is { } etiqueta)
        {
            // The lookup ignores case, so an existing tag is reused with the casing it was created
            // with.
            _conn.Execute("INSERT INTO tag(nome) SELECT @etiqueta WHERE NOT EXISTS (SELECT 1 FROM tag WHERE nome=@etiqueta COLLATE NOCASE)",
                new { etiqueta }, tx);
            var tagId = _conn.ExecuteScalar<long>("SELECT id FROM tag WHERE nome=@etiqueta COLLATE NOCASE", new { etiqueta }, tx);
            // An ignored insert returns 0, so a link that already exists does not count as a
            // change.
            mudou |= _conn.Execute("INSERT OR IGNORE INTO lancamento_tag(lancamento_id, tag_id) VALUES(@lancamentoId, @tagId)",
                new { lancamentoId, tagId }, tx) > 0;
        }
        return mudou;
    }

    /// <summary>
    /// Dapper fills these properties by the column aliases in Regras, so names must stay in step.
    /// </summary>
    private sealed class Linha
    {
        public long Id { get; set; }
        public long? ContaId { get; set; }
        public string? Conta { get; set; }
        public string? ValorMin { get; set; }
        public string? ValorMax { get; set; }
        public long CategoriaId { get; set; }
        public long Ativa { get; set; }
        public string? Tratamento { get; set; }
        public string? Natureza { get; set; }
        public string? Nome { get; set; }
        public string? Etiqueta { get; set; }
        public long Vezes { get; set; }
        public string? NaturezaDaConta { get; set; }
        public string Chave { get; set; } = "";
        public string Operador { get; set; } = E;
        public string Categoria { get; set; } = "";
        public string AtualizadoEm { get; set; } = "";
        public string CriadoEm { get; set; } = "";
    }

    /// <summary>
    /// SemCategoria holds the CASE result, 1 or 0. Valor is decimal text parsed by ValorDe.
    /// </summary>
    private sealed class LinhaDaBase
    {
        public long Id { get; set; }
        public string? Descricao { get; set; }
        public long ContaId { get; set; }
        public long SemCategoria { get; set; }
        public string Valor { get; set; } = "0";
    }
}
