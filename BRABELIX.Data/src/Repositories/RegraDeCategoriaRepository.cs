using System.Data;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Dapper;
using BRABELIX.Data.Services;
using Microsoft.Data.Sqlite;

namespace BRABELIX.Data.Repositories;

/// <summary>Vocabulário aprendido de precisão: palavra da descrição → categoria (§10.2).</summary>
public sealed class RegraDeCategoriaRepository : RepositorioBase
{
    /// <summary>
    /// Null means not yet checked. The answer is cached for the life of this instance, so a
    /// migration run afterwards is not seen until a new repository is created.
    /// </summary>
    private bool? _temNatureza;   // a coluna pode não existir em bancos não migrados
    private bool? _temEmpresa;

    public RegraDeCategoriaRepository(SqliteConnection conn, BRABELIX.Data.Infra.TimedExecutor? timing = null) : base(conn, timing) { }

    /// <summary>Chave sem palavra utilizável: todas as palavras são de meio de pagamento ou de sinal
    ///   (TED, "RECEBIDO", "PGTO" isoladas).</summary>
    public static bool ChaveGenerica(string chave)
    {
        var palavras = (chave ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // An empty key is not generic here, so callers test for empty separately.
        return palavras.Length > 0
            && palavras.All(DeMeioDePagamento.Contains);
    }

    /// <summary>Conectivos e marcação de parcela que não identificam ninguém e saem da chave.</summary>
    private static readonly HashSet<string> Vazias = new(StringComparer.Ordinal)
        { "DE", "DA", "DO", "DAS", "DOS", "PARC", "PARCELA", "E" };
    /// <summary>Sufixo de localidade da agência ("(FEITO EM UBERLANDIA)"): não é o nome de ninguém.</summary>
    private static readonly Regex FeitoEm = new(@"\(\s*feito em [^)]*\)", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>Palavras de meio de pagamento: sozinhas não nomeiam a contraparte.</summary>
    private static readonly HashSet<string> DeMeioDePagamento = new(StringComparer.Ordinal)
    {
        "PIX","TRANSF","TRANSFER","TRANSFERENCIA","TRANSFERENCIAS","TED","TEF","TEV","DOC",
        "ENVIADO","ENVIADA","RECEBIDO","RECEBIDA","QR","CODE","QRCODE","SISPAG","PAG","PAGTO","PAGAMENTO","BOLETO","DEBITO","CREDITO",
        // Abreviações que escapam da lista longa.
        "DEB","CRED","AUT","AUTOMATICO","INT",
        // Canal e termos do histórico bancário.
        "CONTA","CORRENTE","SAQUE","DEPOSITO","VIA","ENTRE","MESMA","TITULARIDADE","OUTRA","INSTITUICAO","QRS","PGT","AG","AGENCIA","CXE","ECON"
    };
    /// <summary>Número colado no fim de uma sigla: PICPAY4556, RECARGAPAY2018.</summary>
    private static readonly Regex LetrasComNumeroNoFim = new(@"^([A-Z]{2,})\d+$", RegexOptions.Compiled);

    /// <summary>Chave canônica da regra: normaliza Unicode, caixa,
    /// pontuação e número colado à sigla ANTES de procurar ou gravar a regra. Palavra vazia que sobra
    /// ("DE", "DA", "DO", "PARC", "PARCELA") é descartada, assim como palavras curtas ou com dígitos.</summary>
    public static string Normalizar(string? descricao)
    {
        if (string.IsNullOrWhiteSpace(descricao)) return "";
        descricao = FeitoEm.Replace(descricao, " ");   // localidade da agência sem ser o nome
        var sb = new StringBuilder();
        // Uppercasing, decomposing and dropping the combining marks removes accents, so "São
        // Paulo" and "SAO PAULO" give the same key.
        var formD = descricao.ToUpperInvariant().Normalize(NormalizationForm.FormD);
        foreach (var c in formD)
            if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark) sb.Append(c);
        // Pontuação: a mesma descrição vinha com e sem o ponto final dependendo da linha que o banco grafou,
        // e a chave ficava diferente para o mesmo lançamento.
        var limpo = NaoAlfanumerico.Replace(sb.ToString(), " ");
        // The order matters. The number glued to an acronym is cut first, then short words, words
        // with digits and filler words are dropped. So "PIX PICPAY4556 DE JOAO" gives "PIX PICPAY
        // JOAO", and "DE2" becomes "DE" and is dropped. Single letters never survive.
        return string.Join(' ', limpo.Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Select(p => { var m = LetrasComNumeroNoFim.Match(p); return m.Success ? m.Groups[1].Value : p; })
            .Where(p => p.Length >= 2 && !p.Any(char.IsAsciiDigit) && !Vazias.Contains(p)));
    }
    /// <summary>Tudo que não é letra ou dígito vira espaço: a chave não varia com a pontuação da descrição.</summary>
    private static readonly Regex NaoAlfanumerico = new("[^A-Z0-9]+", RegexOptions.Compiled);

    /// <summary>Forma anterior da normalização, sem cortar o número colado à sigla. Serve para achar regra
    /// gravada com a chave antiga.</summary>
    public static string NormalizarAte04_11_2026(string? descricao)
    {
        if (string.IsNullOrWhiteSpace(descricao)) return "";
        descricao = FeitoEm.Replace(descricao, " ");   // localidade da agência sem ser o nome
        var sb = new StringBuilder();
        var formD = descricao.ToUpperInvariant().Normalize(NormalizationForm.FormD);
        foreach (var c in formD)
            if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark) sb.Append(c);
        var limpo = NaoAlfanumerico.Replace(sb.ToString(), " ");
        // Without the trailing-number cut, a word like "PICPAY4556" still has digits and is
        // dropped whole. "PIX PICPAY4556" gives "PIX" here and "PIX PICPAY" in Normalizar, so
        // rules saved under the old key are only found through this form.
        return string.Join(' ', limpo.Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Where(p => p.Length >= 2 && !p.Any(char.IsAsciiDigit) && !Vazias.Contains(p)));
    }

