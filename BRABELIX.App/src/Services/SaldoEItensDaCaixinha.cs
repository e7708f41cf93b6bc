using System.Globalization;
using System.Linq;
using System.Text.Json;
using Dapper;
using BRABELIX.App.ViewModels;
using BRABELIX.Data;
using BRABELIX.Data.Domain;
using BRABELIX.Data.Infra;
using BRABELIX.Data.Repositories;
using BRABELIX.Data.Services;
using BRABELIX.Vocabulario;
using Microsoft.Data.Sqlite;

namespace BRABELIX.App.Services;

/// <summary>Os CDBs/RDBs que vão dentro de uma caixinha e o saldo que ela informa.
/// Item por item: emissor, quanto entrou, início, vencimento, indexador, e o saldo
/// nessa data. O resto entre os itens e o saldo informado é uma parte sem detalhe.
/// Uma aplicação tem um grupo só: pôr em outra caixinha a tira da anterior.</summary>
public sealed class SaldoEItensDaCaixinha
{
    private readonly SqliteConnection _conn;
    private readonly string _hojeIso;

    public SaldoEItensDaCaixinha(SqliteConnection conn, string hojeIso)
    {
        _conn = conn;
        _hojeIso = hojeIso;
    }

    /// <summary>O banco já tem a coluna da parte sem detalhe da caixinha.</summary>
    public static bool Disponivel(SqliteConnection conn)
    {
        try
        {
            // Schemas without resto_id report the feature as unavailable instead of throwing.
            return conn.ExecuteScalar<long>(
                "SELECT count(*) FROM pragma_table_info('aplicacao_grupo') WHERE name='resto_id'") > 0;
        }
        catch (SqliteException) { return false; }
    }

    /// <summary>A aplicação é a parte sem detalhe de alguma caixinha.</summary>
    public static bool EhSemDetalhe(SqliteConnection conn, long aplicacaoId)
        => Disponivel(conn) && conn.ExecuteScalar<long>(
            "SELECT count(*) FROM aplicacao_grupo WHERE resto_id=@aplicacaoId", new { aplicacaoId }) > 0;

    // ---- Caixinha (grupo) ----

    /// <summary>Cria a caixinha pelo nome e, se dada, põe nela a conta quando ainda não tem uma.</summary>
    public long? Criar(string nome, long? contaId)
    {
        var grupoId = new CaixinhasDoUsuario(_conn, _hojeIso).Garantir(nome);
        // Garantir may give no id, and then nothing is linked.
        if (grupoId is not { } g) return null;
        if (contaId is { } c)
            _conn.Execute("UPDATE aplicacao_grupo SET conta_id=@c WHERE id=@g AND conta_id IS NULL",
                new { c, g });
        return grupoId;
    }

    /// <summary>Troca o nome da caixinha — e o da parte sem detalhe dela, que leva o mesmo nome.
    /// Nome vazio ou repetido não muda.</summary>
    public string Renomear(long grupoId, string nome)
    {
        var novo = (nome ?? "").Trim();
        if (novo.Length == 0) return "Escreva o nome novo da caixinha.";
        var ja = _conn.ExecuteScalar<long?>(
            "SELECT id FROM aplicacao_grupo WHERE nome=@n COLLATE NOCASE AND id<>@grupoId",
            new { n = novo, grupoId });
        if (ja is not null) return $"Já existe uma caixinha «{novo}». Escolha outro nome.";
        _conn.Execute("UPDATE aplicacao_grupo SET nome=@n WHERE id=@grupoId", new { n = novo, grupoId });
        // The remainder's name follows the caixinha's name, keeping the marker suffix.
        if (RestoDe(grupoId) is { } resto)
            _conn.Execute("UPDATE aplicacao_financeira SET nome=@nome WHERE id=@r",
                new { nome = NomeDoResto(novo), r = resto });
        return $"A caixinha agora se chama «{novo}».";
    }

    /// <summary>Muda em qual conta a caixinha mora — e a da parte sem detalhe dela, que a segue.</summary>
    public string DefinirConta(long grupoId, long contaId)
    {
        _conn.Execute("UPDATE aplicacao_grupo SET conta_id=@contaId WHERE id=@grupoId",
            new { contaId, grupoId });
        // The remainder always lives in the caixinha's account.
        if (RestoDe(grupoId) is { } resto)
            _conn.Execute("UPDATE aplicacao_financeira SET conta_id=@contaId WHERE id=@r",
                new { contaId, r = resto });
        var nome = _conn.ExecuteScalar<string>("SELECT nome FROM conta WHERE id=@contaId", new { contaId }) ?? "conta";
        return $"A caixinha mora na conta «{nome}».";
    }

    // ---- O saldo informado ----

