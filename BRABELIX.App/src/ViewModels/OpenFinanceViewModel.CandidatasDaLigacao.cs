using Microsoft.Data.Sqlite;
using Dapper;
using BRABELIX.App.Services;

namespace BRABELIX.App.ViewModels;

public sealed partial class OpenFinanceViewModel : ViewModelBase
{
    /// <summary>Monta as candidatas da entrada em curso. Entram as contas do Open Finance
    /// do mesmo tipo e da mesma moeda que ainda não estão ligadas. Cada uma ganha pontos
    /// pelo número, a agência, a instituição e o CPF. A que se destaca vira a proposta.</summary>
    public void MontarCandidatas()
    {
        CandidatasDeLigacao.Clear();
        var alvo = _contaParaLigar is { } idAlvo
            ? _conn.QueryFirstOrDefault<(string? Nome, string? Tipo, long? PessoaId, string? Agencia)>(
                "SELECT nome, tipo, pessoa_id, agencia FROM conta WHERE id=@idAlvo", new { idAlvo })
            : default;
        // With no entry in progress, the currency defaults to BRL. It is not used in that case,
        // because the block below needs a target.
        var moedaAlvo = _contaParaLigar is { } idMoeda ? MoedaDaConta(_conn, idMoeda) : "BRL";
        if (_contaParaLigar is { } destino && alvo.Nome is not null)
        {
            var documentoAlvo = alvo.PessoaId is { } p
                ? _conn.ExecuteScalar<string>("SELECT COALESCE(cnpj, cpf) FROM pessoa WHERE id=@p", new { p })
                : null;
            var pontuadas = new List<(CandidataDeLigacaoVM Candidata, int Pontos)>();
            var vistas = new HashSet<string>();
            foreach (var conexao in Itens)
                foreach (var linha in conexao.Linhas.Where(l => l.Conta is not null && !l.Ignorada))
                {
                    var conta = linha.Conta;
                    // A card only matches a card target, and a non-card only a non-card target. A
                    // currency mismatch excludes the account before any scoring.
                    if ((alvo.Tipo == "cartao") != conta.EhCartao || !MesmaMoeda(moedaAlvo, conta.Moeda)) continue;
                    // Já ligada: a ligação se desfaz no cadastro, não aqui.
                    if (Importacao.ContaLembradaDe(ChaveDe(conexao, conta)) is not null) continue;
                    int pontos = 0;
                    // Same number is worth 4, same institution 2, and branch and holder document 1
                    // each. Example: number plus branch gives 5, which beats institution plus
                    // document at 3.
                    bool mesmoNumero = ContaComOMesmoNumero(_conn, conta) == destino;
                    if (mesmoNumero) pontos += 4;
                    // Transferencia is read as three slash-separated parts, with the branch in the
                    // middle. Any other shape yields no branch and no branch point.
                    var partes = (conta.Transferencia ?? "").Split('/', StringSplitOptions.TrimEntries);
                    var agencia = partes.Length == 3 ? partes[1] : null;
                    var agenciaAlvo = NormalizarAgencia(alvo.Agencia);
                    // A branch point is only possible when both sides have a non-empty normalized
                    // branch. A missing branch never counts against the candidate.
                    if (!string.IsNullOrEmpty(agenciaAlvo))
                    {
                        var agenciaDaConta = NormalizarAgencia(agencia);
                        if (!string.IsNullOrEmpty(agenciaDaConta) && agenciaAlvo == agenciaDaConta) pontos++;
                    }
                    bool mesmaInstituicao = DaMesmaInstituicao(alvo.Nome, conexao.Conector);
                    if (mesmaInstituicao) pontos += 2;
                    var documento = conta.Documento
                        ?? conexao.Linhas.Select(x => x.Conta?.Documento).FirstOrDefault(x => x is not null);
                    // Only an 11- or 14-digit document is compared, which fits a CPF or a CNPJ. A
                    // mismatch drops the candidate entirely, while a match adds a single point.
                    bool confereDocumento = documento is { Length: 11 or 14 } && !string.IsNullOrEmpty(documentoAlvo);
                    if (confereDocumento)
                    {
                        // CPF de outro titular: não é a mesma conta.
                        if (SoDigitos(documentoAlvo) != documento) continue;
                        pontos++;
                    }
                    // The dedupe runs after the holder check and before the institution filter. A
                    // duplicate is still dropped even when its first copy was later hidden by that
                    // filter.
                    if (!vistas.Add($"{conexao.Conector}|{conta.EhCartao}|{conta.Numero}|{conta.Nome}|{conta.Titular}")) continue;
                    // Without the same number or the same institution, a candidate only appears
                    // once the user asks to show all institutions.
                    if (!mesmoNumero && !mesmaInstituicao && !MostrarTodasAsInstituicoes) continue;

                    var motivos = new List<string>();
                    if (mesmoNumero) motivos.Add("o mesmo número da declaração");
                    // The reason text mentions a different branch, but the score never subtracts
                    // for one.
                    if (!string.IsNullOrEmpty(agencia) && NormalizarAgencia(alvo.Agencia).Length > 0)
                        motivos.Add(NormalizarAgencia(agencia) == NormalizarAgencia(alvo.Agencia)
                            ? "a mesma agência" : "outra agência (" + agencia + ")");
                    if (mesmaInstituicao) motivos.Add("a mesma instituição");
                    if (confereDocumento) motivos.Add("o CPF do titular confere");

                    var detalhe = string.Join(" · ", new string?[]
                    {
                        !string.IsNullOrEmpty(conta.Numero) ? "conta " + conta.Numero : null,
                        !string.IsNullOrEmpty(conta.Titular) ? "titular " + conta.Titular : null,
                        conta.Saldo is { } saldo ? "saldo hoje " + ValorNaMoeda(saldo, conta.Moeda) : null,
                    }.Where(x => x is not null))
                        + (motivos.Count > 0 ? " · sugerida por: " + string.Join(", ", motivos) : "");

                    var numero = conta.Numero;
                    var rotulo = conexao.Titulo + " · " + conta.Nome
                        + (!string.IsNullOrEmpty(numero)
                            ? conta.EhCartao
                                ? " · final " + (numero.Length > 4 ? numero.Substring(numero.Length - 4) : numero)
                                : " · número " + numero.Trim()
                            : "")
                        + " · " + conta.Moeda
                        + (!string.IsNullOrEmpty(conta.Titular) ? " · " + conta.Titular : "");
                    pontuadas.Add((new CandidataDeLigacaoVM(linha, rotulo) { Detalhe = detalhe }, pontos));
                }
            // Stable sort: candidates with equal points keep the order in which the connections
            // and their lines were walked.
            var ordenadas = pontuadas.OrderByDescending(x => x.Pontos).ToList();
            // Só é sugerida a que tem pontos bastantes e fica à frente das outras.
            if (ordenadas.Count > 0 && ordenadas[0].Pontos >= 2
                && (ordenadas.Count == 1 || ordenadas[1].Pontos < ordenadas[0].Pontos))
                ordenadas[0].Candidata.Sugerida = true;
            foreach (var (candidata, _) in ordenadas)
                CandidatasDeLigacao.Add(candidata);
        }
        // Without a flagged suggestion, a lone candidate still becomes the proposal. With two or
        // more unflagged ones, there is no proposal and the others are shown at once.
        _proposta = CandidatasDeLigacao.FirstOrDefault(x => x.Sugerida)
            ?? (CandidatasDeLigacao.Count == 1 ? CandidatasDeLigacao[0] : null);
        // Other candidates are listed up front only when nothing was proposed and something
        // exists.
        _mostrandoOutras = _proposta is null && CandidatasDeLigacao.Count > 0;
        AvisarDaProposta();
        OnPropertyChanged(nameof(SemCandidatas));
    }

