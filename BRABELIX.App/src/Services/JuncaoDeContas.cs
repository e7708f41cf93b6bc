namespace BRABELIX.App.Services;

using System.Globalization;
using System.Text.Json;
using Dapper;
using BRABELIX.App.ViewModels;
using BRABELIX.Data.Domain;
using BRABELIX.Data.Infra;
using BRABELIX.Data.Repositories;
using BRABELIX.Data.Services;
using BRABELIX.Vocabulario;
using Microsoft.Data.Sqlite;

/// <summary>
/// Junta a conta aberta pela declaração com a conta da mesma pessoa e da mesma instituição que recebe o Open Finance. A conta da declaração segue com o histórico e o saldo de abertura dela e recebe as linhas da conta de adesão posteriores à abertura. A conta de adesão recebe os encerramentos, é arquivada, e a junção fica registrada para poder ser desfeita.
/// </summary>
public sealed class JuncaoDeContas
{
    /// <summary>Prefixo das preferências que registram cada junção. A existência de um registro diz que a junção foi feita.</summary>
    public const string PrefixoDoRegistro = "implantacao.juncao.";

    private readonly SqliteConnection _c;
    private readonly string _hojeIso;

    /// <summary>As origens de importação da declaração.</summary>
    private const string Dirpf = "(SELECT id FROM origem_import WHERE tipo='dirpf')";

    public const string DescricaoDoEncerramento = "Encerramento: o saldo passou para a conta da declaração na junção das contas";

    private static readonly CultureInfo Br = new("pt-BR");
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    public JuncaoDeContas(SqliteConnection conn, string hojeIso)
    {
        DataMapping.Ensure();
        _c = conn;
        _hojeIso = hojeIso;
    }

    /// <summary>
    /// Only the first ten characters are used, so a date with a time part still formats as a date.
    /// The value must have at least ten characters.
    /// </summary>
    private static string Dia(string iso) => DataDoDominio.ParaTela(iso[..10]);

    private static string Fmt(decimal v) => v.ToString("N2", Br);

    private static string Dig(string s) => new((s ?? "").Where(char.IsDigit).ToArray());

    private long? CategoriaSaldo()
        => _c.ExecuteScalar<long?>(
            "SELECT id FROM categoria WHERE codigo=@k",
            new { k = "V2-11-05-02" });

    private sealed record ContaLida(long Id, string Nome, string Tipo, string? Instituicao, long? InstituicaoId, long? Pessoa, string? Agencia, string? Numero);

    private List<ContaLida> ContasAtivas()
        => _c.Query<ContaLida>(
            "SELECT id AS Id, nome AS Nome, tipo AS Tipo, instituicao AS Instituicao, instituicao_id AS InstituicaoId, " +
            "pessoa_id AS Pessoa, agencia AS Agencia, numero AS Numero FROM conta WHERE ativa=1 AND arquivada_em IS NULL")
            .ToList();

    private List<string> ChavesDoOf(long contaId)
        => _c.Query<string>(
            "SELECT chave_origem FROM mapeamento_import WHERE conta_id=@contaId AND chave_origem LIKE 'of:%'",
            new { contaId }).ToList();

    /// <summary>A instituição de uma chave <c>of:&lt;conector&gt;|&lt;id&gt;</c>.</summary>
    private static string Conector(string chave)
    {
        // Keys shorter than four characters, or with no "|" after the "of:" prefix, give an empty
        // connector, and MesmaInstituicao skips empty connectors.
        var barra = chave.Length > 3 ? chave.IndexOf('|') : -1;
        return barra > 3 ? chave[3..barra] : "";
    }

    /// <summary>
    /// A data em que a declaração abriu a conta (a última linha da declaração nela), ou <c>null</c> quando não há linha dela.
    /// </summary>
    private string? AberturaPelaDeclaracao(long contaId)
        => _c.ExecuteScalar<string?>(
            "SELECT max(data) FROM lancamento WHERE conta_id=@contaId AND origem_id IN " + Dirpf,
            new { contaId });