    /// <summary>Informa o saldo da caixinha numa data e recalcula a divisão dele pelos itens:
    /// a parte sem detalhe vira a diferença entre o informado e a soma dos itens no mesmo dia
    /// (no mínimo zero). Data futura ou saldo negativo não valem, e a caixinha precisa de conta.
    /// A mesma data informada de novo regrava o valor.</summary>
    public string InformarSaldo(long grupoId, string dataIso, decimal valor)
    {
        if (valor < 0) return "O saldo da caixinha é zero ou positivo.";
        // Ordinal comparison orders dates correctly only because both are ISO yyyy-MM-dd strings.
        if (string.CompareOrdinal(dataIso, _hojeIso) > 0)
            return "A data do saldo é hoje ou antes: o saldo de um dia que ainda não chegou não existe.";
        var contaId = _conn.ExecuteScalar<long?>(
            "SELECT conta_id FROM aplicacao_grupo WHERE id=@grupoId", new { grupoId });
        if (contaId is null) return "Escolha antes a conta em que a caixinha mora (a pessoa e a instituição vêm dela).";
        // The saved balance and the recalculation commit together, so a failed recalculation
        // leaves no orphan balance.
        return Atomico.Executar(_conn, "saldo_da_caixinha", () =>
        {
            // O saldo informado é gravado antes do recálculo, que parte dele.
            _conn.Execute(
                "INSERT OR REPLACE INTO caixinha_saldo_informado(grupo_id, data, valor, informado_em) " +
                "VALUES(@grupoId, @dataIso, @v, @agora)",
                new { grupoId, dataIso, v = valor.ToString(Inv), agora = _hojeIso });
            var divisao = Recalcular(grupoId, dataIso);
            var ondeFoi = DataDoDominio.ParaTela(dataIso);
            // A null result (no reported balance) and a zero remainder both give the "fully
            // explained" message.
            if (divisao is not { } sem || sem <= 0)
                return $"Saldo da caixinha: {valor.ToString("N2", Br)} em {ondeFoi}. Os itens explicam o saldo inteiro.";
            // The items' share is the reported value minus the unexplained part. For example,
            // 10,000.00 - 2,500.00 = 7,500.00.
            var soma = valor - sem;
            return $"Saldo da caixinha: {valor.ToString("N2", Br)} em {ondeFoi}. " +
                   $"Os itens explicam {soma.ToString("N2", Br)}; o resto ({sem.ToString("N2", Br)}) fica como " +
                   "parte sem detalhe até você escolher ou digitar os CDBs e RDBs que faltam.";
        });
    }

    /// <summary>O último saldo informado da caixinha (data + valor) até a data dada, inclusive.</summary>
    public (string Data, decimal Valor)? UltimoSaldo(long grupoId, string? ateIso = null)
    {
        if (!Disponivel(_conn)) return null;
        if (_conn.QueryFirstOrDefault<(string Data, string Valor)?>(
                "SELECT data, valor FROM caixinha_saldo_informado WHERE grupo_id=@grupoId AND data <= @ate " +
                "ORDER BY data DESC LIMIT 1", new { grupoId, ate = ateIso ?? "9999-12-31" }) is not { } linha)
            return null;
        return (linha.Data, decimal.Parse(linha.Valor, Inv));
    }

    /// <summary>Recalcula a parte sem detalhe: a diferença entre o saldo informado e a soma dos
    /// itens na data (no mínimo zero). Com dataIso e um saldo informado exatamente nela, usa
    /// esse saldo; senão, o último. Sem saldo informado, nada.</summary>
    public decimal? Recalcular(long grupoId, string? dataIso = null)
    {
        if (!Disponivel(_conn)) return null;
        if (UltimoSaldo(grupoId) is not { } ultimo) return null;
        var datasaldo = ultimo.Data;
        // A date only counts as the target when a balance was reported on exactly that day. An
        // earlier reported balance on or before the date is not enough, and then the latest
        // balance is used.
        var alvo = dataIso is not null && UltimoSaldo(grupoId, dataIso) is { } naData && naData.Data == dataIso
            ? naData
            : ultimo;
        // The remainder is ensured before the items are summed, so it exists, with a date no later
        // than the target, even when the result is zero.
        var resto = GarantirResto(grupoId, alvo.Item1);
        // Uses the gross value (net plus forecast IR and IOF), because the reported balance is
        // compared before taxes.
        var valorItens = ItensDe(grupoId).Sum(id => ValorBrutoNaData(id, alvo.Item1));
        // The unexplained part is the reported balance minus the gross value of the items, floored
        // at zero. A balance of 10,000.00 with items worth 7,500.00 gives 2,500.00. Items worth
        // 11,000.00 give 0, not -1,000.00.
        var soma = Math.Max(0, alvo.Item2 - valorItens);
        // Na data do último saldo, vira a posição do resto; numa data anterior, só o histórico.
        if (alvo.Item1 == datasaldo)
        {
            var hist = _conn.QuerySingle<(string Valor, string Posicao)>(
                "SELECT valor_aplicado AS Valor, posicao_em AS Posicao FROM aplicacao_financeira WHERE id=@resto",
                new { resto });
            // Registers a new position only when the value or the date changed. Repeated
            // recalculations then add no duplicate positions.
            if (decimal.Parse(hist.Valor, Inv) != soma || hist.Posicao != alvo.Item1)
                PosicaoInformada.Registrar(_conn, resto, soma, alvo.Item1);
        }
        else
            _conn.Execute("INSERT OR REPLACE INTO posicao_informada_hist(aplicacao_id, data, valor) " +
                          "VALUES(@resto, @d, @v)",
                new { resto, d = alvo.Item1, v = soma.ToString(Inv) });
        return soma;
    }

    /// <summary>Recalcula o grupo de uma aplicação depois que algo mudou nela. Sem grupo, nada.</summary>
    public void RecalcularDa(long aplicacaoId)
    {
        if (!Disponivel(_conn)) return;
        if (_conn.ExecuteScalar<long?>(
                "SELECT grupo_id FROM aplicacao_financeira WHERE id=@aplicacaoId",
                new { aplicacaoId }) is { } grupoId)
            Recalcular(grupoId);
    }

