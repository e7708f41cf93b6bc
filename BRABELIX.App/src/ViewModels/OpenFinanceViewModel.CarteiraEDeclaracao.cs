using CommunityToolkit.Mvvm.Input;
using Dapper;
using BRABELIX.App.Services;
using BRABELIX.Data.Domain;
using BRABELIX.Data.Infra;
using BRABELIX.Data.Repositories;
using Microsoft.Data.Sqlite;

namespace BRABELIX.App.ViewModels;

public sealed partial class OpenFinanceViewModel : ViewModelBase
{
    // ───────────────────── importação de movimentos ─────────────────────

    public RelayCommand CancelarImportacaoCommand => _cmdCancelarImportacaoCommand ??= new RelayCommand(() =>
    {
        // The stop flag is raised only while a pass is running, so it can't linger into the next
        // pass. The token is cancelled either way, which also stops any pending asynchronous read.
        if (_passadaEmCurso) { _pararPedido = true; }
        _cts?.Cancel();
    });

    public RelayCommand ConfirmarImportacaoCommand => _cmdConfirmarImportacaoCommand ??= new RelayCommand(() =>
    {
        try { ExigirEscrita(); }
        catch (Exception e) { Resultado = MensagemDeErroDaBase.Para(e, "gravação"); return; }
        // Everything captured here must be read before ConfirmarCommand runs, because confirming
        // re-triggers the preview and replaces the items, the duplicate count and the report.
        Importacao.Guarda = Guarda;
        // Datas PRÉ-gravação: sobrevivem ao re-disparo do preview e alimentam o aviso de fim.
        var datasNovas = Importacao.Itens.Where(i => i.Incluir)
            .Select(i => i.Item.Transacao.DataIso).OrderBy(d => d, StringComparer.Ordinal).ToList();
        // The duplicate count is taken before confirming so the end notice can still report how
        // many items were already in the file after the preview has been refreshed.
        var dupPre = Importacao.Duplicatas;
        // Holding the previous report lets the check below tell a report produced by this
        // confirmation from one left over by an earlier run.
        var antesRel = Importacao.UltimoRelatorio;
        // Trava do destino: a moeda da conta deve obedecer o banco. Nada gravou ainda — o erro só avisa.
        var destinoId = Importacao.ContaParaMapear > 0 ? (long?)Importacao.ContaParaMapear
            : Importacao.ContaMapeada;
        var contaItau = LinhaEmDetalhe?.Conta;
        if (destinoId.HasValue && contaItau is not null)
        {
            // The currency check runs before ConfirmarCommand, so a refusal leaves nothing written
            // and only shows the message.
            var recusa = RecusaDeMoeda(_conn, destinoId.Value, contaItau);
            if (recusa is not null) { Resultado = recusa; return; }
        }
        // The preview mark is taken and cleared before confirming, so it is used at most once,
        // even when the confirmation records nothing.
        var marca = _marcaDaPrevia;
        _marcaDaPrevia = null;
        Importacao.ConfirmarCommand.Execute(null);
        Resultado = Importacao.ResultadoImport ?? "";
        var rel = Importacao.UltimoRelatorio;
        // A new report object means this confirmation produced one. The same object, or null,
        // means nothing was recorded, and the notices, the undo state and the mark are left
        // untouched.
        if (rel is not null && !ReferenceEquals(rel, antesRel))
        {
            var conta = Importacao.ContaEscolhida?.Nome
                ?? (Importacao.ContaMapeada is { } cm ? _conn.ExecuteScalar<string>(
                       "SELECT nome FROM conta WHERE id=@cm", new { cm }) : null) ?? "a conta";
            // The dates are ISO yyyy-MM-dd strings, so the ordinal sort is also a chronological
            // sort. The first and last entries are therefore the range of the period, and the
            // Count guard covers the case where nothing was included.
            var periodo = datasNovas.Count > 0
                ? $" ({Br(datasNovas[0])} a {Br(datasNovas[^1])})" : "";
            AvisoDoFim = rel.Gravados > 0
                ? $"{BRABELIX.App.Services.Plural.De(rel.Gravados, "lançamento", "lançamentos")} " +
                  $"entraram em «{conta}»{periodo}" +
                  $"{(rel.Categorizados > 0 ? $" · {rel.Categorizados} já com categoria" : "")}" +
                  $"{(dupPre > 0 ? $" · {dupPre} já estavam no arquivo" : "")}" +
                  $"{(rel.ParesAdotados > 0 ? " · " + BRABELIX.App.Services.Plural.De(rel.ParesAdotados, "transferência unida", "transferências unidas") : "")}."
                : $"Nenhum lançamento novo para «{conta}»" +
                  $"{(dupPre > 0 ? $": os {dupPre} já estavam no arquivo." : ".")}";
            // Desfazer POR IMPORTAÇÃO: guarda a origem que acabou de gravar, com o destino.
            _origemParaDesfazer = rel.OrigemId;
            // The undo is scoped to a single import: it keeps the origin that was just recorded
            // and the name of its destination.
            _destinoDoDesfazer = conta;
            if (destinoId is { } did) TratarGravacao(conta, did, rel);
            Resultado = ""; Progresso = "";
            // Pending items are registered only when something was actually recorded and there is
            // a destination account.
            if (rel.Gravados > 0 && destinoId is { } pend) RegistrarPendentes(pend);
            // A marca prévia: lembra na conta.
            if (marca is { } m && destinoId is { } d) GravarMarca(m.ConectorId, d, m.CaixinhaIds);
            // The preview is cleared only after the notices have been built, because they use data
            // captured from it.
            Importacao.LimparPrevia();
            NotificarPrevia();
            OnPropertyChanged(nameof(PodeDesfazer)); OnPropertyChanged(nameof(PodeDesfazerDaConta));
            OnPropertyChanged(nameof(UltimaDaContaTexto));
            if (ContaSelecionada is { } csel) AtualizarSituacao(csel);
            ReavaliarPainel();
        }
    });