    public CandidataDeLigacaoVM? Proposta => _proposta;
    public bool TemProposta => TemLigacaoEmCurso && _proposta is not null;
    public bool MostrandoOutras => TemLigacaoEmCurso && _mostrandoOutras && Outras.Count > 0;
    /// <summary>
    /// A new list is built on every read, so bindings see a fresh collection after each
    /// notification.
    /// </summary>
    public IReadOnlyList<CandidataDeLigacaoVM> Outras => [.. CandidatasDeLigacao.Where(x => x != _proposta)];
    public bool MostrarTodasAsInstituicoes { get; private set; }
    /// <summary>
    /// The show-all option is offered only when the narrow search found nothing and it has not been
    /// opened yet.
    /// </summary>
    public bool PodeMostrarTodas => TemLigacaoEmCurso
        && !MostrarTodasAsInstituicoes && CandidatasDeLigacao.Count == 0;

    private void AvisarDaProposta()
    {
        foreach (var p in new[] { nameof(Proposta), nameof(TemProposta), nameof(MostrandoOutras),
                                  nameof(Outras), nameof(PodeMostrarTodas),
                                  nameof(ResumoDaDeclaracao), nameof(PerguntaDaProposta) })
            OnPropertyChanged(p);
    }

    /// <summary>O que a declaração diz da conta: o nome, a agência, o número, a instituição
    /// e o saldo declarado.</summary>
    public string ResumoDaDeclaracao
    {
        get
        {
            if (_contaParaLigar is not { } id) return "";
            var declarada = _conn.QueryFirstOrDefault<(string? Nome, string? Agencia,
                string? Numero, string? Banco)>(
                "SELECT c.nome, c.agencia, c.numero, p.nome FROM conta c "
                + "LEFT JOIN pessoa p ON p.id = c.pessoa_id WHERE c.id=@id", new { id });
            decimal? saldo = null;
            // The declared balance is the sum of the dirpf postings for this account. Values that
            // do not parse under the invariant culture are skipped, and with none parsed the
            // balance stays null and is left out.
            foreach (var v in _conn.Query<string>("""
                SELECT l.valor FROM lancamento l JOIN origem_import o ON o.id = l.origem_id
                WHERE l.conta_id=@id AND o.tipo='dirpf'
                """, new { id }))
                if (decimal.TryParse(v, System.Globalization.NumberStyles.Number,
                        System.Globalization.CultureInfo.InvariantCulture, out var n))
                    saldo = saldo.GetValueOrDefault() + n;
            return string.Join(" · ", new string?[]
            {
                declarada.Nome,
                !string.IsNullOrEmpty(declarada.Agencia) ? "agência " + declarada.Agencia : null,
                !string.IsNullOrEmpty(declarada.Numero) ? "conta " + declarada.Numero : null,
                !string.IsNullOrEmpty(declarada.Banco) ? "de " + declarada.Banco : null,
                saldo is { } s ? "saldo na declaração " + Reais(s) : null,
            }.Where(x => x is not null));
        }
    }
    /// <summary>A pergunta da proposta.</summary>
    public string PerguntaDaProposta => _proposta is null
        ? ""
        : "É a mesma conta? Se for, ela passa a receber o Open Finance e os lançamentos "
          + "entram desde o dia seguinte à declaração (ou desde a data escolhida em "
          + "«Trazer as movimentações a partir de»). Se não for, clique em «Não é esta».";