    /// <summary>O valor na data com o IR e o IOF previstos somados de volta (o bruto), para
    /// comparar com o saldo informado.</summary>
    private decimal ValorBrutoNaData(long aplicacaoId, string dataIso)
    {
        var liquido = ValorNaData(aplicacaoId, dataIso);
        // A zero or negative net value is returned without adding taxes, so an item not yet
        // started adds nothing.
        if (liquido <= 0) return liquido;
        try
        {
            var (ir, iof) = _conn.QuerySingleOrDefault<(string? Ir, string? Iof)>(
                "SELECT ir_previsto, iof_previsto FROM aplicacao_financeira WHERE id=@aplicacaoId",
                new { aplicacaoId });
            return liquido + Num(ir) + Num(iof);
        }
        catch (SqliteException) { return liquido; }
    }

    /// <summary>Valor de uma aplicação numa data. Aplicada depois da data não conta, a não ser
    /// que tenha sido emitida até ela: aí vale o valor do início.</summary>
    private decimal ValorNaData(long aplicacaoId, string dataIso)
    {
        var (inicio, emitida) = _conn.QuerySingle<(string Data, string? Emitida)>(
            "SELECT data_aplicacao AS Data, emitida_em AS Emitida FROM aplicacao_financeira WHERE id=@aplicacaoId",
            new { aplicacaoId });
        var metas = new MetaService(_conn);
        if (string.CompareOrdinal(inicio, dataIso) <= 0) return metas.BaseDaAplicacao(aplicacaoId, dataIso);
        // An emission date counts only in full yyyy-MM-dd form. An item whose application date is
        // after the target but which was emitted on or before it is valued at its start date.
        if (emitida is { Length: 10 } e && string.CompareOrdinal(e, dataIso) <= 0)
            return metas.BaseDaAplicacao(aplicacaoId, inicio);
        return 0m;
    }

    /// <summary>A parte sem detalhe do grupo, se ela existe.</summary>
    private long? RestoDe(long grupoId)
        => !Disponivel(_conn) ? null : _conn.ExecuteScalar<long?>(
            "SELECT g.resto_id FROM aplicacao_grupo g " +
            "JOIN aplicacao_financeira a ON a.id = g.resto_id WHERE g.id=@grupoId", new { grupoId });

    /// <summary>Nome da parte sem detalhe de uma caixinha: o nome dela mais o marcador «· parte
    /// sem detalhe».</summary>
    private static string NomeDoResto(string caixinha) => caixinha.Trim() + " · parte sem detalhe";

    /// <summary>A parte sem detalhe do grupo: criada quando falta (um RDB sem valor, na conta da
    /// caixinha), e a data dela nunca passa da data dada.</summary>
    private long GarantirResto(long grupoId, string dataIso)
    {
        if (RestoDe(grupoId) is { } resto)
        {
            // A data do resto nunca vem depois da do saldo informado.
            _conn.Execute("UPDATE aplicacao_financeira SET data_aplicacao=@dataIso WHERE id=@r AND data_aplicacao > @dataIso",
                new { dataIso, r = resto });
            return resto;
        }
        var (nome, conta) = _conn.QuerySingle<(string Nome, long? Conta)>(
            "SELECT nome AS Nome, conta_id AS Conta FROM aplicacao_grupo WHERE id=@grupoId",
            new { grupoId });
        var novo = new AplicacaoFinanceiraRepository(_conn).Inserir(AplicacaoFinanceira.Nova(
            classe: "rf", tipo: "rdb", nome: NomeDoResto(nome), valorAplicado: 0m,
            dataAplicacao: dataIso, indexador: null, taxaContratada: null,
            dataVencimento: null, contaId: conta));
        // The remainder is inserted without a group and attached afterwards. Once resto_id points
        // to it, ItensDe and the match queries leave it out of the items.
        _conn.Execute("UPDATE aplicacao_financeira SET grupo_id=@grupoId WHERE id=@id",
            new { grupoId, id = novo.Id });
        _conn.Execute("UPDATE aplicacao_grupo SET resto_id=@id WHERE id=@grupoId",
            new { id = novo.Id, grupoId });
        return novo.Id;
    }

    // ---- Itens ----

    private IReadOnlyList<long> ItensDe(long grupoId)
        => _conn.Query<long>(
            "SELECT id FROM aplicacao_financeira WHERE grupo_id=@grupoId AND ativa=1 " +
            "AND id IS NOT (SELECT resto_id FROM aplicacao_grupo WHERE id=@grupoId) ORDER BY data_aplicacao, id",
            new { grupoId }).AsList();

