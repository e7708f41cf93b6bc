using System.Text.Json;
using Dapper;
using BRABELIX.App.ViewModels;
using BRABELIX.Data.Domain;
using BRABELIX.Data.Repositories;
using Microsoft.Data.Sqlite;

namespace BRABELIX.App.Services;

public sealed partial class CarteiraDoOpenFinance
{
    /// <summary>A aplicação ligada ao título que pode ter o registro desfeito, ou o motivo da recusa: o título não
    /// está registrado como aplicação, ou a aplicação já tem movimentos lançados.</summary>
    private (AplicacaoFinanceira? App, string? Recusa) AplicacaoParaDesfazer(JsonElement inv)
    {
        var id = S(inv, "id") ?? "";
        // A link that exists but points at a deleted target, or at something other than an
        // application, is treated as not registered, so there is nothing to undo.
        if (_vinculos.Obter("of-inv:" + id) is not { } ja || ja.Item1 != "aplicacao"
            || !_vinculos.AlvoExiste(ja.Item1, ja.Item2) || _aplicacoes.Obter(ja.Item2) is not { } app)
            return (null, "Este investimento não está registrado no BRABELIX — nada a desfazer.");
        var movimentos = Dapper.SqlMapper.ExecuteScalar<long>(_conn,
            "SELECT count(*) FROM evento_aplicacao WHERE aplicacao_id=@id", new { id = app.Id });
        // Any recorded movement blocks the undo; the count comes straight from evento_aplicacao,
        // so even one event is enough to refuse.
        if (movimentos > 0)
            return (null, $"«{app.Nome}» tem {Plural.De(movimentos, "movimento lançado", "movimentos lançados")} — " +
                          "não desfaço o registro. Se ela é mesmo repetida, apague os movimentos em Investimentos › " +
                          "Aplicações (renda fixa e fundos) primeiro.");
        return (app, null);
    }

    /// <summary>Grava na aplicação o detalhe que o título informa: valor original, bruto, IR e IOF previstos,
    /// resgate líquido, taxa prefixada, carência, emissor e data de emissão.</summary>
    private void GuardarDetalheDaPosicao(long aplicacaoId, JsonElement inv)
    {
        var saldo = N(inv, "balance");
        var ir = N(inv, "taxes");
        var iof = N(inv, "taxes2");
        // Sem bruto informado, o bruto é o saldo mais os encargos previstos.
        var bruto = N(inv, "amount") ?? saldo + ir.GetValueOrDefault() + iof.GetValueOrDefault();
        Dapper.SqlMapper.Execute(_conn,
            "UPDATE aplicacao_financeira SET valor_original=@o, valor_bruto=@b, ir_previsto=@ir, iof_previsto=@iof WHERE id=@id",
            new { o = EmTexto(N(inv, "amountOriginal")), b = EmTexto(bruto), ir = EmTexto(ir), iof = EmTexto(iof), id = aplicacaoId });
        // These columns may be absent from the database; a SqliteException is swallowed so the
        // earlier update of value, gross and taxes still stands.
        try
        {
            // The fixed rate is kept only when a rate type is given and the rate is positive;
            // otherwise the column is written as null.
            decimal? taxa = !string.IsNullOrWhiteSpace(S(inv, "rateType"))
                && N(inv, "fixedAnnualRate") is { } t && t > 0 ? t : null;
            Dapper.SqlMapper.Execute(_conn,
                "UPDATE aplicacao_financeira SET valor_resgatavel=@r, taxa_adicional=@ad WHERE id=@id",
                new { r = EmTexto(N(inv, "amountWithdrawal")), ad = EmTexto(taxa), id = aplicacaoId });
        }
        catch (SqliteException) { }
        // The grace date is written only when it parses, so an earlier value is never cleared by a
        // title that omits it.
        if (Dia(S(inv, "gracePeriodDate")) is { } carencia)
            Dapper.SqlMapper.Execute(_conn,
                "UPDATE aplicacao_financeira SET carencia_ate=@carencia WHERE id=@id",
                new { carencia, id = aplicacaoId });
        try
        {
            // COALESCE keeps the stored issuer and issue date when the title brings none. Issue
            // date falls back to purchase date.
            Dapper.SqlMapper.Execute(_conn,
                "UPDATE aplicacao_financeira SET emissor=COALESCE(@emissor, emissor), emitida_em=COALESCE(@emitida, emitida_em) WHERE id=@id",
                new { emissor = TextoOuNulo(S(inv, "issuer")), emitida = Dia(S(inv, "issueDate")) ?? Dia(S(inv, "purchaseDate")), id = aplicacaoId });
        }
        catch (SqliteException) { }
    }