    /// <summary>«Não é esta»: a proposta sai, e então — e só então — as outras
    /// candidatas aparecem.</summary>
    public CommunityToolkit.Mvvm.Input.RelayCommand NaoEEstaCommand
        => _cmdNaoEEsta ??= new(() =>
        { _proposta = null; _mostrandoOutras = true; AvisarDaProposta(); OnPropertyChanged(nameof(SemCandidatas)); });
    /// <summary>Mostrar a comparação de uma candidata: ela passa a ser a proposta.</summary>
    public CommunityToolkit.Mvvm.Input.RelayCommand<CandidataDeLigacaoVM?> CompararCommand
        => _cmdComparar ??= new(c => { if (c is null) return; _proposta = c; _mostrandoOutras = false; AvisarDaProposta(); });
    /// <summary>Abrir todo o leque, com as contas de todas as instituições.</summary>
    public CommunityToolkit.Mvvm.Input.RelayCommand MostrarTodasCommand => _cmdMostrarTodas ??= new(() =>
    { MostrarTodasAsInstituicoes = true; MontarCandidatas(); OnPropertyChanged(nameof(MostrarTodasAsInstituicoes)); });

    public string RotuloDesfazerUltimaLigacao => _ultimaLigacao is { } u
        ? "Desfazer a ligação de «" + u.DaConta + "»" : "";