    /// <summary>Adiciona um CDB/RDB à caixinha: liga um igual que já existe sem caixinha (o
    /// dinheiro conta uma vez), recusa um igual que está em outra caixinha, ou cria o item.
    /// Devolve o id do item (null quando nada entrou) e o aviso do que aconteceu.</summary>
    public (long? Id, string Aviso) AdicionarItem(long grupoId, NovoItemDaCaixinha item)
    {
        if (item.Aplicado <= 0) return (null, "Informe o valor aplicado (o que saiu da conta para este CDB ou RDB).");
        if (string.CompareOrdinal(item.InicioIso, _hojeIso) > 0)
            return (null, "O início é hoje ou antes: é o dia em que o dinheiro saiu da conta.");
        if (item.VencimentoIso is { } vc && string.CompareOrdinal(vc, item.InicioIso) <= 0)
            return (null, "O vencimento vem depois do início.");

        var (nome, contaId) = _conn.QuerySingle<(string Nome, long? Conta)>(
            "SELECT nome AS Nome, conta_id AS Conta FROM aplicacao_grupo WHERE id=@grupoId",
            new { grupoId });
        if (contaId is null) return (null, "Escolha antes a conta em que a caixinha mora (a pessoa e a instituição vêm dela).");
        var pessoa = _conn.ExecuteScalar<long?>("SELECT pessoa_id FROM conta WHERE id=@c", new { c = contaId });

        // Uma igual ainda sem caixinha entra nesta.
        var candidatas = Iguais(_conn, item.Emissor, item.InicioIso, item.Aplicado, pessoa, false, grupoId);
        var achada = candidatas.FirstOrDefault(x => x.Grupo is null);
        // A default tuple has Id 0, meaning no unassigned match was found.
        if (achada.Id > 0)
        {
            _conn.Execute("UPDATE aplicacao_financeira SET grupo_id=@grupoId WHERE id=@id",
                new { grupoId, id = achada.Id });
            // O emissor digitado completa o que faltava no item.
            if (item.Emissor is { Length: > 0 } e0)
                _conn.Execute("UPDATE aplicacao_financeira SET emissor=COALESCE(emissor, @em) WHERE id=@id",
                    new { em = e0.Trim(), id = achada.Id });
            Recalcular(grupoId);
            return (achada.Id, $"Este item já estava no BRABELIX como «{achada.Nome}»" +
                               $"{(achada.Openfinance ? ", trazido pelo Open Finance" : "")}: ele entrou na caixinha «{nome}» " +
                               "e nenhum outro foi criado (o dinheiro conta uma vez).");
        }

        // O mesmo item em outra caixinha: o dinheiro não conta duas vezes.
        var de_outro = candidatas.FirstOrDefault();
        // Any remaining match belongs to another caixinha. Refusing it keeps the same money from
        // being counted in two places.
        if (de_outro.Id > 0)
            return (null, $"O mesmo item («{de_outro.Nome}») está na caixinha «" +
                          $"{_conn.ExecuteScalar<string>("SELECT nome FROM aplicacao_grupo WHERE id=@x", new { x = de_outro.Grupo })}»" +
                          ". Para trocá-lo de caixinha, use «Escolher itens».");
        // Any type other than cdb or rdb is stored as rdb.
        var tipo = item.Tipo is "cdb" or "rdb" ? item.Tipo : "rdb";
        var emissor = string.IsNullOrWhiteSpace(item.Emissor) ? null : item.Emissor.Trim();
        // Without an emissor, the caixinha's name stands in the item's display name.
        var nomeItem = $"{(tipo == "cdb" ? "CDB" : "RDB")} {emissor ?? nome} {DataDoDominio.ParaTela(item.InicioIso)}";
        var novoId = Atomico.Executar(_conn, "item_da_caixinha", () =>
        {
            // O valor aplicado da tela fica também como o valor de origem.
            var ap = new AplicacaoFinanceiraRepository(_conn).Inserir(AplicacaoFinanceira.Nova(
                classe: "rf", tipo: tipo, nome: nomeItem, valorAplicado: item.Aplicado,
                dataAplicacao: item.InicioIso, indexador: item.Indexador, taxaContratada: item.Taxa,
                dataVencimento: item.VencimentoIso, contaId: contaId));
            // emitida_em is set to the typed start, so Iguais and ValorNaData find this item by
            // the same date.
            _conn.Execute("UPDATE aplicacao_financeira SET grupo_id=@grupoId, emissor=@emissor, " +
                "emitida_em=@ini, valor_original=@o WHERE id=@id",
                new { grupoId, emissor, ini = item.InicioIso, o = item.Aplicado.ToString(Inv), id = ap.Id });
            // Saldo atual diferente do aplicado vira a posição do item hoje.
            if (item.SaldoAtual is { } atual && atual != item.Aplicado && string.CompareOrdinal(item.InicioIso, _hojeIso) < 0)
                PosicaoInformada.Registrar(_conn, ap.Id, atual, _hojeIso);
            // Recalcula o grupo pelo último saldo informado.
            Recalcular(grupoId);
            return ap.Id;
        });
        return (novoId,
            $"«{nomeItem}» entrou na caixinha «{nome}» com {item.Aplicado.ToString("N2", Br)} aplicados" +
            (item.SaldoAtual is { } sa ? $" e saldo de {sa.ToString("N2", Br)} hoje." : "."));
    }