    /// <summary>Mesmo número sendo a mesma conta. Quando um dos lados não conhece o número, vale; um dígito de verificação a mais ou a menos também.</summary>
    private static bool MesmoNumero(string? a, string? b)
    {
        // Leading zeros and non-digits are dropped. Example: "0012345-6" and "12345" match,
        // because one is the other plus a check digit.
        var x = Dig(a ?? "").TrimStart('0');
        var y = Dig(b ?? "").TrimStart('0');
        if (x.Length == 0 || y.Length == 0) return true;
        if (x == y) return true;
        // Dígito de verificação a mais ou a menos: um número é o outro seguido de um dígito.
        return (x.Length == y.Length + 1 && x.StartsWith(y, StringComparison.Ordinal))
            || (y.Length == x.Length + 1 && y.StartsWith(x, StringComparison.Ordinal));
    }

    /// <summary>
    /// Mesma instituição: pelo cadastro da instituição, pelos conectores das chaves do Open Finance, ou pelo nome da instituição da conta do Open Finance.
    /// </summary>
    private static bool MesmaInstituicao(ContaLida dec, ContaLida of, IEnumerable<string> conectores)
    {
        // Matching institution ids settle the question. Otherwise the names are compared both
        // against the connectors and against the Open Finance account's institution name.
        if (dec.InstituicaoId is { } a && of.InstituicaoId is { } b && a == b) return true;
        foreach (var c in conectores.Where(x => x.Length > 0))
            if (OpenFinanceViewModel.DaMesmaInstituicao(dec.Instituicao ?? "", c) || OpenFinanceViewModel.DaMesmaInstituicao(dec.Nome, c))
                return true;
        return of.Instituicao is { Length: > 0 } ofi
            && (OpenFinanceViewModel.DaMesmaInstituicao(dec.Instituicao ?? "", ofi) || OpenFinanceViewModel.DaMesmaInstituicao(dec.Nome, ofi));
    }

    /// <summary>
    /// Todos os pares possíveis hoje: a conta aberta pela declaração e a conta de adesão, da mesma pessoa e da mesma instituição, com a mesma agência e o mesmo número quando os dois conhecem. Contas de tipos diferentes só formam par quando as duas têm número.
    /// </summary>
    public IReadOnlyList<ContasEmDobro> Pares()
    {
        try
        {
            var doOf = OpenFinanceViewModel.ContasLigadas(_c);
            // Cards and cash are never paired.
            var contas = ContasAtivas().Where(c => c.Tipo is not ("cartao" or "dinheiro")).ToList();
            // A declaration account has at least one line from the tax return and is not linked to
            // Open Finance. An Open Finance account is linked and has no tax return line. An
            // account with both belongs to neither side.
            var decs = contas.Where(c => !doOf.Contains(c.Id) && AberturaPelaDeclaracao(c.Id) is not null).ToList();
            var ofs = contas.Where(c => doOf.Contains(c.Id) && AberturaPelaDeclaracao(c.Id) is null).ToList();
            var saida = new List<ContasEmDobro>();
            foreach (var d in decs)
                foreach (var o in ofs)
                {
                    if (d.Pessoa != o.Pessoa) continue;
                    // The institution connector is taken from each "of:" key of the Open Finance
                    // account.
                    if (!MesmaInstituicao(d, o, ChavesDoOf(o.Id).Select(Conector))) continue;
                    // Agência e número: digitados nos dois lados, têm que bater; digitados em um só, valem.
                    var agOf = Dig(d.Agencia ?? "").TrimStart('0');
                    var agOv = Dig(o.Agencia ?? "").TrimStart('0');
                    if (agOf is { Length: > 0 } && agOv is { Length: > 0 } && agOf != agOv) continue;
                    if (!MesmoNumero(d.Numero, o.Numero)) continue;
                    // De tipos diferentes, os dois precisam ter número.
                    if (d.Tipo != o.Tipo && (Dig(d.Numero ?? "").Length == 0 || Dig(o.Numero ?? "").Length == 0)) continue;
                    saida.Add(Medir(d.Id, d.Nome, o.Id, o.Nome));
                }
            return saida;
        }
        catch (SqliteException)
        {
            // A database error, such as a missing table, yields no pairs instead of failing the
            // screen.
            return [];
        }
    }