    /// <summary>yyyy-MM-dd → dd/MM/yyyy (texto humano do aviso de fim).</summary>
    private static string Br(string iso) =>
        DateTime.TryParseExact(iso, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture,
                               System.Globalization.DateTimeStyles.None, out var d)
            ? d.ToString("dd/MM/yyyy", System.Globalization.CultureInfo.InvariantCulture) : iso;

    // ───────────────────────── carteira de investimentos ─────────────────────────

    public RelayCommand IrParaLicencaCommand => _cmdIrParaLicencaCommand ??= new RelayCommand(() => IrParaLicenca?.Invoke());

    /// <summary>O aviso grande do topo do painel de posição.</summary>
    public string? AvisoDaCarteira { get => _avisoDaCarteira; private set => SetProperty(ref _avisoDaCarteira, value); }

    /// <summary>Cabeçalho da prévia de movimentos: demanda ("Escolha o investimento na lista.") ou resultado.</summary>
    public string? TituloDosMovimentos { get => _tituloDosMovimentos; private set => SetProperty(ref _tituloDosMovimentos, value); }

    /// <summary>
    /// The service is created on first use with the _hojeIso in effect at that moment, and that
    /// same instance is reused afterwards.
    /// </summary>
    private Services.CarteiraDoOpenFinance Carteira => _carteira ??= new Services.CarteiraDoOpenFinance(_conn, _hojeIso);

    public bool LendoCarteira { get => _lendoCarteira; private set { if (SetProperty(ref _lendoCarteira, value)) NotificarLeitura(); } }
    public bool TemMovimentos => Movimentos.Count > 0;

    /// <summary>Confere um investimento e desenha o estado no próprio item. A Conferencia do service é o único veredito — a UI só pinta.</summary>
    private void Conferir(InvestimentoOfVM inv) => Conferir(inv, null);
    /// <summary>
    /// Without a connection, only the JSON is checked. With one, the check also takes the connector
    /// and the owner, which is what lets it find candidates in the declaration.
    /// </summary>
    private void Conferir(InvestimentoOfVM inv, ConexaoOfVM? conexao)
    {
        try
        {
            var conf = conexao is null
                ? Carteira.ConferirInvestimento(inv.Json)
                : Carteira.ConferirInvestimento(inv.Json, conexao.Conector, PessoaDaConexao(conexao));
            inv.Situacao = conf.Situacao;
            inv.PodeRegistrar = conf.PodeRegistrar;
            inv.PodeAtualizar = conf.PodeAtualizar;
            inv.PedeMovimentos = conf.PedeMovimentos;
            inv.AlvoId = conf.AlvoId;
            inv.CandidataDec = conf.CandidataDec;
            // Com a conexão, as variantes da declaração para o título, no conector dela.
            if (conexao is not null)
                inv.DeclaracoesPossiveis = Carteira.DeclaracoesDoTitulo(inv.Json, conexao.Conector, PessoaDaConexao(conexao));
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            // On failure every action flag is reset and the target is cleared, so the item never
            // keeps a button from an earlier verdict.
            inv.Situacao = "não deu para conferir: " + MensagemDeErroDaBase.Para(e, "gravação");
            inv.PodeRegistrar = inv.PodeAtualizar = inv.PedeMovimentos = false; inv.AlvoId = null;
        }
    }

