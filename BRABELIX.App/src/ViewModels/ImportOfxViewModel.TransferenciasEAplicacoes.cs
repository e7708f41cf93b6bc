using CommunityToolkit.Mvvm.Input;
using Dapper;
using BRABELIX.App.Services;
using BRABELIX.Data.Domain;
using BRABELIX.Data.Repositories;
using BRABELIX.Data.Services;
using BRABELIX.Import;
using Microsoft.Data.Sqlite;

namespace BRABELIX.App.ViewModels;

public sealed partial class ImportOfxViewModel : ViewModelBase
{
    /// <summary>A outra conta, quando o texto da linha diz qual é e ela é uma conta do usuário.</summary>
    private ContaDoApp? ContaDoOutroLado(ItemOfxVM vm, IReadOnlyList<ContaDoApp> destinos)
    {
        // The memo must name the other account's institution code, agency and number. Without a
        // match, the line is left to the holder-name guess.
        var m = RxOutroLado.Match(vm.Item.Transacao.Memo ?? "");
        if (!m.Success || destinos.Count == 0) return null;
        var pessoa = PessoaDoDestino();
        var ids = destinos.Where(x => x.Id > 0).Select(x => x.Id).ToHashSet();
        // Every active numbered account is read and filtered in memory, so the leading zeros of
        // the code and the number can be compared loosely. An institution code of 001 matches 1.
        var achadas = _conn.Query<(long Id, string Numero, string Agencia, string Codigo, long? Pessoa)>(
            @"SELECT c.id, c.numero, c.agencia, i.codigo, c.pessoa_id
                FROM conta c LEFT JOIN instituicao i ON i.id = c.instituicao_id
               WHERE c.ativa = 1 AND c.numero IS NOT NULL")
            .Where(c => ids.Contains(c.Id) && (pessoa is null || c.Pessoa is null || c.Pessoa == pessoa)
                && (c.Codigo ?? "").TrimStart('0') == m.Groups[1].Value.TrimStart('0')
                && MesmoNumero(m.Groups[3].Value, m.Groups[2].Value, c.Numero, c.Agencia))
            .Select(c => c.Id).ToList();
        // Exactly one match is needed; none or several means the memo does not settle the account,
        // and null leaves the choice to the user.
        return achadas.Count == 1 ? destinos.First(x => x.Id == achadas[0]) : null;
    }

    /// <summary>
    /// O par da transferência: a outra conta, quando a descrição a dá
    /// (<see cref="ContaDoOutroLado"/>), o titular nos outros casos. Os dois palpites são palpites: se a
    /// outra conta já entrou, a linha já se uniu a ela (<see cref="OutroLadoJaUnido"/>) e o palpite é o
    /// que ela já é. E sem os dois destinos (uma única conta, que já é a origem), fica o rótulo do
    /// titular, e o usuário escolhe.
    /// </summary>
    private void MarcarTransferenciaDoTitular(ItemOfxVM vm, IReadOnlyList<ContaDoApp> destinos)
    {
        // The "don't register" option always comes first, so the user can refuse the pairing even
        // when a guess is preselected.
        var opcoes = new List<ContaDoApp> { NaoRegistrarTransferencia };
        opcoes.AddRange(destinos);
        // Só se a origem está escolhida com o que ela é: a leitura das linhas troca o palpite em
        // tempo real (mudar a conta do OFX escolhida, ligar o cálculo do cartão). No Open Finance a
        // origem é nomeada na leitura; medir o outro lado por ela aqui trocaria a conta a que a linha
        // vai entrar sem o usuário ter o que responder por isso.
        var logoOutroLado = PreviaDoOpenFinance ? null : ContaDoOutroLado(vm, destinos);
        // Only an account found from the memo is checked for an existing pairing; a guess from the
        // holder name alone never gets this notice.
        var daPessoa = logoOutroLado is null ? null : OutroLadoJaUnido(vm, logoOutroLado);
        if (daPessoa is not null)
        {
            // Não é um chute: marcar a transferência de novo só encheria a tela de pares ditos duas
            // vezes, sem nada resolvido; e a descrição que o palpite mira já é a outra conta dela, com
            // a chave que esta linha testou.
            vm.MarcarDaMesmaPessoa(daPessoa, opcoes);
            // The pairing already exists, so no new transfer is proposed, yet the line is still
            // flagged as the holder's, so it stays counted and is not cleared on the next pass.
            vm.TransferirPara = NaoRegistrarTransferencia;
            vm.MarcarPeloTitular(true);
            vm.AvisoDoOutroLado = daPessoa;
            return;
        }
        // Clears a notice left by an earlier pass, since the line can be evaluated again when the
        // chosen source changes.
        vm.AvisoDoOutroLado = null;
        vm.MarcarDaMesmaPessoa(
            logoOutroLado is null
                ? RotuloPeloTitular
                : $"Transferência {(vm.Item.Transacao.Valor < 0 ? "para" : "de")} «{logoOutroLado.Nome}», "
                    + "a sua conta com o número que a descrição traz: ao importar, a linha do "
                    + "outro lado nasce nela e as duas se unem, sem categoria. Se não for, escolha "
                    + "«não registrar a transferência».",
            opcoes);
        // With no account from the memo, the line is marked but goes nowhere until the user picks
        // a destination.
        vm.TransferirPara = logoOutroLado ?? NaoRegistrarTransferencia;
        vm.MarcarPeloTitular(true);
    }

    /// <summary>
    /// Sem conta mapeada pelo arquivo: marca, linha a linha, as transferências que trazem o nome do
    /// titular, e desfaz a marca das que não se encaixam mais.
    /// </summary>
    private void MarcarPeloTitularSemConta()
    {
        // Runs only when the file did not map an account; a mapped account has its own pairing
        // path.
        if (Previa is null || ContaMapeada.HasValue) return;
        // With no account chosen, -1 matches no id, so every active non-card account remains a
        // possible destination.
        var origem = ContaEscolhida?.Id ?? -1L;
        var destinos = _conn.Query<(long Id, string Nome, string Tipo, string? Pessoa)>(
            @"SELECT c.id, c.nome, c.tipo, p.nome
                FROM conta c LEFT JOIN pessoa p ON p.id = c.pessoa_id
               WHERE c.ativa = 1 AND c.arquivada_em IS NULL AND c.tipo <> 'cartao' AND c.id <> @conta
               ORDER BY c.nome", new { conta = origem })
            .Select(x => new ContaDoApp(x.Id, x.Nome, x.Tipo, x.Pessoa)).ToList();
        // Lines already proposed as transfer candidates are skipped so they are not marked twice.
        foreach (var vm in Itens.Where(i => i.EhImportavel && !i.EhCandidatoTransferencia))
        {
            // Zero-value lines, and lines where the user chose or dropped the transfer by hand,
            // are never marked automatically. A choice made by hand always wins over the
            // holder-name rule.
            if (vm.Item.Transacao.Valor != 0 && !vm.SaiuDaTransferenciaPeloUsuario && !vm.TransferenciaPeloUsuario
                && TemONomeDoTitular(vm))
            { if (!vm.PeloNomeDoTitular) MarcarTransferenciaDoTitular(vm, destinos); }
            else if (vm.PeloNomeDoTitular) vm.LimparMesmaPessoa();
        }
        // Must run last, after the automatic marks, so that transfers the user set by hand are
        // rebuilt on top of them.
        RefazerTransferenciasPeloUsuario();
    }

    /// <summary>
    /// Quantas transferências vão entre as contas do titular, pelo nome dele (<see cref="RotuloPeloTitular"/>).
    /// </summary>
    public int TransferenciasPeloTitular => Itens.Count(i => i.PeloNomeDoTitular);

    /// <summary>
    /// Prepara, em cada linha importável, as aplicações da mesma instituição e dono a que ela pode ser
    /// ligada, com o palpite pré-marcado pela regra do usuário ou pela única aplicação do banco.
    /// </summary>
    private void PrepararAplicacoes()
    {
        if (Previa is null) return;
        var doArquivo = InstituicaoDoArquivo();
        // A chosen account counts only with a positive id; placeholder ids of 0 or below mean no
        // source.
        var origem = ContaMapeada ?? (ContaEscolhida?.Id is > 0 ? ContaEscolhida.Id : default(long?));
        var padrao = origem is { } cid
            ? _conn.QueryFirstOrDefault<(string? Instituicao, long? InstituicaoId)>(
                "SELECT instituicao, instituicao_id FROM conta WHERE id=@cid", new { cid })
            : default;
        // The institution the file declares wins over the one recorded on the source account.
        var instituicao = doArquivo?.Nome ?? padrao.Instituicao;
        var nomeDaInst = ArvoreDoPatrimonio.NomeDaInstituicao(instituicao);
        var instId = doArquivo is { } a ? a.Id : padrao.InstituicaoId;
        var pessoa = PessoaDoDestino();
        // Sem tabela de aplicação o universo é vazio, e a lista continua com a opção de não ligar a
        // um registro.
        List<(long Id, string Nome, string? Lembrete)> universo;
        // The investments table may not exist in this database. A SqliteException then leaves the
        // list empty instead of stopping the preview.
        try
        {
            // "Outras" is the catch-all institution bucket, so it never limits the list to one
            // bank and yields no investments. Investments are matched by institution id when
            // known, or otherwise by the grouped institution name.
            universo = _conn.Query<(long Id, string Nome, string? Lembrete, string? Inst, long? InstId, long? Pessoa)>(
                    "SELECT a.id, a.nome, c.nome, c.instituicao, c.instituicao_id, c.pessoa_id "
                    + "FROM aplicacao_financeira a LEFT JOIN conta c ON c.id = a.conta_id "
                    + "WHERE a.ativa = 1 AND a.classe <> 'previdencia' ORDER BY a.nome, a.id")
                .Where(a => nomeDaInst != "Outras"
                    && ((instId is { } i && a.InstId == i) || ArvoreDoPatrimonio.NomeDaInstituicao(a.Inst) == nomeDaInst)
                    && (pessoa is null || a.Pessoa is null || a.Pessoa == pessoa))
                .Select(a => (a.Id, a.Nome, a.Lembrete)).ToList();
        }
        catch (SqliteException) { universo = []; }
        var vinculos = new VinculoDeAplicacaoService(_conn);
        // The owner's name appears only in the hint text of a single-investment guess.
        var donoNoApp = pessoa is { } pp
            ? _conn.ExecuteScalar<string?>("SELECT nome FROM pessoa WHERE id=@pp", new { pp })
            : null;
        var caixinhas = CaixinhasDaPrevia(nomeDaInst, instId, pessoa);
        foreach (var vm in Itens.Where(i => i.EhImportavel))
        {
            // The type label comes from the line's text, so the "create" option proposes, for
            // example, "Bank · CDB".
            var tipo = nomeDaInst == "Outras" ? null : nomeDaInst + " · " + TipoDaAplicacaoPelaDescricao(vm.Chave).Rotulo;
            var opcoes = new List<OpcaoDeAplicacao> { new(0, "não ligar a uma aplicação", null) };
            opcoes.AddRange(universo.Select(a => new OpcaoDeAplicacao(a.Id,
                a.Nome + (a.Lembrete is { Length: > 0 } l ? $" ({l})" : ""), null)));
            // Creating an investment needs a source account and an institution that is not
            // "Outras".
            if (tipo is not null && origem is not null)
                opcoes.Add(new(-1, $"criar a aplicação «{tipo}»", tipo));
            // Only outgoing lines (negative value) can become a new investment in a savings pot.
            if (origem is not null && vm.Item.Transacao.Valor < 0)
                opcoes.AddRange(caixinhas.Select(cx => new OpcaoDeAplicacao(
                    IdDaCaixinhaNaPrevia(cx.Id), $"aplicação nova na caixinha «{cx.Nome}»", cx.Nome)));
            (OpcaoDeAplicacao Op, string Por)? pre = null;
            // A saved user rule wins, but only if its investment is still in this line's options;
            // an inactive or foreign one is ignored.
            if (vinculos.AplicacaoDe(vm.Chave, null) is { } daRegra
                && opcoes.FirstOrDefault(o => o.Id == daRegra) is { } lembrada)
                pre = (lembrada, "pela sua regra de aplicação; confira");
            else if (universo.Count == 1 && !PreviaDoOpenFinance)
            {
                // Pré-marcada, nunca fechada: a única aplicação do banco vem na tela como palpite.
                pre = (opcoes[1], $"a única aplicação de {nomeDaInst}{(donoNoApp is null ? "" : " de " + donoNoApp)} no BRABELIX: «{universo[0].Nome}»; confira, ou troque na lista");
            }
            vm.PrepararAplicacao(opcoes, pre);
        }
        // The count depends on every line's options, so it is refreshed once after the loop.
        OnPropertyChanged(nameof(LinhasComAplicacao));
    }

    /// <summary>
    /// Option ids for savings pots are mapped below -1 so they never clash with 0 ("don't link") or
    /// -1 ("create"). Pot 0 maps to -2 and pot 5 to -7, and the map inverts itself: -2 - (-7) = 5.
    /// </summary>
    internal static long IdDaCaixinhaNaPrevia(long grupoId) => -2L - grupoId;
    /// <summary>
    /// Only ids of -2 and below come from a pot; 0, -1 and real investment ids (positive) give
    /// null.
    /// </summary>
    internal static long? CaixinhaDaOpcao(long id) => id <= -2L ? -2L - id : null;

    /// <summary>Caixinhas do app das contas da mesma instituição e dono que a origem escolhida.</summary>
    private List<(long Id, string Nome)> CaixinhasDaPrevia(string? nomeDaInst, long? instId, long? pessoa)
        => !SaldoEItensDaCaixinha.Disponivel(_conn) || nomeDaInst == "Outras"
            ? []
            : _conn.Query<(long Id, string Nome, string? Inst, long? InstId, long? Pessoa)>(
                "SELECT g.id, g.nome, c.instituicao, c.instituicao_id, c.pessoa_id "
                + "FROM aplicacao_grupo g JOIN conta c ON c.id = g.conta_id ORDER BY g.nome")
              .Where(g => ((instId is { } i && g.InstId == i) || ArvoreDoPatrimonio.NomeDaInstituicao(g.Inst) == nomeDaInst)
                  && (pessoa is null || g.Pessoa is null || g.Pessoa == pessoa))
              .Select(g => (g.Id, g.Nome)).ToList();

    /// <summary>Quantas linhas vão ligadas a um registro, para o aviso da importação.</summary>
    public int LinhasComAplicacao => Itens.Count(i => i.VaiLigarAplicacao);

    /// <summary>
    /// Qual tipo de aplicação o título da linha diz.
    /// </summary>
    private static (string Tipo, string Rotulo) TipoDaAplicacaoPelaDescricao(string chave)
    {
        // Padding with spaces lets each check match whole words only, including a word at the
        // start or end of the text.
        var d = " " + chave + " ";
        // Order matters: RDB and the savings-pot phrases are checked before CDB, and anything
        // unrecognized falls back to the generic "outro".
        if (d.Contains(" RDB ", StringComparison.Ordinal)) return ("rdb", "RDB");
        if (d.Contains(" DINHEIRO GUARDADO ", StringComparison.Ordinal)
            || d.Contains(" DINHEIRO RESGATADO ", StringComparison.Ordinal)
            || d.Contains(" CAIXINHA ", StringComparison.Ordinal)) return ("rdb", "caixinha");
        if (d.Contains(" CDB ", StringComparison.Ordinal)) return ("cdb", "CDB");
        return ("outro", "aplicação");
    }

    /// <summary>Quantas linhas foram ligadas na conclusão, para o aviso da importação.</summary>
    public int UltimosLigadosNaPrevia { get; private set; }

    /// <summary>
    /// As ligações das linhas da prévia às aplicações escolhidas, numa transação.
    /// </summary>
    private int LigarAplicacoesDaPrevia(IReadOnlyList<(string Chave, string Descricao, long AplicacaoId,
        string Memo, string Tipo, bool Declarada)> ligar, long conta, long origemId)
    {
        // An empty list skips the transaction entirely.
        if (ligar.Count == 0) return 0;
        return BRABELIX.Data.Infra.Atomico.Executar(_conn, "ligar_aplicacoes_da_previa", () =>
        {
            // One account relation per investment and role; INSERT OR IGNORE makes a second import
            // of the same link add nothing.
            foreach (var grupo in ligar.GroupBy(x => (x.AplicacaoId, x.Declarada)))
            {
                _conn.Execute(@"INSERT OR IGNORE INTO aplicacao_conta_relacao
                    (aplicacao_id, conta_id, papel) VALUES (@a, @c, @p)",
                    new { a = grupo.Key.AplicacaoId, c = conta, p = grupo.Key.Declarada ? "declarada" : "operacional" });
                foreach (var x in grupo)
                {
                    // Each line links by the row it became in this origin, not by the origin.
                    var item = _conn.ExecuteScalar<long>(
                        "SELECT id FROM lancamento WHERE origem_id=@origemId AND id_externo=@chave", new { origemId, chave = x.Chave });
                    _conn.Execute(@"INSERT OR IGNORE INTO lancamento_aplicacao
                        (importacao_item_id, aplicacao_id, tipo_movimento) VALUES (@o, @a, @t)",
                        new { o = item, a = x.AplicacaoId, t = x.Tipo });
                    // Só linha de previdência (PGBL/VGBL): tem carência, e o valor de hoje
                    // vem do cálculo (onDemand), não é digitado. Renda fixa, crédito
                    // digital, o que vier ligado em conta de investimento, continuam de fora.
                    _conn.Execute(@"INSERT INTO aplicacao_financeira_ofx_link
                        (aplicacao_financeira_id, conta_id, conta_fonte, fitid, codigo_movimento,
                         sinal, data, valor, direita_contabil, padrao_ofx_derivado, conciliado, confianca,
                         justificativa)
                        SELECT @aid, @conta, 'OFX', @fitid, 'entry', 'entry', @data, @valorAbs, 'debito',
                               'conta_investimento_mvp', 1, 'operador', @mem
                          FROM aplicacao_financeira a JOIN aplicacao_grupo g ON g.id = a.grupo_id
                         WHERE a.id = @aid AND g.nome = 'PREVIDENCIA'
                           AND NOT EXISTS (SELECT 1 FROM aplicacao_financeira_ofx_link l
                               WHERE l.conta_id = @conta AND l.conta_fonte = 'OFX'
                                 AND l.fitid = @fitid AND l.codigo_movimento = 'entry')",
                        new { aid = x.AplicacaoId, conta, fitid = "BRABELIX-OPENFINANCE-" + x.Chave,
                            data = DateTime.TryParseExact(x.Descricao[^10..], "dd/MM/yyyy",
                                System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var dia)
                                ? dia.ToString("yyyy-MM-dd") : "", valorAbs = 0m, mem = x.Memo });
                }
            }
            // Returns the number of lines asked for, not the number of rows actually written.
            return ligar.Count;
        });
    }

    /// <summary>
    /// A conta de investimento "Instituição · aplicações" da mesma pessoa, a que as aplicações de uma
    /// conta ficam ligadas; criada quando ainda não existe.
    /// </summary>
    private long ContaDeAplicacoesDe(long contaId)
    {
        var (nome, inst, pessoa, instId) = _conn.QuerySingle<(string Nome, string? Inst, long? Pessoa, long? InstId)>(
            "SELECT nome AS Nome, instituicao AS Instituicao, pessoa_id AS Pessoa, instituicao_id AS InstituicaoId FROM conta WHERE id=@contaId", new { contaId });
        // The name comes from the grouped institution, or the account name when no institution is
        // recorded, for example "Bank · aplicações".
        var nomeConta = ArvoreDoPatrimonio.NomeDaInstituicao(inst ?? nome) + " · aplicações";
        // A missing owner is compared as -1, so an account with no owner is reused only for a
        // source with no owner.
        var existente = _conn.QuerySingleOrDefault<long?>(
            @"SELECT id FROM conta WHERE tipo='investimento' AND ativa=1 AND arquivada_em IS NULL AND nome=@nome
              AND COALESCE(pessoa_id,-1)=COALESCE(@p,-1) ORDER BY id LIMIT 1", new { nome = nomeConta, p = pessoa });
        return existente
            ?? new ContaRepository(_conn).Inserir(Conta.Nova(nomeConta, "investimento", "BRL", inst) with { InstituicaoId = instId }, pessoa).Id;
    }

    /// <summary>Linhas importáveis do extrato marcadas como pagamento de fatura de cartão de crédito.</summary>
    public int PagamentosDeFatura => Itens.Count(i => i.EhImportavel && i.EhPagamentoDeFatura);

    /// <summary>Quantas linhas de pagamento de fatura vão entrar, contra o cartão, na conclusão.</summary>
    public int UltimosPagamentosNoCartao { get; private set; }

    /// <summary>Quantos pagamentos de fatura ficaram soltos porque o histórico de cartões não subiu.</summary>
    public int UltimosPagamentosSoltos { get; private set; }

    /// <summary>A instituição do arquivo e o pai dela no patrimônio, quando o arquivo disse quem escreveu.</summary>
    private (long? instId, string inst, string nome)? InstituicaoDosPagamentos()
    {
        // The institution the file declares is used first; the mapped account comes next, then a
        // chosen account with a positive id.
        if (InstituicaoDoArquivo() is var d && d is not null)
            return (d.Value.Id, d.Value.Nome, ArvoreDoPatrimonio.NomeDaInstituicao(d.Value.Nome));
        long cid;
        if (ContaMapeada is { } mapeada) cid = mapeada;
        else if (ContaEscolhida?.Id is { } cand && cand > 0) cid = cand;
        else return null;
        var r = _conn.QueryFirstOrDefault<(string? Inst, long? InstId)>(
            "SELECT instituicao, instituicao_id FROM conta WHERE id=@cid", new { cid });
        var nome = ArvoreDoPatrimonio.NomeDaInstituicao(r.Inst);
        // "Outras" gives no institution, so bill payments are not tied to a card by a generic
        // bucket.
        return nome == "Outras" ? null : (r.InstId, r.Inst!, nome);
    }

    /// <summary>
    /// A instituição do cartão de uma fatura: a que a descrição nomeia, quando ela nomeia, ou a do
    /// arquivo inteiro.
    /// </summary>
    private (long? instId, string inst, string nome)? InstituicaoDoCartaoDa(
        string descricao, (long? instId, string inst, string nome)? doArquivo)
        => ConciliacaoDoOpenFinance.InstituicaoNomeada(descricao) is (var nome, _, _)
            ? PelaInstituicaoDeCartao(nome) : doArquivo;

    private (long? instId, string inst, string nome) PelaInstituicaoDeCartao(string nome)
    {
        // An unknown name yields the default entry, with a null code, so the name is kept without
        // any id.
        var i = ConciliacaoDoOpenFinance.InstituicoesDeCartao.FirstOrDefault(x => x.Nome == nome);
        var id = i.Codigo is null ? null : InstituicaoPeloCodigo(i.Codigo);
        return (id?.Id, id?.NomeCurto ?? nome, nome);
    }

    /// <summary>Os cartões vigentes do usuário com a instituição e o dono gravados na conta.</summary>
    private List<(ContaDoApp Conta, string? Inst, long? InstId, long? Pessoa)> CartoesAtivos()
        => _conn.Query<(long Id, string Nome, string Tipo, string? Pessoa, string? Inst, long? InstId, long? PessoaId)>(
            @"SELECT c.id, c.nome, c.tipo, p.nome, c.instituicao, c.instituicao_id, c.pessoa_id
                FROM conta c LEFT JOIN pessoa p ON p.id = c.pessoa_id
               WHERE c.ativa = 1 AND c.arquivada_em IS NULL AND c.tipo = 'cartao'
               ORDER BY c.nome")
            .Select(x => (new ContaDoApp(x.Id, x.Nome, x.Tipo, x.Pessoa), x.Inst, x.InstId, x.PessoaId)).ToList();

    /// <summary>Se o cartão é da instituição: pelo id (quando os dois estão no cadastro) ou pelo nome.</summary>
    private static bool DaInstituicao(
        (ContaDoApp Conta, string? Inst, long? InstId, long? Pessoa) c, long? instId, string nome)
    {
        // A matching id settles it, and so does a matching grouped name.
        if (instId is { } i && c.InstId == i) return true;
        if (ArvoreDoPatrimonio.NomeDaInstituicao(c.Inst) == nome) return true;
        var ant = ConciliacaoDoOpenFinance.InstituicoesDeCartao.FirstOrDefault(x => x.Nome == nome);
        if (ant.Padroes is null) return false;
        // When both ids are recorded but differ, the looser word match below is not allowed to
        // override them.
        if (c.InstId is not null && instId is not null) return false;
        // Padding each word with spaces makes it match a whole word in the card's institution and
        // name.
        var t = ConciliacaoDoOpenFinance.Palavras(c.Inst + " " + c.Conta.Nome);
        return ant.Padroes.Any(p => t.Contains(" " + p + " ", StringComparison.Ordinal));
    }
}