    /// <summary>Categoria do VOCABULÁRIO APRENDIDO para a chave exata, só entre categorias ativas.
    ///   A cadeia completa de resolução fica com quem chama
    ///   (<see cref="LancamentoRepository.ResolverCategoria"/>), não com este.</summary>
    public long? CategoriaDe(string chave, long? contaId = null) => Timing.Run("RegraDeCategoria.CategoriaDe", delegate
    {
        // An empty key never matches a rule, and Definir never stores one.
        if (string.IsNullOrEmpty(chave)) return null;
        // Without the column there is no ORDER BY and contaId is ignored. The first row SQLite
        // returns decides.
        if (!TemNatureza)   // testes em memória nunca passam por migração
            return Conn.ExecuteScalar<long?>(
                "SELECT r.categoria_id FROM regra_categoria r JOIN categoria c ON c.id = r.categoria_id " +
                "WHERE r.chave = @chave AND " + SqlSimples + " AND c.ativa = 1", new { chave });
        // Com a natureza da conta, a regra dessa natureza vem antes da geral;
        // sem ela, a geral vem antes e, entre iguais, a mais recente.
        var natureza = NaturezaDaConta(Conn, contaId);
        // ORDER BY on a boolean sorts 0 before 1. Without a nature, general rules come first and
        // the newest of them wins. With a nature, the filter keeps that nature's rules plus
        // general ones, and the nature-specific one comes first.
        return natureza is null
            ? Conn.ExecuteScalar<long?>(
                "SELECT r.categoria_id FROM regra_categoria r JOIN categoria c ON c.id = r.categoria_id " +
                "WHERE r.chave = @chave AND " + SqlSimples + " AND c.ativa = 1 " +
                "ORDER BY r.natureza_conta IS NOT NULL, r.atualizado_em DESC LIMIT 1", new { chave })
            : Conn.ExecuteScalar<long?>(
                "SELECT r.categoria_id FROM regra_categoria r JOIN categoria c ON c.id = r.categoria_id " +
                "WHERE r.chave = @chave AND " + SqlSimples + " AND c.ativa = 1 " +
                "AND (r.natureza_conta IS NULL OR r.natureza_conta = @n) " +
                "ORDER BY r.natureza_conta IS NULL LIMIT 1", new { chave, n = natureza });
    });