    /// <summary>
    /// As linhas da conta de adesão depois do corte que passam para a conta da declaração: fora o saldo de abertura e as pernas de transferências cuja outra perna já está na conta da declaração.
    /// </summary>
    private List<long> LinhasQuePassam(long contaDoOf, long contaDaDec, string corte)
    {
        // With no opening-balance category, -1 matches no category id, so no line is excluded for
        // being an opening balance. COALESCE keeps lines without a category, since a NULL
        // comparison would otherwise drop them.
        var cat = CategoriaSaldo() ?? -1;
        return _c.Query<long>(
            "SELECT l.id FROM lancamento l WHERE l.conta_id=@contaDoOf AND l.data > @corte AND COALESCE(l.categoria_id,0) <> @cat " +
            "AND NOT EXISTS (SELECT 1 FROM lancamento x WHERE x.transferencia_id IS NOT NULL AND x.transferencia_id = l.transferencia_id AND x.id <> l.id AND x.conta_id = @contaDaDec) " +
            "AND " + DataCalendario.SqlLente("l.data") + " ORDER BY l.id",
            new { contaDoOf, contaDaDec, corte, cat }).ToList();
    }

    private decimal SomaDe(IEnumerable<long> ids)
    {
        var lista = ids.ToList();
        if (lista.Count == 0) return 0m;
        return _c.Query<string>("SELECT valor FROM lancamento WHERE id IN (SELECT value FROM json_each(@ids))",
                new { ids = JsonSerializer.Serialize(lista) })
            .Sum(v => decimal.Parse(v, NumberStyles.Number, Inv));
    }

    /// <summary>O saldo informado pela instituição para a conta, menos o que está nas aplicações ativas ligadas às chaves do Open Finance dela, com a data em que foi informado; <c>null</c> sem saldo informado com data válida.</summary>
    private (decimal Valor, string? InformadoEm)? AlvoDaInstituicao(long contaDoOf)
    {
        var s = new SaldoDaInstituicao(_c).Obter(contaDoOf);
        // A balance with no valid date cannot be dated against the ledger, so it counts as no
        // balance at all. Only the first ten characters, the calendar date, are used.
        if (s?.InformadoEm is not { Length: >= 10 } e || !DataCalendario.EhValida(e[..10])) return null;
        var aplicado = 0m;
        foreach (var chave in ChavesDoOf(contaDoOf))
        {
            var barra = chave.IndexOf('|');
            var id = barra > 0 ? chave[(barra + 1)..] : "";
            if (id.Length == 0) continue;
            foreach (var ap in _c.Query<string>(
                "SELECT a.valor_aplicado FROM of_vinculo ov JOIN aplicacao_financeira a ON a.id = ov.alvo_id WHERE ov.tipo='aplicacao' AND ov.id_externo=@k AND a.ativa=1", new { k = "of-auto:" + id }))
                if (decimal.TryParse(ap, NumberStyles.Number, Inv, out var v) && v > 0m) aplicado += v;
        }
        // Example: the institution reports 5.000,00, and the account has one active investment of
        // 1.200,00; the target is 3.800,00.
        return (s.Valor - aplicado, e[..10]);
    }