    public CommunityToolkit.Mvvm.Input.RelayCommand DesfazerUltimaLigacaoCommand
        => _cmdDesfazerUltima ??= new(() =>
    {
        // Only the most recent link can be undone, and it is cleared once undone, so a second
        // click does nothing.
        if (_ultimaLigacao is not { } u) return;
        try { ExigirEscrita(); }
        catch (Exception ex) { VozDaLigacao = MensagemDeErroDaBase.Para(ex, "gravação"); return; }
        // Só a origem do Open Finance desta conta que começou depois da ligação: uma
        // origem anterior (da planilha ou da declaração) não se apaga por causa de
        // uma ligação errada.
        var emIntervalo = _conn.QueryFirstOrDefault<long?>("""
            SELECT o.id FROM origem_import o JOIN lancamento l ON l.origem_id = o.id
            WHERE o.tipo='open-finance' AND l.conta_id=@c
            GROUP BY o.id HAVING MIN(l.id) > @m ORDER BY o.id DESC LIMIT 1
            """, new { c = u.Conta, m = u.Max });
        if (emIntervalo is { } orig)
        {
            DesfazerOrigem(orig, u.DaConta);
            // Some postings of that origin survived the removal, so the link stays and nothing
            // else is undone.
            if (_conn.ExecuteScalar<long>("SELECT count(*) FROM lancamento WHERE origem_id=@o", new { o = orig }) > 0)
            { VozDaLigacao = "A ligação de «" + u.DaConta + "» continua: " + AvisoDoFim; return; }
        }
        var aviso = AvisoDoFim;
        // Os lançamentos sem origem que entraram depois da ligação, ainda em outras
        // despesas e não conciliados, também saem.
        _conn.Execute("""
            DELETE FROM lancamento WHERE conta_id=@c AND id > @m AND origem_id IS NULL
              AND categoria_id = (SELECT id FROM categoria WHERE codigo=@k)
              AND COALESCE(conciliado,0)=0
            """, new { c = u.Conta, m = u.Max, k = "V2-11-05-02" });
        _conn.Execute("DELETE FROM mapeamento_import WHERE chave_origem=@c", new { c = u.Chave });
        Importacao.CarregarContasDoApp();
        _ultimaLigacao = null;
        OnPropertyChanged(nameof(PodeDesfazerUltimaLigacao));
        OnPropertyChanged(nameof(RotuloDesfazerUltimaLigacao));
        // A entrada desfeita volta ao começo da fila, seguida da que estava na tela.
        if (_contaParaLigar is { } cur) _filaDeLigacao.Insert(0, cur);
        _filaDeLigacao.Insert(0, u.Conta);
        // The total only grows, so progress counting never shows fewer items than remain.
        if (_totalDaFila < _filaDeLigacao.Count) _totalDaFila = _filaDeLigacao.Count;
        ProximaDaFila();
        VozDaLigacao = $"A ligação de «{u.DaConta}» foi desfeita. {aviso} Escolha de novo."
            .Replace("  ", " ").Trim();
        ReavaliarPainel();
    });