    /// <summary>Natureza da pessoa dona da conta. Nula sem conta ou quando a consulta falha
    ///   (banco sem a coluna).</summary>
    public static string? NaturezaDaConta(SqliteConnection conn, long? contaId)
    {
        if (contaId is not { } c) return null;
        try
        {
            // This also returns null when the account or its person does not exist, since no row
            // comes back.
            return conn.ExecuteScalar<string?>(
                "SELECT p.natureza FROM conta k JOIN pessoa p ON p.id = k.pessoa_id WHERE k.id=@c", new { c });
        }
        catch (SqliteException) { return null; }
    }

    /// <summary>Se a tabela de regras já tem a coluna <c>natureza_conta</c> (consultado uma vez).</summary>
    public bool TemNatureza => _temNatureza ??= Conn.ExecuteScalar<long>(
        "SELECT count(*) FROM pragma_table_info('regra_categoria') WHERE name='natureza_conta'") > 0;

    /// <summary>Filtro das regras simples: operador 'e', sem conta e sem faixa de valor.</summary>
    public const string SqlSimples = "r.operador = 'e' AND r.conta_id IS NULL AND r.valor_min IS NULL AND r.valor_max IS NULL";

    /// <summary>Vocabulário do USUÁRIO: avalia as regras do <see cref="MotorDeRegrasDeCategoria"/> só pela chave,
    /// sem conta nem valor.</summary>
    public long? DoUsuario(string chave) => Timing.Run("RegraDeCategoria.DoUsuario", delegate
    {
        if (string.IsNullOrEmpty(chave)) return null;
        return MotorDeRegrasDeCategoria.Avaliar(new MotorDeRegrasDeCategoria(Conn).Regras(), chave, null, null, true, true)?.CategoriaId;
    });

    /// <summary>Categoria da regra de chave MAIS LONGA contida na chave (palavras inteiras); regras de chave
    ///   vazia ou genérica não contam. Nula se nenhuma está contida.</summary>
    public static long? MelhorAproximacao(string chave, IEnumerable<(string chave, long categoriaId)> regras)
    {
        // The keys are padded with spaces so only whole words match. A rule "UBER" does not hit
        // "UBERLANDIA", but "POSTO SHELL" hits "PIX POSTO SHELL CENTRO". Between rules of equal
        // length, the first one listed wins.
        var alvo = " " + chave + " ";
        (string c, long id)? melhor = null;
        foreach (var r in regras)
        {
            // Generic keys such as "PIX" would be contained in almost every description, so they
            // are skipped.
            if (r.chave.Length == 0 || ChaveGenerica(r.chave)) continue;
            var c = " " + r.chave + " ";
            if (alvo.Contains(c, StringComparison.Ordinal) && (melhor is null || r.chave.Length > melhor.Value.c.Length))
                melhor = (r.chave, r.categoriaId);
        }
        return melhor?.id;
    }