    /// <summary>
    /// Mede o par: quantas linhas passam, quantas ficam, o saldo de abertura, o saldo depois da junção e o acerto com o que a instituição informou.
    /// </summary>
    private ContasEmDobro Medir(long dec, string nomeDec, long of, string nomeOf)
    {
        var corte = AberturaPelaDeclaracao(dec)!;
        var repo = new LancamentoRepository(_c);
        var passam = LinhasQuePassam(of, dec, corte);
        // Lines that are not moved stay on the archived account: the opening balance, lines up to
        // the cutoff, and transfer legs whose other leg is already on the declaration account.
        var arquivado = _c.ExecuteScalar<long>("SELECT count(*) FROM lancamento WHERE conta_id=@of", new { of }) - passam.Count;
        var saldoAntes = repo.Saldo(dec, corte);
        var saldoDepois = repo.Saldo(dec, null) + SomaDe(passam);
        var alvo = AlvoDaInstituicao(of);
        // O acerto é o que falta para o saldo da mantida, na data informada, fechar com o que a instituição informou.
        var acerto = alvo is null
            ? 0m
            : alvo.Value.Valor - (repo.Saldo(dec, alvo.Value.InformadoEm) + SomaDe(_c.Query<long>(
                "SELECT id FROM lancamento WHERE id IN (SELECT value FROM json_each(@ids)) AND data <= @em",
                new { ids = JsonSerializer.Serialize(passam), em = alvo.Value.InformadoEm })));
        // The balance shown after the merge includes the adjustment, so it matches what the
        // institution reported. The number of lines left behind is clamped at zero.
        return new ContasEmDobro(dec, nomeDec, of, nomeOf, corte, passam.Count, (int)Math.Max(0, arquivado), saldoAntes, saldoDepois + acerto,
            alvo?.Valor, alvo?.InformadoEm, acerto,
            $"«{nomeOf}» e «{nomeDec}» parecem a mesma conta. Juntar: {Plural.De(passam.Count, "lançamento", "lançamentos")} depois de {Dia(corte)} " +
            $"{(passam.Count == 1 ? "passa" : "passam")} para «{nomeDec}», que segue abrindo com o saldo da declaração ({Fmt(saldoAntes)} em {Dia(corte)}); " +
            $"o saldo inicial informado pela instituição e {Plural.De(Math.Max(0, arquivado), "linha", "linhas")} até o corte ficam em «{nomeOf}», que é arquivada. " +
            $"O saldo de «{nomeDec}» passa a {Fmt(saldoDepois)}" +
            (alvo is { } a
                ? (Math.Abs(acerto) < 0.005m
                    ? $" e fecha com o que a instituição informou em {Dia(a.InformadoEm)}."
                    : $"; a instituição informou {Fmt(a.Valor)} em {Dia(a.InformadoEm)}: a diferença de {Fmt(acerto)} entra como uma linha própria, «Acerto aprovado com o saldo da instituição», datada de {Dia(a.InformadoEm)}.")
                : "; a instituição ainda não informou saldo para conferir.") +
            " «Desfazer» devolve as duas contas como estavam.");
    }

    /// <summary>A linha do saldo da instituição de uma conta, como JSON (<c>valor, informado_em, fonte</c>), ou <c>null</c> quando não há.</summary>
    private string? LinhaDoSaldo(long contaId)
        => _c.Query<(string valor, string informado_em, string fonte)>(
                "SELECT valor, informado_em, fonte FROM conta_saldo_instituicao WHERE conta_id=@contaId", new { contaId })
            .Select(r => JsonSerializer.Serialize(new[] { r.valor, r.informado_em, r.fonte }))
            .FirstOrDefault();

    /// <summary>Ajusta o saldo de uma conta de volta para o registro: a linha daquele JSON, ou conta sem saldo nenhum quando a linha não existia.</summary>
    private void VoltarSaldo(long contaId, string? linha)
    {
        _c.Execute("DELETE FROM conta_saldo_instituicao WHERE conta_id=@contaId", new { contaId });
        if (linha is null) return;
        // A record row that is not a three-element array leaves the account with no balance row at
        // all, because the delete above has already run.
        var t = JsonSerializer.Deserialize<string[]>(linha);
        if (t is not { Length: 3 }) return;
        _c.Execute("INSERT INTO conta_saldo_instituicao(conta_id, valor, informado_em, fonte) VALUES(@contaId, @v, @em, @f)",
            new { contaId, v = t[0], em = t[1], f = t[2] });
    }