    public CommunityToolkit.Mvvm.Input.AsyncRelayCommand<CandidataDeLigacaoVM?> LigarCandidataCommand
        => _cmdLigarCandidata ??= new(async cand =>
    {
        if (cand is null || _contaParaLigar is not { } destino) return;
        var conta = cand.Linha.Conta;
        if (conta is null) return;
        try { ExigirEscrita(); }
        catch (Exception ex) { VozDaLigacao = MensagemDeErroDaBase.Para(ex, "gravação"); return; }
        if (RecusaDeMoeda(_conn, destino, conta) is { } moeda) { VozDaLigacao = moeda; return; }
        // The flag stays up for the whole link and is cleared in finally on every path, including
        // early returns.
        LigandoAgora = true;
        try
        {
        var conector = cand.Linha.Conexao;
        var nome = ContaParaLigarNome!;
        // The mapping is written before the history fetch. If the fetch fails, the account stays
        // linked, and the message below says so.
        new BRABELIX.Data.Repositories.MapeamentoImportRepository(_conn).Definir(ChaveDe(conector, conta), destino);
        Pausar(ChaveDe(conector, conta), false);
        // A lista de contas do importador se atualiza na hora, antes do histórico chegar.
        Importacao.CarregarContasDoApp();
        // O histórico vem só para a conta recém-ligada.
        _soContaId = conta.Id;
        // Every posting inserted by the fetch gets an id above this value, and undo uses it to
        // tell new postings from old ones.
        long maxAntes = _conn.ExecuteScalar<long?>("SELECT max(id) FROM lancamento") ?? 0;
        VozDaLigacao = $"Trazendo o histórico de «{cand.Rotulo}» para «{nome}». "
            + "Pode levar alguns minutos; os botões voltam quando terminar.";
        try { await TrazerTudoAsync(conector); }
        catch (Exception ex)
        {
            VozDaLigacao = $"«{nome}» ficou ligada a «{cand.Rotulo}», mas o histórico não "
                + $"veio agora: {MensagemDeErroDaBase.Para(ex, "gravação")} Use «Trazer novidades» depois.";
            ProximaDaFila();
            ReavaliarPainel();
            return;
        }
        finally { _soContaId = null; }
        // Undo is offered only after a successful fetch. A failed fetch leaves no undo record.
        _ultimaLigacao = (destino, ChaveDe(conector, conta), nome, maxAntes);
        OnPropertyChanged(nameof(PodeDesfazerUltimaLigacao));
        OnPropertyChanged(nameof(RotuloDesfazerUltimaLigacao));
        VozDaLigacao = $"«{nome}» ligada a «{cand.Rotulo}». {AvisoDoFim}".Trim();
        ProximaDaFila();
        ReavaliarPainel();
        }
        finally { LigandoAgora = false; }
    });

    // O histórico em curso na página: os botões de ligar e desligar param até ele terminar.
    public bool LigandoAgora
    {
        get => _ligandoAgora;
        // The dependent properties are notified only when the value actually changes.
        private set { if (SetProperty(ref _ligandoAgora, value)) { OnPropertyChanged(nameof(PodeMexerNaLigacao)); OnPropertyChanged(nameof(PodeDesfazerAgora)); } }
    }
    public bool PodeMexerNaLigacao => !_ligandoAgora;

    public bool PodeDesfazerAgora => PodeEscreverAgora && !_ligandoAgora;

    public CommunityToolkit.Mvvm.Input.RelayCommand PularLigacaoCommand => _cmdPularLigacao ??= new(() =>
    {
        VozDaLigacao = "«" + ContaParaLigarNome + "» ficou sem ligação: ligue depois pelo cadastro de contas.";
        ProximaDaFila();
    });
    public CommunityToolkit.Mvvm.Input.RelayCommand EncerrarLigacaoCommand => _cmdEncerrarLigacao ??= new(() =>
    {
        _filaDeLigacao.Clear();
        ProximaDaFila();
        VozDaLigacao = "";
    });

    /// <summary>O nome da instituição da entrada que está sendo ligada (ou, sem ela, o nome da conta).</summary>
    public string InstituicaoDaContaParaLigar
        => _contaParaLigar is { } id
            ? _conn.ExecuteScalar<string>(
                "SELECT COALESCE(NULLIF(trim(instituicao),''), nome) FROM conta WHERE id=@id",
                new { id }) ?? ""
            : "";

    /// <summary>O aviso de que a instituição ainda não está conectada e de que a entrada
    /// é ligada sozinha quando a conexão chegar.</summary>
    public string FraseSemCandidatas => _contaParaLigar is { } id
        ? $"«{InstituicaoDaContaParaLigar}» ainda não está conectada pelo Open Finance. "
          + "Autorize a instituição: quando a conexão chegar, "
          + "«" + ContaParaLigarNome + "»" + BRABELIX.App.Services.EntradaDaConta.DeQuemTexto(_conn, id)
          + " é ligada sozinha, sem perguntar de novo."
        : "";

    /// <summary>O rótulo do botão «Autorizar e ligar».</summary>
    public string RotuloAutorizarParaLigar
        => _contaParaLigar is not null
            ? $"Autorizar «{InstituicaoDaContaParaLigar}» e ligar «{ContaParaLigarNome}»"
            : "";