    /// <summary>Categoria da semente de sugestões considerando o sinal do lançamento: o padrão que aparece
    ///   primeiro na chave (e, no empate, o mais longo) decide; o fiscal automático e o empréstimo recebido
    ///   entram na disputa. Uma entrada nunca recebe categoria de despesa.</summary>
    public long? DaSemente(string chave, bool entrada) => Timing.Run<long?>("RegraDeCategoria.DaSementeComSinal", () =>
    {
        if (string.IsNullOrEmpty(chave)) return null;
        var alvo = " " + chave + " ";
        string? codigo = null;
        var melhorPos = int.MaxValue;
        var melhorLen = 0;

        void Considerar(string padrao, string cod)
        {
            // The position is measured in the padded key, so the earliest match decides. At the
            // same start, the longer pattern wins, so "IFOOD MERCADO" beats "IFOOD".
            var pos = alvo.IndexOf(" " + padrao + " ", StringComparison.Ordinal);
            if (pos < 0) return;
            if (pos < melhorPos || pos == melhorPos && padrao.Length > melhorLen)
            {
                melhorPos = pos;
                melhorLen = padrao.Length;
                codigo = cod;
            }
        }

        foreach (var (padrao, cod) in SementeDeSugestoes.Todas)
            Considerar(padrao, cod);
        foreach (var (padrao, deSaida, deEntrada) in SementeDeSugestoes.PorSinal)
            Considerar(padrao, entrada ? deEntrada : deSaida);

        if (entrada)
        {
            // Only for an entry, an exact whole-key seed replaces whatever the positional search
            // chose. With no such seed, the default tuple has a null Item2 and the code is left
            // alone.
            var inteira = SementeDeSugestoes.SoAChaveInteira.FirstOrDefault(x => x.Item1 == chave).Item2;
            if (inteira != null) codigo = inteira;
        }

        var fiscal = SementeDeSugestoes.FiscalAutomaticoDe(chave, entrada);
        // A fiscal match wins when nothing else matched, when it starts earlier, or when it starts
        // at the same position and is at least as long. Ties go to the fiscal code, unlike the
        // strict longer-wins rule in Considerar.
        if (fiscal is { } f && (codigo == null || f.Item2 < melhorPos || f.Item2 == melhorPos && f.Item3 >= melhorLen))
            codigo = f.Item1;
        // The received-loan check runs only when no fiscal pattern applies. When it does run, it
        // overrides the positional result without comparing positions.
        if (fiscal is null)
        {
            var emprestimo = SementeDeSugestoes.EmprestimoRecebidoDe(chave, entrada);
            if (emprestimo != null) codigo = emprestimo;
        }
        if (codigo == null) return null;

        // The suggestion is withheld rather than switched when a fiscal pattern starts no later
        // than the winning match, at equal start being at least as long, but did not decide the
        // code itself. This keeps an ordinary seed term from labelling a description that also
        // carries a fiscal term.
        if (codigo != fiscal?.Item1
            && SementeDeSugestoes.FiscalComPosicao(chave, entrada) is { } comPosicao
            && (comPosicao.Item2 < melhorPos || comPosicao.Item2 == melhorPos && comPosicao.Item3 >= melhorLen))
            return null;

        // The sign check runs after every override, so a fiscal or loan code that does not fit the
        // sign still gives null.
        if (!SementeDeSugestoes.CabeNoSinal(codigo, entrada)) return null;

        var categoria = Conn.Query<(long Id, string? Natureza)>(
            "SELECT id, natureza FROM categoria WHERE codigo = @codigo AND ativa = 1", new { codigo }).FirstOrDefault();
        // With no active category for the code, the group chosen by ListaCurtaDeCategorias is
        // tried by id.
        if (categoria.Id == 0 && ListaCurtaDeCategorias.GrupoAVistaDe(Conn, codigo) is { } grupo)
            categoria = Conn.Query<(long Id, string? Natureza)>(
                "SELECT id, natureza FROM categoria WHERE id = @grupo", new { grupo }).FirstOrDefault();
        // An Id of 0 is the default tuple, meaning no row was found. An entry is refused a expense
        // category even when it was reached through the group fallback.
        if (categoria.Id == 0 || entrada && categoria.Natureza == "despesa") return null;
        return categoria.Id;
    });

    /// <summary>A descrição normalizada indica recebimento.</summary>
    public static bool DescricaoDeEntrada(string chaveNormalizada)
    {
        var alvo = " " + chaveNormalizada + " ";
        // Whole words only, so "RECEBIDORES" does not count.
        return alvo.Contains(" RECEBIDO ") || alvo.Contains(" RECEBIDA ") || alvo.Contains(" RECEBIDOS ")
            || alvo.Contains(" RECEBIMENTO ") || alvo.Contains(" RECEBIMENTOS ");
    }