    private bool TemColuna(string tabela, string coluna)
        => _c.ExecuteScalar<long>(
            "SELECT count(*) FROM pragma_table_info('" + tabela + "') WHERE name=@coluna", new { coluna }) > 0;

    /// <summary>
    /// Faz a junção do par: as linhas que passam vão para a conta da declaração, a conta de adesão recebe os encerramentos e é arquivada, e o registro da junção é gravado.
    /// </summary>
    public string Juntar(long contaDaDeclaracao, long contaDoOpenFinance)
    {
        // The pair is recomputed from current data instead of trusted from the caller. The merge
        // then uses the cutoff and adjustment measured now.
        var par = Pares().FirstOrDefault(p => p.ContaDaDeclaracao == contaDaDeclaracao && p.ContaDoOpenFinance == contaDoOpenFinance)
            ?? throw new InvalidOperationException("Estas duas contas não podem ser juntadas aqui: elas precisam ser da mesma pessoa e da mesma instituição, uma aberta pela declaração e a outra recebendo o Open Finance, e com a mesma agência e o mesmo número quando os dois são conhecidos.");
        var cat = CategoriaSaldo() ?? throw new InvalidOperationException("A categoria de saldo inicial não existe nesta base: atualize o BRABELIX.");
        var dec = contaDaDeclaracao;
        var of = contaDoOpenFinance;
        var registro = Atomico.Executar(_c, "juntar_contas", () =>
        {
            var r = new Registro { Mantida = dec, Absorvida = of, Corte = par.Corte, FeitaEm = _hojeIso };
            // Lines are selected inside the transaction before any update, so the record matches
            // exactly what was moved.
            r.Movidas = LinhasQuePassam(of, dec, par.Corte);
            var ids = JsonSerializer.Serialize(r.Movidas);
            r.Transferencias = _c.Query<long>(
                "SELECT DISTINCT transferencia_id FROM lancamento WHERE id IN (SELECT value FROM json_each(@ids)) AND transferencia_id IS NOT NULL",
                new { ids }).ToList();
            _c.Execute("UPDATE lancamento SET conta_id=@dec WHERE id IN (SELECT value FROM json_each(@ids))",
                new { dec, ids });
            var tids = JsonSerializer.Serialize(r.Transferencias);
            // Only the side that pointed to the absorbed account is repointed. A transfer between
            // the two accounts keeps its other side.
            _c.Execute("UPDATE transferencia SET conta_origem_id=@dec WHERE id IN (SELECT value FROM json_each(@tids)) AND conta_origem_id=@of", new { dec, of, tids });
            _c.Execute("UPDATE transferencia SET conta_destino_id=@dec WHERE id IN (SELECT value FROM json_each(@tids)) AND conta_destino_id=@of", new { dec, of, tids });

            // Encerramento do saldo da absorvida no corte.
            var repo = new LancamentoRepository(_c);
            // Balance up to the cutoff is read after the move. Moved lines are dated after the
            // cutoff, so they do not affect it.
            var saldoDaAbsorvida = repo.Saldo(of, par.Corte);
            if (saldoDaAbsorvida != 0m)
                r.Encerramentos.Add(repo.Inserir(
                    Lancamento.Novo(of, par.Corte, -saldoDaAbsorvida, cat, DescricaoDoEncerramento), null).Id);
            // O que ainda ficou nela depois do corte é encerrado dia a dia.
            foreach (var (data, soma) in _c.Query<(string data, string valor)>(
                    "SELECT data, valor FROM lancamento WHERE conta_id=@of AND data > @corte AND " + DataCalendario.SqlLente("data"),
                    new { of, corte = par.Corte })
                .GroupBy(x => x.data)
                .Select(g => (Key: g.Key, Soma: g.Sum(x => decimal.Parse(x.valor, NumberStyles.Number, Inv))))
                .OrderBy(x => x.Key, StringComparer.Ordinal))
                if (soma != 0m)
                    r.Encerramentos.Add(repo.Inserir(Lancamento.Novo(of, data, -soma, cat, DescricaoDoEncerramento), null).Id);

            // Keys are captured before remapping, because once remapped they can no longer be told
            // apart from the kept account's own keys.
            r.Chaves = ChavesDoOf(of);
            _c.Execute("UPDATE mapeamento_import SET conta_id=@dec WHERE conta_id=@of AND chave_origem LIKE 'of:%'", new { dec, of });
            // Older databases may lack this column. Checking it avoids a failing statement that
            // would abort the whole transaction.
            if (TemColuna("of_marca_dagua", "conta_id"))
            {
                r.Marcas = _c.Query<string>("SELECT chave FROM of_marca_dagua WHERE conta_id=@of", new { of }).ToList();
                _c.Execute("UPDATE of_marca_dagua SET conta_id=@dec WHERE conta_id=@of", new { dec, of });
            }
            r.Pendentes = _c.Query<long>("SELECT lancamento_id FROM of_pendente WHERE conta_id=@of", new { of }).ToList();
            _c.Execute("UPDATE of_pendente SET conta_id=@dec WHERE conta_id=@of", new { dec, of });

            // O saldo informado para a absorvida passa para a mantida.
            r.SaldoDaMantida = LinhaDoSaldo(dec);
            r.SaldoDaAbsorvida = LinhaDoSaldo(of);
            // The absorbed account's balance replaces the kept one only when it exists. Otherwise
            // the kept account's own balance row is left alone.
            if (r.SaldoDaAbsorvida is not null)
            {
                _c.Execute("DELETE FROM conta_saldo_instituicao WHERE conta_id=@dec", new { dec });
                _c.Execute("UPDATE conta_saldo_instituicao SET conta_id=@dec WHERE conta_id=@of", new { dec, of });
            }
            // O acerto com o saldo da instituição, na mantida, na data informada.
            if (Math.Abs(par.Acerto) >= 0.005m && par.InformadoEm is { } em)
                r.Acerto = repo.Inserir(Lancamento.Novo(dec, em, par.Acerto, cat, "Acerto aprovado com o saldo da instituição em " + Dia(em)), null).Id;

            _c.Execute("UPDATE conta SET ativa=0, arquivada_em=@hoje WHERE id=@of", new { of, hoje = _hojeIso });
            r.Vida = _c.ExecuteScalar<long>(
                "INSERT INTO conta_vida(conta_id, arquivada_em, reativada_em, criado_em) VALUES(@of, @hoje, NULL, @agora); SELECT last_insert_rowid();",
                new { of, hoje = _hojeIso, agora = DateTimeOffset.UtcNow.ToString("O") });
            // The preference key uses the absorbed account id, so an account can have only one
            // recorded merge. A second merge of the same account would overwrite the first record.
            new PreferenciaRepository(_c).Definir(PrefixoDoRegistro + of, JsonSerializer.Serialize(r));
            return r;
        });
        return $"«{par.NomeDoOpenFinance}» foi juntada a «{par.NomeDaDeclaracao}»: {Plural.De(registro.Movidas.Count, "lançamento passou", "lançamentos passaram")}, " +
               $"o saldo de {Dia(par.Corte)} segue o da declaração ({Fmt(par.SaldoDeAbertura)}) e o Open Finance passa a trazer para «{par.NomeDaDeclaracao}»." +
               (registro.Acerto is not null ? $" Acerto aprovado de {Fmt(par.Acerto)} em {Dia(par.InformadoEm)}: o saldo fecha com o da instituição." : "") +
               $" «{par.NomeDoOpenFinance}» foi arquivada; «Desfazer» devolve as duas como estavam.";
    }