    /// <summary>«Autorizar e ligar»: a entrada passa a vir do Open Finance, a fila de
    /// ligação se encerra e a instituição é conectada — ou, sem o consentimento aceito,
    /// o usuário é avisado de como aceitá-lo.</summary>
    public CommunityToolkit.Mvvm.Input.AsyncRelayCommand AutorizarParaLigarCommand
        => _cmdAutorizarParaLigar ??= new(AutorizarParaLigarAsync);
    public async Task AutorizarParaLigarAsync()
    {
        if (_contaParaLigar is not { } conta) return;
        try { ExigirEscrita(); }
        catch (Exception ex) { VozDaLigacao = MensagemDeErroDaBase.Para(ex, "gravação"); return; }
        var nome = ContaParaLigarNome!;
        var instituicao = InstituicaoDaContaParaLigar;
        // The entry source is written only when it differs, which avoids a redundant write.
        if (BRABELIX.App.Services.EntradaDaConta.Ler(_conn, conta) != "of")
            BRABELIX.App.Services.EntradaDaConta.Gravar(_conn, conta, "of", null);
        _filaDeLigacao.Clear();
        ProximaDaFila();
        VozDaLigacao = "";
        // The queue is already closed and the source set before the consent check. Without
        // consent, the entry stays marked for Open Finance and links when the connection arrives.
        if (PrecisaAceitarConsentimento && !AceitouConsentimento)
        {
            Resultado = $"Para autorizar «{instituicao}», marque «Li e aceito» no consentimento "
                + $"e clique em «Conectar instituição». Quando a conexão chegar, «{nome}» é ligada sozinha.";
            return;
        }
        await ConectarAsync();
    }

    /// <summary>Desliga a conta do Open Finance: saem os mapeamentos, a data de início, o
    /// histórico pedido e a marca d'água; os lançamentos já importados ficam.</summary>
    public static int DesligarDoOpenFinance(SqliteConnection conn, long contaId)
    {
        var ofs = conn.Query<string>("SELECT chave_origem FROM mapeamento_import WHERE conta_id=@contaId AND chave_origem LIKE 'of:%'", new { contaId }).ToList();
        // With no of: mapping, nothing is touched, including the preferences and the watermark.
        if (ofs.Count == 0) return 0;
        // The mappings, both preferences and the watermark are removed together or not at all.
        // Imported postings are left in place.
        using var tx = conn.BeginTransaction();
        conn.Execute("DELETE FROM mapeamento_import WHERE conta_id=@contaId AND chave_origem LIKE 'of:%'", new { contaId }, tx);
        conn.Execute("DELETE FROM preferencia WHERE chave=@k", new { k = "of.inicio." + contaId.ToString() }, tx);
        conn.Execute("DELETE FROM preferencia WHERE chave=@k", new { k = ChaveDoHistoricoPedido(contaId) }, tx);
        conn.Execute("DELETE FROM of_marca_dagua WHERE conta_id=@contaId", new { contaId }, tx);
        tx.Commit();
        // The return value counts the removed mappings, not the affected rows.
        return ofs.Count;
    }

    /// <summary>As contas ativas (corrente, poupança, cartão) com lançamentos da
    /// declaração e nenhum mapeamento do Open Finance.</summary>
    public static IReadOnlyList<long> ContasDaDeclaracaoSemLigacao(SqliteConnection conn)
    {
        // A database error gives an empty list, so the caller sees no pending accounts instead of
        // an exception.
        try
        {
            return conn.Query<long>("""
                SELECT DISTINCT c.id FROM conta c
                JOIN lancamento l ON l.conta_id = c.id JOIN origem_import o ON o.id = l.origem_id
                WHERE o.tipo='dirpf' AND c.ativa=1 AND c.arquivada_em IS NULL
                  AND c.tipo IN ('corrente','poupanca','cartao')
                  AND c.id NOT IN (SELECT conta_id FROM mapeamento_import
                                   WHERE chave_origem LIKE 'of:%')
                ORDER BY c.nome
                """).ToList();
        }
        catch (SqliteException) { return []; }
    }
}