    /// <summary>Categoria da semente de sugestões sem considerar o sinal: o padrão que aparece primeiro
    ///   na chave (no empate, o mais longo); sem categoria com o código, o grupo à vista.</summary>
    public long? DaSemente(string chave) => Timing.Run<long?>("RegraDeCategoria.DaSemente", () =>
    {
        if (string.IsNullOrEmpty(chave)) return null;
        var alvo = " " + chave + " ";
        string? codigo = null;
        var melhorPos = int.MaxValue;
        var melhorLen = 0;
        // Only the unsigned seeds take part. Signed, fiscal and loan patterns are ignored, and
        // there is no check against expense categories.
        foreach (var (padrao, cod) in SementeDeSugestoes.Todas)
        {
            var pos = alvo.IndexOf(" " + padrao + " ", StringComparison.Ordinal);
            if (pos >= 0 && (pos < melhorPos || pos == melhorPos && padrao.Length > melhorLen))
            {
                melhorPos = pos;
                melhorLen = padrao.Length;
                codigo = cod;
            }
        }
        if (codigo == null) return null;
        return Conn.ExecuteScalar<long?>(
                "SELECT id FROM categoria WHERE codigo = @codigo AND ativa = 1", new { codigo })
            ?? ListaCurtaDeCategorias.GrupoAVistaDe(Conn, codigo);
    });

    /// <summary>Todas as regras aprendidas com o nome da categoria, das mais recentes para as mais antigas.</summary>
    public IReadOnlyList<(string Chave, long CategoriaId, string Nome, int Vezes, string AtualizadoEm)> Listar() =>
        Timing.Run("RegraDeCategoria.Listar", () =>
            (IReadOnlyList<(string Chave, long CategoriaId, string Nome, int Vezes, string AtualizadoEm)>)Conn
                .Query<(string Chave, long CategoriaId, string Nome, int Vezes, string AtualizadoEm)>(
                    "SELECT r.chave, r.categoria_id, c.nome, r.vezes, r.atualizado_em FROM regra_categoria r " +
                    "JOIN categoria c ON c.id = r.categoria_id ORDER BY r.atualizado_em DESC, r.chave")
                .AsList());

    /// <summary>Remove a regra simples da chave; com conta e coluna de natureza, só a da natureza da conta.</summary>
    public int Remover(string chave, long? contaId = null) => Timing.Run("RegraDeCategoria.Remover", () =>
    {
        // With a null nature, "IS @n" removes only the general rule. Without an account, every
        // simple rule for the key goes, whatever its nature.
        if (contaId is not null && TemNatureza)
            return Conn.Execute(
                "DELETE FROM regra_categoria WHERE id IN (SELECT r.id FROM regra_categoria r WHERE r.chave = @chave AND " + SqlSimples + " AND r.natureza_conta IS @n)",
                new { chave, n = NaturezaDaConta(Conn, contaId) });
        return Conn.Execute(
            "DELETE FROM regra_categoria WHERE id IN (SELECT r.id FROM regra_categoria r WHERE r.chave = @chave AND " + SqlSimples + ")",
            new { chave });
    });

    /// <summary>Aprende (ou reforça) a regra chave → categoria. Chave vazia ou genérica não é gravada.
    ///   Com a coluna de natureza, a regra fica presa à natureza da conta.</summary>
    public void Definir(string chave, long categoriaId, long? contaId = null) => Timing.Run("RegraDeCategoria.Definir", delegate
    {
        if (string.IsNullOrEmpty(chave) || ChaveGenerica(chave)) return;
        var agora = DateTimeOffset.UtcNow.ToString("O");
        if (!TemNatureza)
        {
            // SQLite accepts this upsert only if a unique index on chave has exactly this WHERE
            // clause. The condition repeats SqlSimples without the alias because none is allowed
            // here. Each call raises vezes and replaces the category, so the last choice wins.
            Conn.Execute(
                "INSERT INTO regra_categoria(chave, operador, categoria_id, vezes, atualizado_em, criado_em) " +
                "VALUES(@chave, 'e', @categoriaId, 1, @agora, @agora) " +
                "ON CONFLICT(chave) WHERE operador = 'e' AND conta_id IS NULL AND valor_min IS NULL AND valor_max IS NULL " +
                "DO UPDATE SET categoria_id = excluded.categoria_id, vezes = regra_categoria.vezes + 1, atualizado_em = excluded.atualizado_em",
                new { chave, categoriaId, agora });
            return;
        }
        var natureza = NaturezaDaConta(Conn, contaId);
        // Update first, insert only when no row changed. "IS @n" makes a null nature match the
        // general rule, so an account with unknown nature reinforces the general rule instead of
        // creating another.
        if (Conn.Execute(
                "UPDATE regra_categoria SET categoria_id=@categoriaId, vezes = vezes + 1, atualizado_em=@agora " +
                "WHERE id IN (SELECT r.id FROM regra_categoria r WHERE r.chave = @chave AND " + SqlSimples + " AND r.natureza_conta IS @n)",
                new { chave, categoriaId, agora, n = natureza }) == 0)
            Conn.Execute(
                "INSERT INTO regra_categoria(chave, operador, categoria_id, vezes, atualizado_em, criado_em, natureza_conta) " +
                "VALUES(@chave, 'e', @categoriaId, 1, @agora, @agora, @n)",
                new { chave, categoriaId, agora, n = natureza });
    });