    /// <summary>Aplicações de renda fixa ainda sem caixinha, da mesma pessoa da caixinha (ou sem
    /// conta), para vincular sem digitar.</summary>
    public IReadOnlyList<(long Id, string Nome, decimal Base, bool Openfinance)> Candidatas(long grupoId)
    {
        if (!Disponivel(_conn)) return Array.Empty<(long, string, decimal, bool)>();
        // A pessoa vem da conta da caixinha.
        var conta = _conn.ExecuteScalar<long?>(
            "SELECT conta_id FROM aplicacao_grupo WHERE id=@grupoId", new { grupoId });
        // Without an account on the caixinha, no person is known and the filter below lets every
        // candidate through.
        var pessoa = conta is { } c
            ? _conn.ExecuteScalar<long?>("SELECT pessoa_id FROM conta WHERE id=@c", new { c })
            : null;
        var metas = new MetaService(_conn);
        return _conn.Query<(long Id, string Nome, long? Pessoa, long OF)>(
                   // Sem grupo e da mesma pessoa; uma sem conta entra em qualquer caixinha.
                   "SELECT a.id, a.nome, ct.pessoa_id, EXISTS (" +
                   "SELECT 1 FROM of_vinculo v WHERE v.tipo='aplicacao' AND v.alvo_id=a.id AND v.id_externo LIKE 'of-inv:%') " +
                   "FROM aplicacao_financeira a LEFT JOIN conta ct ON ct.id = a.conta_id " +
                   "WHERE a.ativa=1 AND a.classe='rf' AND a.grupo_id IS NULL " +
                   "AND a.id NOT IN (SELECT resto_id FROM aplicacao_grupo WHERE resto_id IS NOT NULL) ORDER BY a.data_aplicacao, a.id")
               .Where(x => conta is null ? true : x.Pessoa == pessoa || x.Pessoa is null && SemConta(x.Id))
               .Select(x => (x.Id, x.Nome, metas.BaseDaAplicacao(x.Id, _hojeIso), x.OF == 1))
               .ToList();
    }

    private bool SemConta(long aplicacaoId)
        => _conn.ExecuteScalar<long>(
               "SELECT count(*) FROM aplicacao_financeira WHERE id=@aplicacaoId AND conta_id IS NULL",
               new { aplicacaoId }) > 0;

    /// <summary>Manda os itens escolhidos (em lote) para dentro desta caixinha. Item que era de outra
    /// caixinha sai de lá, e as caixinhas envolvidas se recalculam. A parte sem detalhe de uma
    /// caixinha não entra.</summary>
    public string PorItens(long grupoId, IEnumerable<long> ids)
    {
        // Remainders are filtered out and repeated ids collapse, so the count in the message
        // counts distinct items.
        var lista = ids.Where(id => !EhSemDetalhe(_conn, id)).Distinct().ToList();
        if (lista.Count == 0) return "Marque os itens que compõem a caixinha.";
        var nome = _conn.ExecuteScalar<string>(
            "SELECT nome FROM aplicacao_grupo WHERE id=@grupoId", new { grupoId });
        Atomico.Executar(_conn, "itens_da_caixinha", () =>
        {
            var outros = new HashSet<long>();
            foreach (var id in lista)
            {
                // Records the caixinhas the items leave, so each can shrink or grow its own
                // remainder.
                if (_conn.ExecuteScalar<long?>("SELECT grupo_id FROM aplicacao_financeira WHERE id=@id", new { id }) is { } de
                    && de != grupoId)
                    outros.Add(de);
                _conn.Execute("UPDATE aplicacao_financeira SET grupo_id=@grupoId WHERE id=@id", new { grupoId, id });
                // The item takes the caixinha's account only when it had none. An existing account
                // is kept.
                _conn.Execute(
                    "UPDATE aplicacao_financeira SET conta_id=(SELECT conta_id FROM aplicacao_grupo WHERE id=@grupoId) " +
                    "WHERE id=@id AND conta_id IS NULL", new { grupoId, id });
            }
            // The caixinhas the items left are recalculated before this one, each against its own
            // latest balance.
            foreach (var d in outros) Recalcular(d); // as caixinhas de onde os itens saíram
            Recalcular(grupoId);
            return 0;
        });
        return $"{Plural.De(lista.Count, "item entrou", "itens entraram")} na caixinha «{nome}»; " +
               "a parte sem detalhe diminuiu o que eles explicam.";
    }

    /// <summary>Tira o item da caixinha (sem desfazê-lo) e a caixinha se recalcula.
    /// A parte sem detalhe não sai assim.</summary>
    public string TirarItem(long grupoId, long aplicacaoId)
    {
        if (EhSemDetalhe(_conn, aplicacaoId))
            return "A parte sem detalhe é da caixinha: ela some quando os itens explicam o saldo inteiro.";
        // The WHERE on grupo_id makes this a no-op when the item belongs to another caixinha or to
        // none.
        _conn.Execute("UPDATE aplicacao_financeira SET grupo_id=NULL WHERE id=@aplicacaoId AND grupo_id=@grupoId",
            new { aplicacaoId, grupoId });
        Recalcular(grupoId);
        var nome = _conn.ExecuteScalar<string>("SELECT nome FROM aplicacao_financeira WHERE id=@aplicacaoId", new { aplicacaoId });
        return $"«{nome}» saiu da caixinha e segue nas suas aplicações.";
    }

    /// <summary>Saldo de um item numa data: grava isso como posição conhecida e recalcula a
    /// caixinha dele.</summary>
    public string AtualizarSaldoDoItem(long aplicacaoId, decimal valor, string dataIso)
    {
        if (valor < 0) return "O saldo do item é zero ou positivo.";
        if (string.CompareOrdinal(dataIso, _hojeIso) > 0) return "A data do saldo é hoje ou antes.";
        // Stored as a known position before the recalculation, which reads it through the item's
        // value on that date.
        PosicaoInformada.Registrar(_conn, aplicacaoId, valor, dataIso);
        RecalcularDa(aplicacaoId);
        var nome = _conn.ExecuteScalar<string>("SELECT nome FROM aplicacao_financeira WHERE id=@aplicacaoId", new { aplicacaoId });
        return $"«{nome}» com {valor.ToString("N2", Br)} em {DataDoDominio.ParaTela(dataIso)}.";
    }

