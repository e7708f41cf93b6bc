using System.Globalization;
using Dapper;
using Microsoft.Data.Sqlite;

namespace BRABELIX.Data.Services;

/// <summary>
/// Dependência com <b>história</b>: cada vínculo liga um dependente a um titular entre
/// <c>vigente_de</c> e <c>vigente_ate</c> (aberto quando nulo) e guarda a <b>própria marca
/// fiscal</b> — se, nesse período, a pessoa aparece como dependente no imposto de renda.
///
/// Uma declaração de um ano passado é decidida pelo que valia <i>na época</i>, nunca pelo
/// cadastro de hoje: as leituras recebem a data de referência.
///
/// Data em TEXTO aaaa-mm-dd. Escrita passa pelo guarda-calendário.
/// Encerrar nunca devolve a data para trás do início do vínculo.
///
/// Leituras:
/// <list type="bullet">
///   <item><c>DoDependente</c> — tudo o que uma pessoa foi como dependente.</item>
///   <item><c>TitularEm</c> — de quem a pessoa é dependente numa data dada.</item>
///   <item><c>DependentesEm</c> — quem depende de um titular numa data dada.</item>
///   <item><c>HistoricoPorAno</c> — a história resumida ano a ano, para a tela.</item>
/// </list>
/// </summary>
public sealed class VinculoDependenciaService
{
    private readonly SqliteConnection _conn;

    public VinculoDependenciaService(SqliteConnection conn)
    {
        _conn = conn;
    }

    /// <summary>Abre um vínculo. <paramref name="vigenteDe"/> no formato aaaa-mm-dd.
    /// <paramref name="fiscal"/> é a marca de <b>este</b> período na declaração; sem ela, vale
    /// o <c>dependente_irpf</c> do dependente (1 quando não preenchido).</summary>
    public long Abrir(long dependenteId, long titularId, string vigenteDe, string? vigenteAte = null,
                      string? motivo = null, bool? fiscal = null)
    {
        if (dependenteId == titularId)
            throw new InvalidOperationException("Ninguém depende de si mesmo.");

        // O guarda-calendário antes do INSERT — o padrão de toda data gravada no caderno
        if (!Domain.DataCalendario.EhValida(vigenteDe))
            throw new ArgumentException(
                $"A data de início «{vigenteDe}» não é um dia do calendário (aaaa-mm-dd, 1900–2100) — nada foi gravado.",
                nameof(vigenteDe));
        if (vigenteAte != null && !Domain.DataCalendario.EhValida(vigenteAte))
            throw new ArgumentException(
                $"A data de fim «{vigenteAte}» não é um dia do calendário — nada foi gravado.",
                nameof(vigenteAte));

        // Pessoa jurídica não tem dependentes
        var natureza = _conn.ExecuteScalar<string?>(
            "SELECT natureza FROM pessoa WHERE id=@titularId", new { titularId });
        // Only 'juridica' is refused. A missing holder row reads as null and passes.
        if (natureza == "juridica")
            throw new InvalidOperationException(
                "Uma empresa não tem dependentes: escolha como titular a pessoa física de quem ela " +
                "depende. Nada foi gravado.");

        // O titular escolhido não pode ser, na data de início, dependente de outra pessoa
        int conflitos = _conn.ExecuteScalar<int>(
            @"SELECT count(*) FROM vinculo_dependencia
               WHERE dependente_id=@titularId AND vigente_de<=@vigenteDe
                 AND (vigente_ate IS NULL OR vigente_ate>=@vigenteDe)",
            new { titularId, vigenteDe });
        if (conflitos > 0)
            throw new InvalidOperationException(
                "Quem você escolheu como titular é, nessa data, dependente de outra pessoa — e um " +
                "dependente não tem dependentes. Escolha o titular da declaração. Nada foi gravado.");

        const string sql = @"
INSERT INTO vinculo_dependencia
       (dependente_id, titular_id, vigente_de, vigente_ate, motivo, criado_em, fiscal)
VALUES (@d, @t, @de, @ate, @m, @agora, @fiscal);
SELECT last_insert_rowid();";

        // The mark is the explicit one when given. Otherwise it is pessoa.dependente_irpf, and 1
        // when that is null or the row is missing.
        long novaMarca = fiscal.HasValue
            ? (fiscal.Value ? 1 : 0)
            : _conn.ExecuteScalar<long?>(
                "SELECT dependente_irpf FROM pessoa WHERE id=@dependenteId", new { dependenteId }) ?? 1;

        // criado_em is the UTC round-trip ("O") text.
        return _conn.ExecuteScalar<long>(sql, new
        {
            d = dependenteId, t = titularId, de = vigenteDe, ate = vigenteAte,
            m = motivo, agora = DateTime.UtcNow.ToString("O"),
            fiscal = novaMarca,
        });
    }