    /// <summary>Grava o destinatário (<c>para_quem_id</c>) na regra simples da chave, sem a guarda de chave
    /// genérica (a regra já é a da chave exata gravada por <c>Definir</c>). Com conta e coluna de natureza,
    /// só na regra da natureza da conta.</summary>
    public void DefinirParaQuem(string chave, long? pessoaId, long? contaId = null) => Timing.Run("RegraDeCategoria.DefinirParaQuem", delegate
    {
        if (string.IsNullOrEmpty(chave)) return;
        // Without an account, the recipient is written to every simple rule of the key, across all
        // natures.
        if (contaId is null || !TemNatureza)
        {
            Conn.Execute(
                "UPDATE regra_categoria SET para_quem_id=@pessoaId WHERE id IN (SELECT r.id FROM regra_categoria r WHERE r.chave = @chave AND " + SqlSimples + ")",
                new { chave, pessoaId });
        }
        else
        {
            var natureza = NaturezaDaConta(Conn, contaId);
            Conn.Execute(
                "UPDATE regra_categoria SET para_quem_id=@pessoaId WHERE id IN (SELECT r.id FROM regra_categoria r WHERE r.chave = @chave AND " + SqlSimples + " AND r.natureza_conta IS @n)",
                new { chave, pessoaId, n = natureza });
        }
    });

    /// <summary>Grava a empresa (<c>empresa_id</c>) na regra simples da chave, sem a guarda de chave
    /// genérica. Sem a coluna <c>empresa_id</c>, a chamada é no-op; com conta e coluna de natureza,
    /// só na regra da natureza da conta.</summary>
    public void DefinirEmpresa(string chave, long? empresaId, long? contaId = null) => Timing.Run("RegraDeCategoria.DefinirEmpresa", delegate
    {
        if (string.IsNullOrEmpty(chave) || !TemEmpresa) return;
        // Same scope as DefinirParaQuem. Without an account, all simple rules of the key are
        // updated.
        if (contaId is null || !TemNatureza)
        {
            Conn.Execute(
                "UPDATE regra_categoria SET empresa_id=@empresaId WHERE id IN (SELECT r.id FROM regra_categoria r WHERE r.chave = @chave AND " + SqlSimples + ")",
                new { chave, empresaId });
        }
        else
        {
            var natureza = NaturezaDaConta(Conn, contaId);
            Conn.Execute(
                "UPDATE regra_categoria SET empresa_id=@empresaId WHERE id IN (SELECT r.id FROM regra_categoria r WHERE r.chave = @chave AND " + SqlSimples + " AND r.natureza_conta IS @n)",
                new { chave, empresaId, n = natureza });
        }
    });

    /// <summary>Se a tabela de regras já tem a coluna <c>empresa_id</c> (consultado uma vez).</summary>
    public bool TemEmpresa => _temEmpresa ??= Conn.ExecuteScalar<long>(
        "SELECT count(*) FROM pragma_table_info('regra_categoria') WHERE name='empresa_id'") > 0;

    /// <summary>Destinatário de cada regra por id (regra_categoria.para_quem_id), só quando a pessoa existe.</summary>
    public IReadOnlyDictionary<long, long> ParaQuemDasRegras() => Timing.Run("RegraDeCategoria.ParaQuemDasRegras", ()
        => (IReadOnlyDictionary<long, long>)Conn.Query<(long Id, long PqId)>(
                "SELECT r.id, r.para_quem_id FROM regra_categoria r JOIN pessoa p ON p.id = r.para_quem_id WHERE r.para_quem_id IS NOT NULL")
            .ToDictionary(x => x.Id, x => x.PqId));