    private void Conferir(EmprestimoOfVM emp)
    {
        try
        {
            // The second argument is true only when the screen is not blocked. It tells the
            // service whether creating anything may be offered.
            var conf = Carteira.ConferirEmprestimo(emp.Json, !Barrado(out _));
            emp.Situacao = conf.Situacao;
            emp.PodeCriar = conf.PodeCriar;
            emp.PodeAceitar = conf.PodeAceitar;
            emp.PedeTaxa = conf.PedeTaxa;
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            emp.Situacao = "não deu para conferir: " + MensagemDeErroDaBase.Para(e, "gravação");
            emp.PodeCriar = emp.PodeAceitar = false;
        }
    }

    public Services.SelecaoDePessoa? Selecao { get; init; }

    /// <summary>Dono da conexão — na ordem: pessoa da conta ligada → pessoa escolhida na lateral → a única pessoa ativa.</summary>
    public long? PessoaDaConexao(ConexaoOfVM? item)
    {
        // Resolution order: the person of the first linked account that has one, then the person
        // chosen in the side panel, then the only active person. Null means none of these applies.
        if (item is not null)
        {
            foreach (var lc in item.Secoes.SelectMany(s => s.Linhas).Where(l => l.Conta is not null))
            {
                var ligada = Importacao.ContaLembradaDe(ChaveDe(item, lc.Conta!));
                if (ligada is { } lig && _conn.QuerySingleOrDefault<long?>(
                        "SELECT pessoa_id FROM conta WHERE id=@id", new { id = lig }) is { } pa)
                    return pa;
            }
        }
        // With no linked account, the result depends on the side-panel selection, or on there
        // being exactly one active person.
        return Selecao?.Id ?? UnicaPessoa();
    }

    /// <summary>A pessoa de uma conta do BRABELIX ligada a uma conta desta conexão. Ignora
    /// a pessoa escolhida de propósito: é o acervo dizendo de quem é a posição.</summary>
    private long? PessoaPelaContaLigada(ConexaoOfVM item)
    {
        foreach (var lc in item.Secoes.SelectMany(s => s.Linhas).Where(l => l.Conta is not null))
        {
            var ligada = Importacao.ContaLembradaDe(ChaveDe(item, lc.Conta!));
            if (ligada is { } lig && _conn.QuerySingleOrDefault<long?>(
                    "SELECT pessoa_id FROM conta WHERE id=@id", new { id = lig }) is { } pa)
                return pa;
        }
        return null;
    }

    /// <summary>A única pessoa ATIVA do usuário, sem escolher: com uma só, todo gesto entra na
    /// pessoa dela — não há a quem ir perguntar. Com mais de uma (ou nenhuma) fica null.</summary>
    private long? UnicaPessoa()
    {
        var ids = _conn.Query<long>("SELECT id FROM pessoa WHERE estado_ciclo='ativa'").ToList();
        // Exactly one active person counts. Zero, or two or more, returns null.
        return ids.Count == 1 ? ids[0] : null;
    }

    /// <summary>Há pessoa ativa?</summary>
    private bool HaPessoas() => _conn.ExecuteScalar<long>(
        "SELECT count(*) FROM pessoa WHERE estado_ciclo='ativa'") > 0;