    private static string? TextoOuNulo(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    /// <summary>Adota, para um título de renda fixa ainda sem registro, o item de caixinha igual a ele (mesmo emissor,
    /// emissão e valor original) que ainda não recebeu título nem é da declaração de bens. Devolve a aplicação
    /// ligada, ou nulo quando não há o que adotar.</summary>
    public long? AdotarItemDaCaixinha(JsonElement inv, long? pessoa)
    {
        var id = S(inv, "id") ?? "";
        // An id whose link points at a target that no longer exists counts as unregistered, so the
        // title can be adopted again; an empty id never adopts.
        if (id.Length == 0 || (_vinculos.Obter("of-inv:" + id) is { } ja && _vinculos.AlvoExiste(ja.Item1, ja.Item2)))
            return null;
        if (EhRendaVariavel(inv) || EhPrevidencia(inv) || ClasseETipo(inv).Item1 != "rf") return null;
        var emitida = Dia(S(inv, "issueDate")) ?? Dia(S(inv, "purchaseDate"));
        // The last flag and null argument are passed as is. Each candidate then runs its own count
        // query, so a long list means one query per item.
        var candidatas = SaldoEItensDaCaixinha.Iguais(_conn, S(inv, "issuer"), emitida, N(inv, "amountOriginal"), pessoa, true, null)
            .Where(x => Dapper.SqlMapper.ExecuteScalar<long>(_conn,
                "SELECT count(*) FROM of_vinculo WHERE tipo='aplicacao' AND alvo_id=@id", new { id = x.Item1 }) == 0
                && !DaDeclaracao(x.Item1))
            .ToList();
        if (candidatas.Count == 0) return null;
        // Prefer the candidates whose third tuple field has a value, then the lowest id, so the
        // same input always adopts the same item when several match.
        var alvo = candidatas.OrderBy(x => x.Item3.HasValue ? 0 : 1).ThenBy(x => x.Item1).First().Item1;
        _vinculos.Definir("of-inv:" + id, "aplicacao", alvo);
        // The reported position prefers balance over amount and is dated by the title's date, or
        // today when that date is missing or does not parse.
        if ((N(inv, "balance") ?? N(inv, "amount")) is { } valor)
            BRABELIX.Data.Domain.PosicaoInformada.Registrar(_conn, alvo, valor, Dia(S(inv, "date")) ?? _hojeIso);
        GuardarDetalheDaPosicao(alvo, inv);
        new SaldoEItensDaCaixinha(_conn, _hojeIso).RecalcularDa(alvo);
        return alvo;
    }

    /// <summary>
    /// Moeda do título («BRL», maiúsculas), quando conhece. Quando o campo <c>currencyCode</c> não traz um código
    /// de três letras, o título é do Brasil (BRL). Nunca devolve nulo.
    /// </summary>
    public static string MoedaDe(JsonElement inv)
    {
        var m = S(inv, "currencyCode");
        // Example: "usd" becomes "USD"; "R$" or "US1" fall back to "BRL", so a missing code and a
        // malformed code look the same here. Use MoedaInformada to tell them apart.
        return m is { Length: 3 } && m.All(char.IsLetter) ? m.ToUpperInvariant() : "BRL";
    }

    /// <summary>As aplicações que poderiam ser a mesma que este título, para o CONVITE de ligar em vez de criar:
    /// as ativas da mesma classe (não é ação, FII nem previdência), sem título à frente, fora da declaração de bens
    /// e dos restos de caixinha, da instituição do conector. As da mesma moeda vêm antes, depois as parecidas.</summary>
    public IReadOnlyList<AplicacaoQueCombina> AplicacoesQueCombinam(JsonElement inv, string? conector,
        long? pessoa)
    {
        // Sem instituição conhecida, não há como pedir só a que informou o título.
        if (string.IsNullOrWhiteSpace(conector) || EhRendaVariavel(inv) || EhPrevidencia(inv)) return [];
        var (classe, tipo) = ClasseETipo(inv);
        var moeda = MoedaDe(inv);
        IEnumerable<(long Id, string Nome, string AppTipo, string? CtNome, string? Instituicao, string? Moeda, string? Pessoa)> todas;
        try
        {
            // LEFT JOIN na conta: instituição (e moeda) vão para C#, pelo mesmo normalizador usado na hora de escolher a conta.
            // As aplicações importadas da declaração de bens (dirpf) ficam de fora.
            todas = Dapper.SqlMapper.Query<(long, string, string, string?, string?, string?, string?)>(_conn,
                "SELECT a.id, a.nome, a.tipo, ct.nome, ct.instituicao, ct.moeda, p.nome FROM aplicacao_financeira a " +
                "LEFT JOIN conta ct ON ct.id = a.conta_id LEFT JOIN pessoa p ON p.id = ct.pessoa_id " +
                "LEFT JOIN origem_import o ON o.id = a.origem_id " +
                "WHERE a.ativa=1 AND a.classe=@classe AND (o.tipo IS NULL OR o.tipo <> 'dirpf') " +
                "AND (@pessoa IS NULL OR ct.pessoa_id = @pessoa) " +
                "AND NOT EXISTS (SELECT 1 FROM of_vinculo v WHERE v.tipo='aplicacao' AND v.alvo_id = a.id) " +
                "ORDER BY a.nome, a.id",
                new { classe, pessoa }).ToList();
        }
        catch (SqliteException) { return []; }
        // A aplicação que é resto de saldo de um grupo de caixinha não recebe título: sem alvo na lista, o título
        // vira aplicação nova.
        var restos = new HashSet<long>();
        // Leftover-balance applications are excluded only when the box tables exist; if the query
        // fails, the set stays empty and nothing is excluded.
        if (SaldoEItensDaCaixinha.Disponivel(_conn))
            try { restos = Dapper.SqlMapper.Query<long>(_conn,
                "SELECT resto_id FROM aplicacao_grupo WHERE resto_id IS NOT NULL").ToHashSet(); }
            catch (SqliteException) { }
        var nomeDoTitulo = NomeDaInstituicao(inv);
        // Mesma moeda vem antes da descrição parecida: aplicação na moeda errada é a outra coisa, convite ou surpresa.
        return todas
            .Where(x => !restos.Contains(x.Id))
            .Where(x => OpenFinanceViewModel.DaMesmaInstituicao(x.Item2, conector)
                || (x.CtNome is not null && OpenFinanceViewModel.DaMesmaInstituicao(x.CtNome, conector))
                || OpenFinanceViewModel.MesmaInstituicao(x.Instituicao, conector))
            .Select(x =>
            {
                // The sixth tuple field is the account's currency, not an application; it is
                // normalised before comparing with the title's currency.
                var (id, nome, tipoApp, _, _, app, donoConta) = x;
                var m = OpenFinanceViewModel.MoedaNormal(app);
                // A matching type counts as similar only when the type is not "outro", since that
                // catch-all would match almost anything.
                return new AplicacaoQueCombina(id, nome, m, tipoApp == tipo && tipo != "outro"
                    || NomeParecido(nome, nomeDoTitulo), m == moeda, donoConta);
            })
            .OrderBy(x => x.MesmaMoeda ? 0 : 1).ThenBy(x => x.Parecida ? 0 : 1).ThenBy(x => x.Nome, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }

    /// <summary>Mesmo nome depois de normalizado: com quatro caracteres ou mais, igual ou contido um no outro;
    /// mais curto, só igual.</summary>
    public static bool NomeParecido(string? a, string? b)
    {
        var na = NomeNormal(a);
        var nb = NomeNormal(b);
        // Example: "BANCO" inside "BANCOXYZ" matches, but "BB" against "BBB" does not, because a
        // name under four characters must be equal. Two empty names never match.
        return na.Length >= 4 && nb.Length >= 4
            ? na == nb || na.Contains(nb, StringComparison.Ordinal) || nb.Contains(na, StringComparison.Ordinal)
            : na.Length > 0 && na == nb;
    }

    /// <summary>LIGA o título a uma aplicação que já está na carteira, em vez de duplicá-la. A posição informada
    /// passa a ser a da instituição e o detalhe do título é gravado na aplicação; depois as caixinhas se recalculam
    /// a partir dela. Nada criado, nada apagado; mensagem clara em cada impedimento (já registrado, a aplicação já
    /// recebe outro título, não é a mesma moeda).</summary>
    public string LigarAAplicacao(JsonElement inv, long alvo, string? moedaDita = null)
    {
        // Declaration items are routed to their own linking path before any id or currency check
        // runs here.
        if (DaDeclaracao(alvo)) return LigarADeclaracao(inv, alvo);
        var id = S(inv, "id") ?? throw new InvalidOperationException("O investimento veio sem id.");
        // A instituição do título só aparece nos avisos, mascarada.
        var nomeNoAviso = TextoSemDocumento.Mascarar(NomeDaInstituicao(inv));
        // Checked before the target: a title already linked to a live application is never
        // relinked, even to a different one.
        if (_vinculos.Obter("of-inv:" + id) is { } ja && _vinculos.AlvoExiste(ja.Item1, ja.Item2))
            return "Este investimento já está registrado no BRABELIX.";
        var app = _aplicacoes.Obter(alvo) ?? throw new InvalidOperationException("A aplicação escolhida não existe mais.");
        // Uma aplicação só recebe um título por vez.
        if (Dapper.SqlMapper.ExecuteScalar<long>(_conn,
            "SELECT count(*) FROM of_vinculo WHERE tipo='aplicacao' AND alvo_id=@alvo", new { alvo }) > 0)
            return $"«{app.Nome}» já recebe outro título do Open Finance: «{nomeNoAviso}» não foi ligado a ela. " +
                   "Escolha outra aplicação ou registre como aplicação nova.";
        // A three-letter currency given by the user wins over the title's field, which also
        // decides the currency used in the final message.
        var moeda = (moedaDita is { Length: 3 }
            ? moedaDita : MoedaDe(inv)).ToUpperInvariant();   // a moeda que o usuário afirmou vale
        var daCarteira = OpenFinanceViewModel.MoedaNormal(Dapper.SqlMapper.ExecuteScalar<string?>(_conn,
            "SELECT ct.moeda FROM aplicacao_financeira a LEFT JOIN conta ct ON ct.id = a.conta_id WHERE a.id=@alvo",
            new { alvo }));
        // The application's currency comes from its account; with no account the value is whatever
        // MoedaNormal gives for null.
        if (moeda != daCarteira)
            return $"«{nomeNoAviso}» é em {OpenFinanceViewModel.NomeDaMoeda(moeda).ToLowerInvariant()} ({moeda}) e " +
                   $"«{app.Nome}» é em {OpenFinanceViewModel.NomeDaMoeda(daCarteira).ToLowerInvariant()} ({daCarteira}): " +
                   "não foi ligado. Escolha uma aplicação na mesma moeda ou registre como aplicação nova.";
        // The link is written before the position and details, so a failure after this line still
        // leaves the title linked.
        _vinculos.Definir("of-inv:" + id, "aplicacao", alvo);
        // Posição informada: o saldo, ou o valor quando não há saldo, na data do título (ou hoje).
        var posicao = N(inv, "balance") ?? N(inv, "amount");
        if (posicao is { } valor)
            BRABELIX.Data.Domain.PosicaoInformada.Registrar(_conn, alvo, valor, Dia(S(inv, "date")) ?? _hojeIso);
        GuardarDetalheDaPosicao(alvo, inv);
        // The box recalculation runs only when the box tables exist; AdotarItemDaCaixinha calls it
        // without this check.
        if (SaldoEItensDaCaixinha.Disponivel(_conn)) new SaldoEItensDaCaixinha(_conn, _hojeIso).RecalcularDa(alvo);
        return $"«{nomeNoAviso}» ligado a «{app.Nome}», que já estava na carteira" +
               (posicao is { } v
                   ? ": a posição dela passa a ser a da instituição (" + OpenFinanceViewModel.ValorNaMoeda(v, moeda) + ")" : "") +
               ". Nenhuma aplicação nova foi criada.";
    }

    /// <summary>O título declara a moeda na resposta (campo `currencyCode`, três letras)? Sem código válido, não sei;
    /// o chamador decide.</summary>
    public static bool MoedaInformada(JsonElement inv)
    {
        var m = S(inv, "currencyCode");
        return m is { Length: 3 } && m.All(char.IsLetter);
    }

    /// <summary>O local do título pelo ISIN: doze caracteres, os dois primeiros letras (o país). «brasil» quando o
    /// país é BR, «exterior» nos demais; nulo sem ISIN válido.</summary>
    public static string? LocalPeloIsin(JsonElement inv)
    {
        var isin = (S(inv, "isin") ?? "").Trim().ToUpperInvariant();
        // Only the length and the first two letters are checked; the rest of the ISIN is not
        // validated.
        if (isin.Length != 12 || !char.IsLetter(isin[0]) || !char.IsLetter(isin[1])) return null;
        return isin.StartsWith("BR", StringComparison.Ordinal) ? "brasil" : "exterior";
    }

    /// <summary>A aplicação no exterior, ainda ativa, à qual o título já foi ligado (registro guardado nas
    /// preferências pelo id do título); nulo quando não há.</summary>
    public (long Id, string Nome)? ExteriorDoTitulo(JsonElement inv)
    {
        var id = S(inv, "id") ?? "";
        if (id.Length == 0) return null;
        try
        {
            // The preference stores the application id as text; a missing or non-numeric value
            // means no link.
            if (!long.TryParse(new PreferenciaRepository(_conn, null).Obter(PrefixoTituloNoExterior + id), out var app))
                return null;
            // The ativa=1 filter makes a link to a deactivated application read as none.
            return Dapper.SqlMapper.QuerySingleOrDefault<(long Id, string Nome)?>(_conn,
                "SELECT id, nome FROM aplicacao_exterior WHERE id=@app AND ativa=1", new { app });
        }
        catch (SqliteException) { return null; }
    }

    /// <summary>Aplicações no exterior da mesma moeda, do menu de LIGAR o título: ativas, sem ticker, da pessoa (ou
    /// sem pessoa), por nome, marcando as de nome parecido com a instituição do título.</summary>
    public IReadOnlyList<(long Id, string Nome, bool Parecida)> AplicacoesNoExterior(JsonElement inv, string moeda, long? pessoa)
    {
        try
        {
            var nome = NomeDaInstituicao(inv);
            // The currency is compared in upper case on both sides. Applications with a ticker are
            // left out, and those with no person are offered to anyone.
            return Dapper.SqlMapper.Query<(long Id, string Nome)>(_conn,
                    "SELECT id, nome FROM aplicacao_exterior WHERE ativa=1 AND upper(moeda)=@m "
                    + "AND (@pessoa IS NULL OR pessoa_id IS NULL OR pessoa_id=@pessoa) AND (ticker IS NULL OR ticker='') "
                    + "ORDER BY nome, id",
                    new { m = moeda.ToUpperInvariant(), pessoa })
                .Select(x => (x.Id, x.Nome, NomeParecido(x.Nome, nome)))
                .ToList();
        }
        catch (SqliteException) { return []; }
    }
}