    /// <summary>Empresa de cada regra por id (pessoa_juridica), só quando a empresa existe.
    ///   Sem a coluna <c>empresa_id</c>, vazio.</summary>
    public IReadOnlyDictionary<long, long> EmpresaDasRegras() => Timing.Run("RegraDeCategoria.EmpresaDasRegras", delegate
    {
        if (!TemEmpresa) return new Dictionary<long, long>();
        return Conn.Query<(long Id, long EmpId)>(
                "SELECT r.id, r.empresa_id FROM regra_categoria r JOIN pessoa_juridica pj ON pj.id = r.empresa_id WHERE r.empresa_id IS NOT NULL")
            .ToDictionary(x => x.Id, x => x.EmpId);
    });

    /// <summary>Lançamentos sem categoria, fora de transferência e de parcela, cuja descrição normalizada dá a
    ///   mesma chave — exceto o próprio lançamento de <paramref name="exceto"/>. Com a coluna de natureza,
    ///   só os de conta da mesma natureza (ou sem natureza conhecida).</summary>
    public IReadOnlyList<long> SemCategoriaComAChave(string chave, long? exceto = null) => Timing.Run<IReadOnlyList<long>>("RegraDeCategoria.SemCategoria", () =>
    {
        // The nature comes from the excluded entry's own account. It is null when that entry or
        // its account is missing.
        var daLinha = TemNatureza ? NaturezaDaLinha(exceto) : null;
        // A row passes when either side's nature is unknown. Without exceto, or without the
        // column, every nature passes.
        bool MesmaNatureza(string? n) => daLinha == null || n == null || n == daLinha;

        if (string.IsNullOrEmpty(chave)) return Array.Empty<long>();
        // Every uncategorized row is loaded and normalized in C#, because the key cannot be
        // computed in SQL. The cost grows with the number of uncategorized entries. Only the
        // current Normalizar is compared.
        return Conn.Query<(long Id, string Descricao, string? Natureza)>(
                "SELECT l.id, l.descricao, p.natureza FROM lancamento l LEFT JOIN conta k ON k.id = l.conta_id " +
                "LEFT JOIN pessoa p ON p.id = k.pessoa_id " +
                "WHERE l.categoria_id IS NULL AND l.transferencia_id IS NULL AND l.parcela_id IS NULL")
            .Where(l => l.Id != exceto && Normalizar(l.Descricao) == chave && MesmaNatureza(l.Natureza))
            .Select(l => l.Id)
            .ToList();
    });

    /// <summary>Natureza da conta do lançamento; nula sem lançamento.</summary>
    private string? NaturezaDaLinha(long? lancamentoId)
    {
        if (lancamentoId is not { } id) return null;
        // The account id may be null, and NaturezaDaConta then returns null without querying.
        return NaturezaDaConta(Conn, Conn.ExecuteScalar<long?>(
            "SELECT conta_id FROM lancamento WHERE id=@id", new { id }));
    }

    /// <summary>SetarCategoria em lote: a regra aprendida atualiza as linhas imediatamente.
    ///   Filtra por <c>categoria_id IS NULL</c> e fora de transferência — a regra não sobrescreve quem já
    ///   tem categoria.</summary>
    public int Aplicar(IEnumerable<long> ids, long categoriaId) => Timing.Run("RegraDeCategoria.Aplicar", () => Conn.Execute(
        "UPDATE lancamento SET categoria_id = @categoriaId WHERE id IN (SELECT value FROM json_each(@ids)) " +
        "AND categoria_id IS NULL AND transferencia_id IS NULL",
        new { categoriaId, ids = JsonSerializer.Serialize(ids.ToArray()) }));

    /// <summary>Grava a categoria no lançamento, salvo se ele faz parte de uma transferência.</summary>
    public int TrocarCategoria(long id, long categoriaId) => Timing.Run("RegraDeCategoria.TrocarCategoria", () => Conn.Execute(
        "UPDATE lancamento SET categoria_id = @categoriaId WHERE id = @id AND transferencia_id IS NULL",
        new { id, categoriaId }));
}