    /// <summary>A conta do BRABELIX que carrega as aplicações desta conexão, numa moeda: casa pelo nome
    /// que a app dá à conta nova ou por uma conta na instituição na mesma moeda; senão cria.</summary>
    public long? ContaDasAplicacoes(ConexaoOfVM? item) => ContaDasAplicacoes(item, "BRL");
    /// <summary>
    /// Returns null when there is no owner. A null currency is normalised first, and stored
    /// accounts without a currency count as BRL.
    /// </summary>
    public long? ContaDasAplicacoes(ConexaoOfVM? item, string? moeda)
    {
        if (PessoaDaConexao(item) is not { } p) return null;
        var conector = item?.Conector ?? ConectorDoGesto;
        var mda = MoedaNormal(moeda);
        var nomeDaconta = NomeDaContaDeAplicacoes(conector, mda);
        // The lookup considers only active, non-archived investment accounts of that owner in that
        // currency. It matches either the name the app gives new accounts or the institution, and
        // ORDER BY id picks the oldest when several match.
        long? jaAchada = _conn.QuerySingleOrDefault<long?>(
            "SELECT id FROM conta WHERE tipo='investimento' AND pessoa_id=@p AND ativa=1 AND arquivada_em IS NULL " +
            "AND upper(COALESCE(moeda,'BRL'))=@m AND (nome=@nome OR instituicao=@inst) ORDER BY id LIMIT 1",
            new { p, nome = nomeDaconta, inst = conector, m = mda });
        if (jaAchada is { } aj) return aj;
        // When the screen is blocked, nothing is created: the caller gets null instead of a new
        // account.
        if (Barrado(out _)) return null;   // desligada: nada nasce sem comando
        return new ContaRepository(_conn).Inserir(
            Conta.Nova(nomeDaconta, "investimento", mda, conector), p).Id;
    }

    private static string NomeDaConta(SqliteConnection c, long id) =>
        c.QuerySingleOrDefault<string>("SELECT nome FROM conta WHERE id=@id", new { id }) ?? "conta";

    public void DesfazerRegistro(InvestimentoOfVM? inv)
    {
        if (inv is null) return;
        try { ExigirEscrita(); } catch (Exception e) { AvisoDaCarteira = MensagemDeErroDaBase.Para(e, "gravação"); return; }
        try { AvisoDaCarteira = Carteira.DesfazerRegistro(inv.Json); Conferir(inv); }
        catch (Exception e) when (e is not OutOfMemoryException)
        { AvisoDaCarteira = "Não deu para desfazer: " + MensagemDeErroDaBase.Para(e, "gravação"); }
    }

    /// <summary>
    /// A line that still has PodeRegistrar after its attempt has failed. The loop stops there and
    /// shows that line's message, and the lines before it stay registered.
    /// </summary>
    public RelayCommand<SecaoDoPainelVM> RegistrarTodasCommand => _cmdRegistrarTodas ??= new RelayCommand<SecaoDoPainelVM>(secao =>
    {
        if (secao is null) return;
        // The list is copied with ToList because each registration re-checks its investment and
        // changes the flags this filter reads.
        var atuais = secao.Linhas.Where(l => l.Investimento is { PodeRegistrar: true }
                                             && l.Acao == AcaoRegistrar && !l.Ignorada).ToList();
        int feitas = 0;
        string? parou = null;
        foreach (var lin in atuais)
        {
            // _conexaoDoGesto makes PessoaDaConexao and ConectorDoGesto use this line's
            // connection. It is reset after the loop so later single actions fall back to
            // ItemSelecionado.
            _conexaoDoGesto = lin.Conexao; RegistrarAplicacao(lin.Investimento!);
            if (lin.Investimento!.PodeRegistrar) { parou = AvisoDaCarteira; break; }
            feitas++;
        }
        _conexaoDoGesto = null;
        ReavaliarPainel();
        AvisoDaCarteira = BRABELIX.App.Services.Plural.De(feitas, "aplicação registrada", "aplicações registradas") +
                          " de uma vez." + (parou is null ? "" : " Parou: " + parou);
    });

    /// <summary>Liga de uma vez todas as aplicações da seção que têm candidata da declaração:
    /// o usuário não caça aplicação por aplicação.</summary>
    public RelayCommand<SecaoDoPainelVM> LigarTodosADeclaracaoCommand => _cmdLigarTodosADeclaracao
        ??= new RelayCommand<SecaoDoPainelVM>(secao =>
    {
        if (secao is null) return;
        try { ExigirEscrita(); } catch (Exception e)
        { AvisoDaCarteira = MensagemDeErroDaBase.Para(e, "gravação"); return; }
        var atuais = secao.Linhas.Where(l => l.Investimento is { CandidataDec: not null }
                                             && l.Acao == AcaoLigarADeclaracao && !l.Ignorada).ToList();
        int feitas = 0;
        string? parou = null;
        foreach (var lin in atuais)
        {
            LigarADeclaracao(lin.Investimento!, lin.Conexao);
            // A candidate that is still present after the call means the link failed. The loop
            // stops there, and the links made before it are kept.
            if (lin.Investimento!.CandidataDec is not null) { parou = AvisoDaCarteira; break; }
            feitas++;
        }
        ReavaliarPainel();
        AvisoDaCarteira = BRABELIX.App.Services.Plural.De(feitas, "título ligado", "títulos ligados") +
            " à aplicação da declaração de uma vez: a posição de hoje é a soma deles, sem aplicação nova." +
            (parou is null ? "" : " Parou: " + parou);
    });