    /// <summary>A caixinha para a tela, até a data dada (sem data, hoje): o último saldo informado,
    /// os itens com o saldo de cada um, a parte sem detalhe, o imposto projetado e um aviso
    /// quando os itens passam do saldo.</summary>
    public DetalheDaCaixinha? Detalhe(long grupoId, string? ateIso = null)
    {
        if (!Disponivel(_conn)) return null;
        var ate = ateIso ?? _hojeIso;
        if (_conn.QuerySingleOrDefault<(long Id, string Nome, long? Conta)?>(
                "SELECT id, nome, conta_id FROM aplicacao_grupo WHERE id=@grupoId",
                new { grupoId }) is not { } grupo)
            return null;
        var metas = new MetaService(_conn);
        // Item balances use the display date, while the warning below uses the date of the last
        // reported balance. The two sums can differ.
        var itens = ItensDe(grupoId).Select(id =>
        {
            // O item ligado a um investimento do Open Finance vem marcado.
            var (nomeItem, tipo, emissor, dataAp, emitida, dataVc, indx, taxa, original, _) =
                _conn.QuerySingle<(string Nome, string Tipo, string? Emissor, string Data, string? EmitidaEm,
                        string? Vencimento, string? Indx, string? Taxa, string? Original, string? Aplicado)>(
                    "SELECT nome, tipo, emissor, data_aplicacao, emitida_em, data_vencimento, indexador, taxa_contratada, " +
                    "valor_original, valor_aplicado FROM aplicacao_financeira WHERE id=@id",
                    new { id });
            var openFinance = _conn.ExecuteScalar<long>(
                "SELECT count(*) FROM of_vinculo WHERE tipo='aplicacao' AND alvo_id=@id AND id_externo LIKE 'of-inv:%'",
                new { id }) > 0;
            // The start shown is the emission date when there is one, otherwise the application
            // date.
            return new ItemDaCaixinha(id, nomeItem, tipo, emissor, emitida ?? dataAp, dataVc, indx, taxa,
                original is null ? null : decimal.Parse(original, Inv), metas.BaseDaAplicacao(id, ate), openFinance);
        }).ToList();
        var valorResto = RestoDe(grupoId) is { } restoId
            ? metas.BaseDaAplicacao(restoId, ate)
            : 0m;
        var soma = itens.Sum(i => i.Saldo);
        var ultimo = UltimoSaldo(grupoId, ate);
        string? aviso = null;
        if (ultimo is { } saldo)
        {
            // Reconciliar: a soma dos itens no dia do último valor não pode passar deste
            // valor — se passa, um item (ou o saldo) está errado e a tela avisa.
            var somaNaData = ItensDe(grupoId).Sum(id => ValorBrutoNaData(id, saldo.Data));
            // Compares gross values with the reported balance on its own date. In that case the
            // remainder is already floored at zero, so only this warning shows the excess.
            if (somaNaData > saldo.Valor)
                aviso = $"Os itens somam {somaNaData.ToString("N2", Br)} em {DataDoDominio.ParaTela(saldo.Data)}, " +
                        $"mais que o saldo informado ({saldo.Valor.ToString("N2", Br)}): confira o saldo de cada item " +
                        "ou informe o saldo da caixinha de novo.";
        }
        return new DetalheDaCaixinha(grupo.Id, grupo.Nome, grupo.Conta,
            grupo.Conta is { } c2
                ? _conn.ExecuteScalar<string>("SELECT nome FROM conta WHERE id=@cid", new { cid = c2 })
                : null,
            ultimo?.Data,
            ultimo?.Valor,
            soma, valorResto, soma + valorResto, itens, aviso)
        { Imposto = ImpostoProjetado(grupo.Conta, itens, valorResto) };
    }

    /// <summary>O IR e o IOF da caixinha: o que os itens já trazem previsto e, para a parte sem
    /// detalhe (com os itens sem previsão), a proporção que a instituição cobrou nos títulos dela
    /// do Open Finance. Sem essa proporção, esse valor fica sem imposto estimado.</summary>
    private ImpostoDaCaixinha ImpostoProjetado(
        long? contaId, IReadOnlyList<ItemDaCaixinha> itens, decimal resto)
    {
        // Older databases lack ir_previsto. Then every item is treated as having no forecast.
        var comDetalhe = _conn.ExecuteScalar<long>(
            "SELECT count(*) FROM pragma_table_info('aplicacao_financeira') WHERE name='ir_previsto'") > 0;
        decimal bruto = 0, cobrado = 0, semDetalhe = resto;
        foreach (var item in itens)
        {
            // Item com IR ou IOF previsto soma no bruto e no cobrado; sem previsão, vai com a
            // parte sem detalhe.
            var (b, ir, iof) = comDetalhe
                ? _conn.QuerySingleOrDefault<(string? B, string? Ir, string? Iof)>(
                    "SELECT valor_bruto, ir_previsto, iof_previsto " +
                    "FROM aplicacao_financeira WHERE id=@id", new { id = item.Id })
                : default;
            // An item with no IR and no IOF forecast is taxed like the remainder, by the
            // institution's proportion.
            if (ir is null && iof is null) { semDetalhe += item.Saldo; continue; }
            var cob = Num(ir) + Num(iof);
            cobrado += cob;
            // Without a stored gross value, the gross is the balance plus its taxes. For example,
            // 1,000.00 plus 150.00 gives 1,150.00.
            bruto += b is not null ? Num(b) : item.Saldo + cob;
        }
        decimal impostoDoResto = default, semSaldo = default;
        // The institution's proportion is looked up only when there is something without detail to
        // estimate.
        var m = semDetalhe > 0 ? ProporcaoDaInstituicao(contaId) : null;
        bruto += semDetalhe;
        if (semDetalhe > 0)
        {
            if (m is { } proporcao)
            {
                // For example, 2,500.00 × 0.15 = 375.00, rounded to cents with halves away from
                // zero.
                impostoDoResto = Math.Round(semDetalhe * proporcao, 2, MidpointRounding.AwayFromZero);
                cobrado += impostoDoResto;
            }
            else semSaldo = semDetalhe;
        }

        return new ImpostoDaCaixinha(bruto, cobrado, bruto - cobrado, impostoDoResto, semSaldo,
            m is { } p ? Math.Round(p * 100, 2) : null);
    }