    /// <summary>O que uma junção mudou, guardado em JSON nas preferências para poder ser desfeito.</summary>
    internal sealed class Registro
    {
        public long Mantida { get; set; }
        public long Absorvida { get; set; }
        public string Corte { get; set; } = "";
        public string FeitaEm { get; set; } = "";
        public List<long> Movidas { get; set; } = [];
        public List<long> Transferencias { get; set; } = [];
        public List<long> Encerramentos { get; set; } = [];
        public List<string> Chaves { get; set; } = [];
        public List<string> Marcas { get; set; } = [];
        public List<long> Pendentes { get; set; } = [];
        public long? Acerto { get; set; }
        public string? SaldoDaMantida { get; set; }
        public string? SaldoDaAbsorvida { get; set; }
        public long? Vida { get; set; }
    }

    /// <summary>
    /// As junções já feitas, lidas dos registros gravados; um registro que não se lê é ignorado.
    /// </summary>
    public IReadOnlyList<JuncaoFeita> Feitas()
    {
        try
        {
            var lista = new List<JuncaoFeita>();
            foreach (var (chave, valor) in _c.Query<(string chave, string valor)>(
                         "SELECT chave, valor FROM preferencia WHERE chave LIKE @p ORDER BY chave", new { p = PrefixoDoRegistro + "%" }))
            {
                Registro? r;
                // A record that cannot be deserialized is skipped, so one bad entry does not hide
                // the others.
                try { r = JsonSerializer.Deserialize<Registro>(valor); }
                catch (JsonException) { continue; }
                if (r is null) continue;
                // The account name may no longer exist, and the text "conta" is used in its place.
                var mantida = _c.ExecuteScalar<string>("SELECT nome FROM conta WHERE id=@id", new { id = r.Mantida }) ?? "conta";
                var absorvida = _c.ExecuteScalar<string>("SELECT nome FROM conta WHERE id=@id", new { id = r.Absorvida }) ?? "conta";
                lista.Add(new JuncaoFeita(r.Mantida, mantida, r.Absorvida, absorvida, r.FeitaEm, r.Movidas.Count));
            }
            return lista;
        }
        catch (SqliteException)
        {
            return [];
        }
    }