    /// <summary>Encerra um vínculo (troca de titular, dependente que deixou de sê-lo).
    /// Guarda-calendário na data de fim e na ordem em relação ao início.</summary>
    public void Encerrar(long vinculoId, string dataFim, string? motivo = null)
    {
        if (!Domain.DataCalendario.EhValida(dataFim))
            throw new ArgumentException(
                $"A data de fim «{dataFim}» não é um dia do calendário (aaaa-mm-dd, 1900–2100) — nada foi encerrado.",
                nameof(dataFim));

        // The guards sit in the WHERE clause. A missing id, an already closed period, and an end
        // before the start all touch zero rows.
        int n = _conn.Execute(@"
UPDATE vinculo_dependencia
   SET vigente_ate = @fim,
       motivo      = COALESCE(@m, motivo)
 WHERE id = @id
   AND vigente_ate IS NULL
   AND @fim >= vigente_de;",
            new { id = vinculoId, fim = dataFim, m = motivo });

        // A single message covers all three zero-row cases, since the UPDATE cannot tell them
        // apart.
        if (n == 0)
            throw new InvalidOperationException(
                "Não encerrei: o vínculo não existe, já estava encerrado, ou a data de fim é " +
                "anterior ao início. ⚠️ O calendário só avança.");
    }

    /// <summary>Tudo o que a pessoa foi como dependente — mais recente primeiro.</summary>
    public IReadOnlyList<Vinculo> DoDependente(long dependenteId) => _conn.Query<Vinculo>(@"
SELECT id AS Id, dependente_id AS DependenteId, titular_id AS TitularId,
       vigente_de AS VigenteDe, vigente_ate AS VigenteAte, motivo AS Motivo, fiscal AS Fiscal
  FROM vinculo_dependencia
 WHERE dependente_id = @d
 ORDER BY vigente_de DESC;", new { d = dependenteId }).ToList();

    /// <summary>
    /// Muda, num vínculo aberto, se este período aparece na declaração como dependente.
    /// Se a marca já é a que se pede, não faz nada; do contrário, fecha o vínculo na véspera de
    /// <paramref name="desde"/> e abre o seguinte com a nova marca, de modo que o histórico
    /// conserve a marca antiga antes da data da mudança.
    /// Se <paramref name="desde"/> não for posterior ao início do vínculo, a marca é corrigida
    /// no próprio registro, sem gerar sobreposição.
    /// </summary>
    public long MudarMarcaFiscal(long vinculoId, bool fiscal, string desde, string? motivo = null)
    {
        if (!Domain.DataCalendario.EhValida(desde))
            throw new ArgumentException(
                $"A data «{desde}» não é um dia do calendário — nada foi gravado.",
                nameof(desde));

        // Only open periods can change mark.
        var v = _conn.QuerySingleOrDefault<Vinculo>(@"
SELECT id AS Id, dependente_id AS DependenteId, titular_id AS TitularId,
       vigente_de AS VigenteDe, vigente_ate AS VigenteAte, motivo AS Motivo, fiscal AS Fiscal
  FROM vinculo_dependencia WHERE id = @vinculoId AND vigente_ate IS NULL", new { vinculoId })
            ?? throw new InvalidOperationException("Não mudei: o vínculo não existe ou já estava encerrado.");

        // If the mark already matches, nothing is written and the same id comes back.
        if (v.EhFiscal == fiscal) return v.Id;

        // An ordinal comparison is valid because both dates are fixed-width aaaa-mm-dd. On or
        // before the start, there is no earlier stretch whose old mark needs keeping.
        if (string.CompareOrdinal(desde, v.VigenteDe) <= 0)
        {
            // A data de mudança é a de começo do período: não há nada antigo a preservar;
            // corrige no próprio vínculo e evita sobreposição.
            _conn.Execute(
                "UPDATE vinculo_dependencia SET fiscal=@f, motivo=COALESCE(@m, motivo) WHERE id=@id",
                new { f = fiscal ? 1 : 0, m = motivo, id = v.Id });
            return v.Id;
        }

        // The day before the change closes the old period, so the two never overlap. For example,
        // desde 2024-03-01 closes on 2024-02-29. Because desde is strictly after VigenteDe here,
        // the eve is never before the start, so Encerrar's date guard accepts it.
        string termino = DateTime.Parse(desde, CultureInfo.InvariantCulture).AddDays(-1)
            .ToString("yyyy-MM-dd");
        return BRABELIX.Data.Infra.Atomico.Executar(_conn, "marca_fiscal", () =>
        {
            Encerrar(v.Id, termino, motivo);
            // The new period keeps the same dependent and holder. Abrir runs its holder checks again,
            // dated desde.
            return Abrir(v.DependenteId, v.TitularId, desde, null, motivo, fiscal);
        });
    }

    /// <summary>
    /// Troca de titular num <b>ano específico</b>: em vez de mexer no fim do vínculo fiscal que
    /// cobre <c>{ano}-12-31</c>, <b>parte o período em três</b>: o vínculo anterior ganha fim em
    /// <c>{ano-1}-12-31</c>; abre-se um vínculo para o <b>novo</b> titular de
    /// <c>{ano}-01-01</c> a <c>{ano}-12-31</c>; e o antigo volta a correr de
    /// <c>{ano+1}-01-01</c> em diante.
    /// <para>Devolve null quando não há vínculo fiscal cobrindo o ano ou quando o titular já é
    /// o pedido. Recusa: o vínculo começa no próprio ano, já tem fim marcado, o novo titular é
    /// a própria dependente, é uma empresa, ou já é dependente de outra pessoa no ano.</para>
    /// </summary>
    public TrocaNoAno? TrocarDeTitularNoAno(long dependenteId, long novoTitularId, int ano)
    {
        // D4 keeps the year four digits wide, so ordinal text comparisons with stored dates hold.
        string inicioAno = $"{ano:D4}-01-01";
        string fimAno = $"{ano:D4}-12-31";

        // Newest first, so this is the latest-starting fiscal period in force on Dec 31 of the
        // year.
        var antes = DoDependente(dependenteId)
            .FirstOrDefault(x => x.EhFiscal && x.VigenteEm(fimAno));

        // null means there is nothing to change, not a refusal.
        if (antes is null || antes.TitularId == novoTitularId)
            return null;

        // If the period began inside the year, closing it on ano-1-12-31 would fall before its
        // start, and Encerrar would refuse. So the split is refused here instead.
        if (string.CompareOrdinal(antes.VigenteDe, inicioAno) >= 0)
            return new TrocaNoAno(antes.TitularId,
                $"o período de dependência com o titular de antes começou em {Br(antes.VigenteDe)}, " +
                $"dentro de {ano}: troque o titular em Cadastros › Pessoas e dependentes, com a data");

        // Encerrar only closes open periods, so a period that already has an end cannot be split.
        if (antes.VigenteAte is not null)
            return new TrocaNoAno(antes.TitularId,
                $"o período de dependência com o titular de antes já tem fim marcado ({Br(antes.VigenteAte)}): " +
                $"ajuste-o em Cadastros › Pessoas e dependentes");

        if (dependenteId == novoTitularId)
            return new TrocaNoAno(antes.TitularId, "ninguém depende de si mesmo");

        var naturezaNova = _conn.ExecuteScalar<string?>(
            "SELECT natureza FROM pessoa WHERE id=@novoTitularId", new { novoTitularId });

        if (naturezaNova == "juridica")
            return new TrocaNoAno(antes.TitularId, "uma empresa não tem dependentes");

        // This is an overlap test against the whole year. Any period of the new holder that starts
        // by Dec 31 and has not ended before Jan 1 blocks the change.
        int choques = _conn.ExecuteScalar<int>(
            @"SELECT count(*) FROM vinculo_dependencia
               WHERE dependente_id=@novoTitularId AND vigente_de<=@fim
                 AND (vigente_ate IS NULL OR vigente_ate>=@inicio)",
            new { novoTitularId, inicio = inicioAno, fim = fimAno });
        if (choques > 0)
            return new TrocaNoAno(antes.TitularId,
                $"o titular desta declaração é dependente de outra pessoa em {ano}, e um dependente não tem dependentes");

        // For example, with ano 2023, the old period ends 2022-12-31. The new holder gets
        // 2023-01-01 to 2023-12-31. The old holder resumes open-ended from 2024-01-01, always with
        // the fiscal mark.
        BRABELIX.Data.Infra.Atomico.Executar(_conn, "troca_no_ano", () =>
        {
            Encerrar(antes.Id, $"{ano - 1:D4}-12-31",
                $"dependente de outro titular em {ano} (a declaração do ano)");
            Abrir(dependenteId, novoTitularId, inicioAno, fimAno, $"dependente na declaração de {ano}", fiscal: true);
            // The resumed period reuses the old reason when there is one.
            Abrir(dependenteId, antes.TitularId, $"{ano + 1:D4}-01-01", null,
                antes.Motivo ?? "volta ao titular de antes", fiscal: true);
        });

        return new TrocaNoAno(antes.TitularId, null);
    }

    /// <summary>
    /// O resultado da troca no ano: <b>Trocou</b> quando não há <b>Recusa</b>; do contrário,
    /// a recusa traz o texto para a tela.
    /// </summary>
    public sealed record TrocaNoAno(long TitularAnterior, string? Recusa)
    {
        public bool Trocou => Recusa is null;
    }

    /// <summary>
    /// Tira do fiscal <b>um ano</b>, sem apagar o resto da história: o vínculo fiscal aberto que
    /// cobre o ano ganha fim em <c>{ano-1}-12-31</c> (ou no próprio início, se começou dentro do
    /// ano) e o mesmo titular volta a cobrir, com a marca fiscal, a partir de
    /// <c>{ano+1}-01-01</c>.
    /// Devolve null quando muda ou quando não há vínculo a mexer; a recusa devolve o texto para
    /// a mensagem e deixa o vínculo como está.
    /// </summary>
    public string? TirarDoAno(long dependenteId, long titularId, int ano, out bool mudou)
    {
        mudou = false;
        string inicioAno = $"{ano:D4}-01-01";
        string fimAno = $"{ano:D4}-12-31";

        // DoDependente lists newest first, so this picks the most recent fiscal period with this
        // holder that covers Dec 31.
        var atual = DoDependente(dependenteId)
            .FirstOrDefault(x => x.EhFiscal && x.TitularId == titularId && x.VigenteEm(fimAno));

        if (atual is null)
            return null;

        if (atual.VigenteAte is not null)
            return $"o período de dependência já tem fim marcado ({Br(atual.VigenteAte)}): " +
                   $"ajuste-o em Cadastros › Pessoas e dependentes";

        // Encerrar cannot end a period before its start. So a period that began inside the year
        // ends on its own start day. For example, a period starting 2023-05-10 with ano 2023
        // becomes 2023-05-10 to 2023-05-10.
        string fimNovo = string.CompareOrdinal(atual.VigenteDe, inicioAno) >= 0
            ? atual.VigenteDe
            : $"{ano - 1:D4}-12-31";

        BRABELIX.Data.Infra.Atomico.Executar(_conn, "tirar_do_ano", () =>
        {
            Encerrar(atual.Id, fimNovo, $"fora da declaração de {ano}");
            // The same holder covers again from the next Jan 1, marked fiscal whatever the old mark
            // was.
            Abrir(dependenteId, titularId, $"{ano + 1:D4}-01-01", null,
                atual.Motivo ?? "volta depois do ano fora da declaração", fiscal: true);
        });

        mudou = true;
        return null;
    }

    /// <summary>
    /// SQL reutilizável para a condição de dependência <b>fiscal</b> na data
    /// <c>@d</c>.
    /// </summary>
    /// <remarks>
    /// O declarado só é fiscal pela marcação explícita <c>fiscal=1</c> num vínculo vigente, ou,
    /// na falta total de vínculo, pela flag legada <c>dependente_irpf</c>. Se existir vínculo e
    /// ele não tem marca fiscal, a flag não fala nada.
    /// </remarks>
    public static string SqlDependenteFiscalEm(string alias)
        => $"(EXISTS (SELECT 1 FROM vinculo_dependencia vf WHERE vf.dependente_id = {alias}.id " +
           $"AND vf.fiscal = 1 AND vf.vigente_de <= @d " +
           $"AND (vf.vigente_ate IS NULL OR vf.vigente_ate >= @d)) " +
           $"OR (NOT EXISTS (SELECT 1 FROM vinculo_dependencia vx WHERE vx.dependente_id = {alias}.id) " +
           $"AND {alias}.dependente_irpf = 1))";

    /// <summary>A quem a pessoa é dependente numa data (aaaa-mm-dd), ou null se a essa data
    /// não era dependente. Imune a "hoje mudou" — é o que decide o titular de uma
    /// declaração de um ano passado.</summary>
    public long? TitularEm(long dependenteId, string dataIso) => _conn.ExecuteScalar<long?>(@"
SELECT titular_id
  FROM vinculo_dependencia
 WHERE dependente_id = @d
   AND vigente_de <= @data
   AND (vigente_ate IS NULL OR vigente_ate >= @data)
 ORDER BY vigente_de DESC
 LIMIT 1;", new { d = dependenteId, data = dataIso });

    /// <summary>Quem depende do titular em <c>dataIso</c> (aaaa-mm-dd).</summary>
    public IReadOnlyList<long> DependentesEm(long titularId, string dataIso)
        => _conn.Query<long>(@"
SELECT dependente_id
  FROM vinculo_dependencia
 WHERE titular_id = @t
   AND vigente_de <= @data
   AND (vigente_ate IS NULL OR vigente_ate >= @data)
 ORDER BY dependente_id;", new { t = titularId, data = dataIso }).ToList();

    /// <summary>
    /// This needs at least ten characters in aaaa-mm-dd. For example, 2024-03-05 gives 05/03/2024.
    /// </summary>
    private static string Br(string iso) => $"{iso[8..10]}/{iso[5..7]}/{iso[0..4]}";

    private string NomeDe(long id) =>
        _conn.ExecuteScalar<string?>("SELECT nome FROM pessoa WHERE id=@id", new { id }) ?? $"pessoa {id}";

    /// <summary>
    /// O primeiro de janeiro em que uma passagem de <paramref name="dependenteId"/> para outro
    /// titular parece começar: depois do último ano de declaração do titular atual desde o
    /// início do vínculo, senão depois do exercício aberto.
    /// Só sugere — quem fixa a data é <c>PassarParaOutroTitular</c>.
    /// </summary>
    public string InicioSugeridoDaPassagem(long dependenteId, string hojeIso)
    {
        // The open exercise is taken as the year in the first four characters of hojeIso.
        int exercicioAberto = int.Parse(hojeIso[..4], CultureInfo.InvariantCulture);
        // This is the newest-starting period without an end.
        var atual = DoDependente(dependenteId).FirstOrDefault(x => x.VigenteAte is null);

        if (atual is null) return $"{exercicioAberto + 1:D4}-01-01";

        int inicioAtual = int.Parse(atual.VigenteDe[..4], CultureInfo.InvariantCulture);
        // MAX gives NULL when no return exists from the period's start year on. The open exercise
        // is used then.
        int? ultimoAno = _conn.ExecuteScalar<int?>(
            @"SELECT MAX(d.ano) FROM declaracao d
                JOIN unidade_declaratoria u ON u.id = d.unidade_declaratoria_id
               WHERE u.pessoa_id = @t AND d.ano >= @anoInicio",
            new { t = atual.TitularId, anoInicio = inicioAtual });

        // For example, if the holder's last return is 2023, the suggestion is 2024-01-01. With no
        // return since the period began and hoje in 2025, it is 2026-01-01.
        string sugerido = $"{(ultimoAno ?? exercicioAberto) + 1:D4}-01-01";
        // A sugestão nunca fica antes do início do vínculo atual: nesse caso vale o ano
        // seguinte ao do início
        return string.CompareOrdinal(sugerido, atual.VigenteDe) <= 0
            ? $"{inicioAtual + 1:D4}-01-01"
            : sugerido;
    }

    /// <summary>
    /// Acrescenta um novo vínculo a partir da data de corte sem encerrar manualmente o atual.
    /// A véspera dela passa a ser o fim do vínculo vigente e a data vira o começo da
    /// titularidade com o outro titular, com a mesma marca fiscal.
    /// </summary>
    public Passagem PassarParaOutroTitular(long dependenteId, long novoTitularId,
        string inicio, string? motivo = null)
    {
        if (!Domain.DataCalendario.EhValida(inicio))
            return new Passagem(null, $"a data de início «{inicio}» não é um dia do calendário (dd/mm/aaaa)");

        var atual = DoDependente(dependenteId).FirstOrDefault(x => x.VigenteAte is null);
        if (atual is null)
            return new Passagem(null, "esta pessoa não tem dependência aberta, então não há o que passar: " +
                "para começar uma, edite a pessoa e escolha «De quem depende»");
        if (novoTitularId == dependenteId)
            return new Passagem(null, "ninguém depende de si mesmo");
        if (novoTitularId == atual.TitularId)
            return new Passagem(null, $"ela já é dependente de {NomeDe(atual.TitularId)}: escolha a outra pessoa");
        // The start must be strictly after the current start. Otherwise its eve would precede
        // vigente_de, and Encerrar would refuse.
        if (string.CompareOrdinal(inicio, atual.VigenteDe) <= 0)
            return new Passagem(null, $"a data de início ({Br(inicio)}) precisa ser depois de {Br(atual.VigenteDe)}, " +
                $"quando começou a dependência de {NomeDe(atual.TitularId)} " +
                $"(os anos com o titular atual ficam com ele)");

        // For example, inicio 2025-01-01 closes the current period on 2024-12-31.
        string fimAtual = DateTime.Parse(inicio, CultureInfo.InvariantCulture).AddDays(-1)
            .ToString("yyyy-MM-dd");
        string nomeNovo = NomeDe(novoTitularId);

        // O encerramento de lá e a abertura de cá precisam acontecer juntos: o SAVEPOINT
        // devolve o conjunto ao estado de antes se a abertura recusar
        _conn.Execute("SAVEPOINT passagem_da_dependencia;");
        try
        {
            // The close comes first. Otherwise the new open period would coexist with the
            // still-open old one.
            Encerrar(atual.Id, fimAtual, motivo: motivo ?? $"passou a depender de {nomeNovo} em {Br(inicio)}");
            long novoId = Abrir(dependenteId, novoTitularId, inicio,
                motivo: motivo ?? $"veio de {NomeDe(atual.TitularId)} em {Br(inicio)}",
                fiscal: atual.EhFiscal);
            _conn.Execute("RELEASE passagem_da_dependencia;");
            return new Passagem(novoId, null);
        }
        catch (Exception ex)
        {
            // ROLLBACK TO undoes the work but leaves the savepoint open, so RELEASE must follow to
            // remove it.
            _conn.Execute("ROLLBACK TO passagem_da_dependencia; RELEASE passagem_da_dependencia;");
            // A SqliteException whose message contains "ja existe vinculo" becomes the overlap
            // explanation. Any other error shows its own text without the " Nada foi gravado."
            // suffix that the Abrir and Encerrar messages carry.
            string recusa = ex is SqliteException { Message: { } m } && m.Contains("ja existe vinculo", StringComparison.Ordinal)
                ? $"o período novo, a partir de {Br(inicio)}, se sobrepõe a outro período de dependência " +
                  $"desta pessoa (ninguém é dependente de duas pessoas na mesma data)"
                : ex.Message.Replace(" Nada foi gravado.", "", StringComparison.Ordinal);
            return new Passagem(null, recusa);
        }
    }

    /// <summary>
    /// A história da dependência <b>ano a ano</b>, para a tela de Dependências mostrar antes
    /// de o escritório apagar ou encerrar um vínculo.
    /// </summary>
    /// <remarks>
    /// Anos consecutivos com o mesmo titular e a mesma marca fiscal são somados num trecho.
    /// Anos sem vínculo nas pontas são descartados; o último trecho segue «em diante» quando
    /// há vínculo em aberto.
    /// </remarks>
    public IReadOnlyList<TrechoDoHistorico> HistoricoPorAno(long dependenteId)
    {
        // DoDependente returns newest first, so the periods are re-sorted oldest first to walk the
        // years forward.
        var vinculos = DoDependente(dependenteId).OrderBy(v => v.VigenteDe, StringComparer.Ordinal).ToList();
        if (vinculos.Count == 0) return Array.Empty<TrechoDoHistorico>();

        int anoIni = AnoDe(vinculos[0].VigenteDe);
        // An open period counts only up to its start year. Later years show through EmDiante, not
        // as iterated years.
        int anoFim = vinculos.Max(v => AnoDe(v.VigenteAte ?? v.VigenteDe));
        bool ultimoEmAberto = vinculos.Any(v => v.VigenteAte is null);

        var titularPor = new Dictionary<long, string>();
        var trechos = new List<TrechoDoHistorico>();

        for (int ano = anoIni; ano <= anoFim; ano++)
        {
            // Each year is judged by what was in force on Dec 31. When periods overlap, the
            // latest-starting one wins.
            var vigente = vinculos.LastOrDefault(x => x.VigenteEm($"{ano:D4}-12-31"));
            long? titularId = vigente?.TitularId;
            // Years without a period all share a null holder and false mark, so consecutive gaps
            // merge into one stretch.
            bool fiscal = vigente?.EhFiscal ?? false;  // sem vínculo não há afirmação alguma

            if (trechos.Count > 0)
            {
                var ultimo = trechos[^1];
                // Same holder and same mark as the previous year means the stretch just extends.
                if (ultimo.TitularId == titularId && ultimo.Fiscal == fiscal)
                {
                    trechos[^1] = ultimo with { AnoAte = ano };
                    continue;
                }
            }

            // Each holder's name is read once and cached for later stretches.
            string? titular = titularId is long id
                ? (titularPor.TryGetValue(id, out var n) ? n : titularPor[id] = NomeDe(id))
                : null;
            trechos.Add(new TrechoDoHistorico(ano, ano, false, titularId, titular, fiscal));
        }

        // anos sem vínculo no começo e no fim não entram no histórico
        while (trechos.Count > 0 && trechos[0].TitularId is null) trechos.RemoveAt(0);
        while (trechos.Count > 0 && trechos[^1].TitularId is null) trechos.RemoveAt(trechos.Count - 1);
        // The last stretch is marked «em diante» whenever any period is open.
        if (ultimoEmAberto && trechos.Count > 0)
            trechos[^1] = trechos[^1] with { EmDiante = true };

        return trechos;
    }

    /// <summary>
    /// The year is read from the first four characters.
    /// </summary>
    internal static int AnoDe(string iso) => int.Parse(iso[..4], CultureInfo.InvariantCulture);

    /// <summary>Resultado da passagem de dependência para outro titular.</summary>
    /// <param name="NovoVinculoId">Identificador novo, se já criado.</param>
    /// <param name="Recusa">Motivo da negativa para exibição, nulo em caso de sucesso.</param>
    public sealed record Passagem(long? NovoVinculoId, string? Recusa)
    {
        public bool Passou => Recusa is null;
    }

    /// <summary>
    /// Um trecho do histórico de dependência, um ano ou uma sequência de anos com o mesmo
    /// titular e a mesma marca fiscal. <c>EmDiante</c> marca o trecho que ainda segue
    /// (vínculo sem fim), para a tela escrever «2025 em diante».
    /// </summary>
    public sealed record TrechoDoHistorico(int AnoDe, int AnoAte, bool EmDiante,
        long? TitularId, string? Titular, bool Fiscal)
    {
        /// <summary>«2018», «2015 a 2022», ou «2025 em diante» — o texto da coluna Anos.</summary>
        public string Anos => EmDiante ? $"{AnoDe} em diante"
            : AnoAte == AnoDe ? $"{AnoDe}" : $"{AnoDe} a {AnoAte}";

        /// <summary>A frase inteira do trecho.</summary>
        public string Frase => $"{Anos}: "
            + (TitularId is null ? "não é dependente de ninguém"
               : Fiscal ? $"dependente de {Titular}"
                        : $"parentesco com {Titular}, sem ser dependente no imposto de renda");
    }
}