    private static decimal Num(string? v)
        => decimal.TryParse(v, NumberStyles.Number, Inv, out var d) ? d : 0;

    /// <summary>A proporção de imposto que a instituição da conta cobrou nos títulos de renda fixa
    /// do Open Finance: imposto dividido pelo saldo. Sem conta ou sem título, nada.</summary>
    private decimal? ProporcaoDaInstituicao(long? contaId)
    {
        if (contaId is not { } conta) return null;
        try
        {
            // As carteiras do Open Finance ligadas a esta conta: pelas contas importadas e pelos
            // investimentos já vinculados a aplicações dela.
            var carteiras = _conn.Query<string>(
                "SELECT DISTINCT b.item FROM of_bruto b " +
                "JOIN mapeamento_import m ON m.chave_origem LIKE 'of:%|' || b.id_externo " +
                "WHERE b.recurso='contas' AND m.conta_id=@conta AND b.item IS NOT NULL " +
                "UNION SELECT DISTINCT b.item FROM of_bruto b " +
                "JOIN of_vinculo v ON v.id_externo = 'of-inv:' || b.id_externo " +
                "JOIN aplicacao_financeira a ON a.id = v.alvo_id " +
                "WHERE b.recurso='investimentos' AND v.tipo='aplicacao' AND a.conta_id=@conta " +
                "AND b.item IS NOT NULL", new { conta }).ToHashSet(StringComparer.Ordinal);
            var banco = _conn.ExecuteScalar<string>(
                "SELECT COALESCE(instituicao, nome) FROM conta WHERE id=@conta", new { conta }) ?? "";
            decimal bruto = 0, cobrado = 0;
            // Sem carteira conhecida, vale o nome da instituição do título.
            foreach (var (carteira, json) in _conn.Query<(string? Carteira, string Json)>(
                         "SELECT item, json FROM of_bruto WHERE recurso='investimentos'"))
            {
                JsonDocument doc;
                // JSON that does not parse is skipped, so one bad entry does not drop the whole
                // estimate.
                try { doc = JsonDocument.Parse(json); }
                catch (JsonException) { continue; }
                using (doc)
                {
                    var raiz = doc.RootElement;
                    if ((CarteiraDoOpenFinance.S(raiz, "type") ?? "").ToUpperInvariant() != "FIXED_INCOME")
                        continue;
                    // When known wallets exist, the match is by wallet only. The institution name
                    // is compared only when no wallet is linked to the account.
                    var mesmaInstituicao = carteiras.Count > 0
                        ? carteira is not null && carteiras.Contains(carteira)
                        : raiz.TryGetProperty("institution", out var inst)
                          && CarteiraDoOpenFinance.S(inst, "name") is { Length: > 0 } nome
                          && OpenFinanceViewModel.DaMesmaInstituicao(banco, nome);
                    if (!mesmaInstituicao) continue;
                    var ir = (CarteiraDoOpenFinance.N(raiz, "taxes") ?? 0) + (CarteiraDoOpenFinance.N(raiz, "taxes2") ?? 0);
                    // Prefers amount as the gross. Otherwise it uses balance plus taxes, and a
                    // missing balance yields 0, so the entry is skipped.
                    var saldo = CarteiraDoOpenFinance.N(raiz, "amount")
                                ?? CarteiraDoOpenFinance.N(raiz, "balance") + ir ?? 0;
                    if (saldo <= 0) continue;
                    bruto += saldo;
                    cobrado += ir;
                }
            }
            // Tax over gross across all matching titles. For example, 150.00 charged on 1,000.00
            // gives 0.15. With no gross, there is no proportion.
            return bruto > 0 ? cobrado / bruto : null;
        }
        catch (SqliteException) { return null; }
    }

    /// <summary>O emissor do próximo CDB: o do item mais recente da caixinha.</summary>
    public string? EmissorSugerido(long grupoId)
        => !Disponivel(_conn) ? null : _conn.ExecuteScalar<string?>(
            "SELECT emissor FROM aplicacao_financeira WHERE grupo_id=@grupoId AND emissor IS NOT NULL " +
            "ORDER BY data_aplicacao DESC, id DESC LIMIT 1", new { grupoId });

    // ---- Itens do Open Finance que casam com um CDB novo ----