    /// <summary>Volta a junção: as linhas voltam para a conta de adesão, que é reativada, os encerramentos e o acerto saem, e as chaves, marcas, pendências e saldos informados voltam ao que eram.</summary>
    public string Desfazer(long contaAbsorvida)
    {
        var chave = PrefixoDoRegistro + contaAbsorvida;
        var json = new PreferenciaRepository(_c).Obter(chave)
            ?? throw new InvalidOperationException("Esta junção não está registrada: não há o que desfazer.");
        // The whole undo runs in one transaction. The record is deleted last, so a failure leaves
        // the merge recorded and the undo can be retried.
        var r = JsonSerializer.Deserialize<Registro>(json) ?? throw new InvalidOperationException("O registro desta junção não pôde ser lido.");
        var dec = r.Mantida;
        var of = r.Absorvida;
        var movidas = Atomico.Executar(_c, "desfazer_juncao", () =>
        {
            // As que o Open Finance trouxe para a mantida depois da junção também voltam.
            var depois = _c.Query<long>(
                "SELECT l.id FROM lancamento l WHERE l.conta_id=@dec AND (l.id_externo LIKE 'of:%' OR EXISTS " +
                "(SELECT 1 FROM lancamento_id_externo_apelido x WHERE x.lancamento_id = l.id AND x.id_externo LIKE 'of:%'))",
                new { dec }).ToList();
            var ids = JsonSerializer.Serialize(r.Movidas.Concat(depois).Distinct().ToList());
            // Transfers are looked up again over the combined ids, because lines brought in after
            // the merge can belong to transfers the record does not list.
            var tids = JsonSerializer.Serialize(r.Transferencias.Concat(
                _c.Query<long>("SELECT DISTINCT transferencia_id FROM lancamento WHERE id IN (SELECT value FROM json_each(@ids)) AND transferencia_id IS NOT NULL",
                    new { ids })).Distinct().ToList());
            // This runs only on lines still in the kept account, and the returned count is the
            // number that actually came back, not the size of the record.
            var voltaram = _c.Execute("UPDATE lancamento SET conta_id=@of WHERE conta_id=@dec AND id IN (SELECT value FROM json_each(@ids))", new { of, dec, ids });
            _c.Execute("UPDATE transferencia SET conta_origem_id=@of WHERE id IN (SELECT value FROM json_each(@tids)) AND conta_origem_id=@dec", new { of, dec, tids });
            _c.Execute("UPDATE transferencia SET conta_destino_id=@of WHERE id IN (SELECT value FROM json_each(@tids)) AND conta_destino_id=@dec", new { of, dec, tids });
            // Only lines created by the merge are removed, and only while they still sit on one of
            // the two accounts and belong to no transfer. A line the user has since turned into a
            // transfer leg or moved elsewhere stays put.
            foreach (var id in r.Encerramentos.Concat(new[] { r.Acerto }.OfType<long>()))
                _c.Execute("DELETE FROM lancamento WHERE id=@id AND conta_id IN (@dec, @of) AND transferencia_id IS NULL", new { id, dec, of });
            var chaves = JsonSerializer.Serialize(r.Chaves);
            _c.Execute("UPDATE mapeamento_import SET conta_id=@of WHERE chave_origem IN (SELECT value FROM json_each(@chaves))", new { of, chaves });
            if (TemColuna("of_marca_dagua", "conta_id"))
                _c.Execute("UPDATE of_marca_dagua SET conta_id=@of WHERE chave IN (SELECT value FROM json_each(@m))", new { of, m = JsonSerializer.Serialize(r.Marcas) });
            // Every pending entry now on the kept account goes back, including ones created after
            // the merge. The saved list Pendentes is not used as a filter here.
            _c.Execute("UPDATE of_pendente SET conta_id=@of WHERE conta_id=@dec", new { of, dec });
            // O saldo informado volta para a absorvida, e a mantida volta ao que tinha.
            if (r.SaldoDaAbsorvida is not null)
            {
                var atual = LinhaDoSaldo(dec);
                // If the kept account now holds a newer institution balance than the recorded one,
                // that newer balance goes to the reactivated account, so an Open Finance refresh
                // made after the merge is not lost.
                VoltarSaldo(of, atual ?? r.SaldoDaAbsorvida);
                // The kept account gets back the exact balance row it had before the merge. When
                // it had none, it ends up with no balance row at all.
                VoltarSaldo(dec, r.SaldoDaMantida);
            }
            _c.Execute("UPDATE conta SET ativa=1, arquivada_em=NULL WHERE id=@of", new { of });
            if (r.Vida is { } v) _c.Execute("DELETE FROM conta_vida WHERE id=@vida", new { vida = v });
            _c.Execute("DELETE FROM preferencia WHERE chave=@chave", new { chave });
            return voltaram;
        });
        var nomeDec = _c.ExecuteScalar<string>("SELECT nome FROM conta WHERE id=@id", new { id = dec }) ?? "a conta da declaração";
        var nomeOf = _c.ExecuteScalar<string>("SELECT nome FROM conta WHERE id=@id", new { id = of }) ?? "a conta do Open Finance";
        return $"Junção desfeita: {Plural.De(movidas, "lançamento voltou", "lançamentos voltaram")} para «{nomeOf}», que está ativa de novo e volta a receber o Open Finance; «{nomeDec}» ficou como antes.";
    }
}