    /// <summary>Caixinha do registro CRIADO pelo botão (opcional).</summary>
    public string CaixinhaDoRegistro { get => _caixinhaDoRegistro; set => SetProperty(ref _caixinhaDoRegistro, value ?? ""); }
    public IReadOnlyList<string> NomesDeCaixinha
    {
        get
        {
            // Try/catch aqui é blindagem: a lista de caixinhas não derruba a tela.
            try { return new CaixinhasDoUsuario(_conn, _hojeIso).Listar().Select(x => x.Item2).ToList(); }
            catch (Exception) { return Array.Empty<string>(); }
        }
    }

    public void RegistrarAplicacao(InvestimentoOfVM? inv) => RegistrarAplicacao(inv, null);
    public void RegistrarAplicacao(InvestimentoOfVM? inv, string? moeda)
    {
        if (inv is null) return;
        try { ExigirEscrita(); } catch (Exception e) { AvisoDaCarteira = MensagemDeErroDaBase.Para(e, "gravação"); return; }
        try
        {
            // Resolvida POR GESTO (a conexão da linha — _conexaoDoGesto): sem pessoa havendo
            // pessoas ativas, o registro espera a escolha.
            long? pessoa = PessoaDaConexao(_conexaoDoGesto ?? ItemSelecionado);
            // When active people exist but none can be resolved, nothing is written and the user
            // is asked to choose. When there are no people at all, registration goes on without an
            // account.
            if (pessoa is null && HaPessoas())
            { AvisoDaCarteira = VozSemPessoa; return; }
            long? conta = ContaDasAplicacoes(_conexaoDoGesto ?? ItemSelecionado, moeda ?? inv.Moeda);
            // The box is created before registering, linked to the account (which may be null),
            // and only when a name was typed.
            long? caixinha = !string.IsNullOrWhiteSpace(CaixinhaDoRegistro)
                ? new SaldoEItensDaCaixinha(_conn, _hojeIso).Criar(CaixinhaDoRegistro, conta)
                : null;
            var msg = Carteira.RegistrarAplicacao(inv.Json, ConectorDoGesto, conta, caixinha);
            AvisoDaCarteira = msg + (conta is { } cd
                ? $" Na conta «{NomeDaConta(_conn, cd)}» — ela aparece na lateral, em APLICAÇÕES."
                : " Sem pessoa: ligue uma conta desta conexão a uma conta do BRABELIX (ou selecione a pessoa na lateral) e registre de novo para a aplicação ter dono.");
            Conferir(inv);
            OnPropertyChanged(nameof(NomesDeCaixinha));
            // Os movimentos do investimento aberto recarregam depois do registro.
            if (ReferenceEquals(InvestimentoSelecionado, inv))
                UltimaCarga = LerMovimentosAsync(inv);
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        { AvisoDaCarteira = "Não deu para registrar: " + MensagemDeErroDaBase.Para(e, "gravação"); }
    }

    /// <summary>Cria a EMPRESA que a instituição declara como titular da conta — com o CNPJ
    /// dela — e escolhe como titular das contas dela.</summary>
    public RelayCommand<ContaEncontradaVM?> CriarEmpresaDaContaCommand => _cmdCriarEmpresa
        ??= new RelayCommand<ContaEncontradaVM?>(enc =>
    {
        var cnpj = enc?.CnpjSemEmpresa;
        // Only a CNPJ of exactly 14 characters is accepted. Anything else does nothing, with no
        // message.
        if (cnpj is null || cnpj.Length != 14) return;
        var item = Itens.FirstOrDefault(i => i.ContasEncontradas.Contains(enc));
        if (item is null) return;
        try { ExigirEscrita(); }
        catch (Exception e) { item.VozDasEncontradas = MensagemDeErroDaBase.Para(e, "gravação"); return; }
        var nome = string.IsNullOrWhiteSpace(enc!.NomeDaEmpresa) ? "Empresa " + cnpj : enc.NomeDaEmpresa.Trim();
        try
        {
            // Nome já usado em Pessoas: a nova leva o CNPJ atrás.
            if (_conn.ExecuteScalar<long>(
                    "SELECT count(*) FROM pessoa WHERE lower(nome)=lower(@nome)",
                    new { nome }) > 0)
                nome = $"{nome} (CNPJ {cnpj})";
            var novo = new PessoaRepository(_conn).Inserir(Pessoa.NovaJuridica(nome, cnpj));
            var novaEnc = new PessoaEncontrada(novo.Id, nome);
            // A nova vira a escolha de TODOS os achados da mesma empresa.
            foreach (var outra in item.ContasEncontradas.Where(x => x.CnpjSemEmpresa == cnpj).ToList())
                outra.EmpresaCriada(novaEnc);
            item.VozDasEncontradas = $"«{nome}» criada em Pessoas, como empresa (com o CNPJ), e escolhida como titular das contas dela.";
        }
        catch (SqliteException e) when (e.Message.Contains("pessoa.cnpj"))
        { item.VozDasEncontradas = "Não criei a empresa: já existe uma empresa com esse CNPJ."; }
        catch (SqliteException e) { item.VozDasEncontradas = "Não criei a empresa: " + MensagemDeErroDaBase.Para(e, "gravação"); }
    });

    /// <summary>Liga o investimento à aplicação candidata da declaração.</summary>
    public void LigarADeclaracao(InvestimentoOfVM? inv, ConexaoOfVM? conexao)
    {
        if (inv?.CandidataDec is not { } decId) return;
        try { ExigirEscrita(); } catch (Exception e) { AvisoDaCarteira = MensagemDeErroDaBase.Para(e, "gravação"); return; }
        try
        {
            AvisoDaCarteira = Carteira.LigarADeclaracao(inv.Json, decId);
            // Re-checking with the connection restores DeclaracoesPossiveis and the candidate. A
            // candidate that stays set is how the batch loop detects a failure.
            Conferir(inv, conexao);
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        { AvisoDaCarteira = "Não deu para ligar: " + MensagemDeErroDaBase.Para(e, "gravação"); }
    }

    public void AtualizarPosicao(InvestimentoOfVM? inv)
    {
        if (inv is null) return;
        try { ExigirEscrita(); } catch (Exception e) { AvisoDaCarteira = MensagemDeErroDaBase.Para(e, "gravação"); return; }
        try { AvisoDaCarteira = Carteira.AtualizarPosicao(inv.Json); Conferir(inv); }
        catch (Exception e) when (e is not OutOfMemoryException)
        { AvisoDaCarteira = "Não deu para atualizar: " + MensagemDeErroDaBase.Para(e, "gravação"); }
    }

    public RelayCommand ImportarMovimentosCommand => _cmdImportarMovimentosCommand ??= ComandoDeUmClique.Criar(() =>
    {
        if (Barrado(out var recusa)) { TituloDosMovimentos = recusa; return; }
        ImportarMovimentos();
    });

    public void ImportarMovimentos()
    {
        if (InvestimentoSelecionado is not { } inv) { TituloDosMovimentos = "Escolha o investimento na lista."; return; }
        try { ExigirEscrita(); } catch (Exception e) { TituloDosMovimentos = MensagemDeErroDaBase.Para(e, "gravação"); return; }
        try
        {
            // Renda variável no exterior: os movimentos vão para a conta da instituição na
            // moeda do investimento; senão, sem conta explícita.
            var conta = ItemSelecionado is { } ci && Services.CarteiraDoOpenFinance.EhRendaVariavel(inv.Json)
                     && Services.CarteiraDoOpenFinance.Lugar(inv.Json).Lugar == "exterior"
                     && ContaDaInstituicaoNaMoeda(ci, inv.Moeda) is { } cid
                ? new ContaRepository(_conn).Obter(cid)
                : null;
            // Only the rows the user left marked are imported. Item2 is the text shown to the
            // user.
            AvisoDaCarteira = Carteira.ImportarMovimentos(inv.Json, Movimentos.Where(m => m.Incluir).Select(m => m.Linha),
                                                ConectorDoGesto, conta).Item2;
            Conferir(inv);                 // a posição MUDOU — o botão deste investimento deve refletir
            UltimaCarga = LerMovimentosAsync(inv);   // e os movimentos gravados entram na lista
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        { AvisoDaCarteira = "Não deu para importar: " + MensagemDeErroDaBase.Para(e, "gravação"); }
    }
}