    /// <summary>As aplicações de renda fixa iguais a um CDB/RDB digitado: mesmo início, mesmo
    /// valor de origem, emissor compatível e da mesma pessoa (quando as duas têm uma). Sem a
    /// data completa ou sem valor, nenhuma.</summary>
    public static IReadOnlyList<(long Id, string Nome, long? Grupo, bool Openfinance)> Iguais(
        SqliteConnection conn, string? emissor, string? inicioIso, decimal? aplicado, long? pessoa,
        bool apenasSemOpenFinance, long? excluirGrupo = null)
    {
        // Requires a full yyyy-MM-dd start and a positive amount. Anything else returns no match.
        if (!Disponivel(conn) || inicioIso is not { Length: 10 } || aplicado is not { } ap || ap <= 0)
            return Array.Empty<(long, string, long?, bool)>();
        // The origin value is valor_original, or valor_aplicado only while no position was
        // informed, since after that the applied value may no longer be the origin.
        return conn.Query<(long Id, string Nome, long? Grupo, string? Emissor, string? Original, long? Pessoa, long OF)>(
                "SELECT a.id, a.nome, a.grupo_id, a.emissor, " +
                "COALESCE(a.valor_original, CASE WHEN a.posicao_em IS NULL THEN a.valor_aplicado END), ct.pessoa_id, " +
                "EXISTS (SELECT 1 FROM of_vinculo v WHERE v.tipo='aplicacao' AND v.alvo_id=a.id AND v.id_externo LIKE 'of-inv:%') " +
                "FROM aplicacao_financeira a LEFT JOIN conta ct ON ct.id = a.conta_id " +
                "WHERE a.ativa=1 AND a.classe='rf' AND COALESCE(a.emitida_em, a.data_aplicacao) = @inicioIso " +
                "AND a.id NOT IN (SELECT resto_id FROM aplicacao_grupo WHERE resto_id IS NOT NULL) ORDER BY a.id",
                new { inicioIso })
            .Where(x => x.Original is not null
                        && decimal.TryParse(x.Original, NumberStyles.Number, Inv, out var v) && v == ap)
            .Where(x => EmissorCompativel(x.Emissor, emissor))
            .Where(x => pessoa is null || x.Pessoa is null || x.Pessoa == pessoa)
            .Where(x => !apenasSemOpenFinance || x.OF == 0)
            .Where(x => excluirGrupo is null || x.Grupo != excluirGrupo)
            .Select(x => (x.Id, x.Nome, x.Grupo, x.OF == 1))
            .ToList();
    }

    /// <summary>Palavras que não distinguem um emissor (sufixos societários).</summary>
    private static readonly HashSet<string> Ruido = new(StringComparer.Ordinal)
    { "S", "A", "SA", "LTDA", "ME", "EPP" };

    /// <summary>
    /// Decomposes to FormD and drops the combining marks, so accented and plain spellings give the
    /// same words. Every non-letter, non-digit character becomes a space, which makes "S.A." split
    /// into S and A, and both are then dropped as noise.
    /// </summary>
    private static string[] Palavras(string? s)
        => (s ?? "").Normalize(System.Text.NormalizationForm.FormD)
            .Where(ch => System.Globalization.CharUnicodeInfo.GetUnicodeCategory(ch)
                         != System.Globalization.UnicodeCategory.NonSpacingMark)
            .Select(ch => char.IsLetterOrDigit(ch) ? char.ToUpperInvariant(ch) : ' ')
            .ToArray()
            .AsSpan().ToString().Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Where(p => !Ruido.Contains(p)).ToArray();

    /// <summary>As palavras do lado mais curto devem vir no começo do outro (o banco que informa o
    /// nome inteiro e o que informa o resumido).</summary>
    public static bool EmissorCompativel(string? a, string? b)
    {
        var pa = Palavras(a);
        var pb = Palavras(b);
        // An empty name, or one made only of noise words, matches any emissor.
        if (pa.Length == 0 || pb.Length == 0) return true; // sem emissor de um lado, não há o que comparar
        var (curto, longo) = pa.Length <= pb.Length ? (pa, pb) : (pb, pa);
        // Compares word by word only up to the length of the shorter list, so the shorter name
        // must be a prefix of the longer one. For example, "Banco Alfa S.A." gives BANCO ALFA, and
        // "Banco Alfa Investimentos" gives BANCO ALFA INVESTIMENTOS, so the two match. "Alfa
        // Banco" against "Banco Alfa" does not match.
        return curto.Select((p, i) => p == longo[i]).All(ok => ok);
    }

    // ---- Formatos ----

    private static readonly CultureInfo Br = new("pt-BR");
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>A taxa como a tela mostra, conforme o indexador.</summary>
    public static string TaxaDaTela(string? indexador, string? taxa)
    {
        // An empty or blank rate shows the index name alone.
        var ponto = string.IsNullOrWhiteSpace(taxa) ? null : taxa.Trim();
        return indexador switch
        {
            "pos_cdi" => ponto is null ? "CDI" : $"{ponto}% do CDI",
            "selic" => ponto is null ? "SELIC" : $"{ponto}% da SELIC",
            "ipca" => ponto is null ? "IPCA" : $"{ponto}% do IPCA",
            "pre" => ponto is null ? "prefixada" : $"{ponto}% ao ano",
            _ => ponto ?? "taxa não informada",
        };
    }
}
