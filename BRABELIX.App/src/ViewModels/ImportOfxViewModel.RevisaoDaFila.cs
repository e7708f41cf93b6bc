using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using CommunityToolkit.Mvvm.Input;
using Dapper;
using BRABELIX.App.Services;
using BRABELIX.Import.Pipeline;
using BRABELIX.Vocabulario;
using Microsoft.Data.Sqlite;

namespace BRABELIX.App.ViewModels;

public sealed partial class ImportOfxViewModel : ViewModelBase
{
    /// <summary>Monta a revisão da fila: agrupa os arquivos pela conta que cada um diz
    /// e propõe as contas que ainda faltam criar.</summary>
    public void MontarRevisaoDaFila()
    {
        RevisaoDaFila.Clear();
        VozDaRevisao = null;
        _revisaoPorArquivo.Clear();

        var arquivos = new List<string>();
        if (!string.IsNullOrWhiteSpace(CaminhoArquivo)) arquivos.Add(CaminhoArquivo);
        arquivos.AddRange(FilaDeArquivos.Where(a => !Extrato.EhPlanilha(a)));
        // The count is stored before the early return, so the properties notified there see how
        // many files the queue had even when no review is built.
        _arquivosDaRevisao = arquivos.Count;
        // With fewer than two files there is nothing to group. The early return still notifies the
        // panel's properties so the review from an earlier queue disappears.
        if (arquivos.Count < 2) { NotificarRevisao(); return; }
        if (PessoasDaBase.Count == 0) CarregarPessoas();

        // A conta é o que o arquivo diz dela, junto com o tipo — o tipo porque o mesmo
        // código de instituição serve à conta corrente e ao cartão do mesmo banco.
        var grupos = new Dictionary<string, ContaDaFila>(StringComparer.OrdinalIgnoreCase);
        var cartoes = new List<(string NomeIdx, long? InstId, string? NomeCurto, string Chave, int Fatias)>();
        foreach (var arq in arquivos)
        {
            Previa previa;
            byte[] bytesArq;
            try
            {
                bytesArq = File.ReadAllBytes(arq);
                previa = _import.Analisar(bytesArq, Path.GetFileName(arq));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or InvalidOperationException or FormatException)
            {
                // Um arquivo que não abre não reúne conta nenhuma.
                continue;
            }
            // A preview with neither items nor an account id names no account, so it adds no
            // group.
            if (previa.Itens.Count == 0 && previa.AcctId == null) continue;
            var bloco = CabecalhoDaRevisao(bytesArq);
            string tipo = TipoDaRevisao(bloco, previa.BankId, Path.GetFileName(arq));
            // Em conta corrente, uma moeda que não é o real faz dela uma conta no exterior.
            if (tipo == "corrente" && previa.Moeda is { Length: 3 } moeda
                && !string.Equals(moeda, "BRL", StringComparison.OrdinalIgnoreCase))
                tipo = "exterior";
            var banco = InstituicaoPeloCodigo(previa.BankId) ?? InstituicaoPeloCodigo(bloco.Org);
            // With no bank found by code, the name falls back to the header's product and then to
            // the reader's institution for the code.
            string nomeInst = ArvoreDoPatrimonio.NomeDaInstituicao(banco is { } achado ? achado.NomeCurto : bloco.Produto ?? InstituicaoDoLeitor(previa.BankId));
            (string Nome, string Codigo, string[] Apelidos)? nomeado = null;
            if (banco == null)
            {
                // Sem código de banco, a instituição vem do produto do cabeçalho e do
                // nome do arquivo.
                nomeado = ConciliacaoDoOpenFinance.InstituicaoNomeada(bloco.Produto + " " + Path.GetFileNameWithoutExtension(arq));
                if (nomeado != null)
                {
                    (long? InstituicaoId, string? NomeCurto, string? NomeIdx) pelaListaMestra = PelaInstituicaoDeCartao(nomeado.Value.Nome);
                    if (pelaListaMestra.InstituicaoId is { } instId)
                        banco = (instId, null, pelaListaMestra.NomeCurto ?? nomeado.Value.Nome);
                    nomeInst = nomeado.Value.Nome;
                }
            }
            // Sem instituição pelo código nem pelo nome cadastrado, vale a de uma conta
            // da fila que já a tem.
            if (banco == null && nomeInst != "Outras")
            {
                // This borrows the institution of the first group already holding one. Only files
                // read earlier in this loop can lend it, so the same queue in another order can
                // give a different result.
                foreach (var vaga in grupos.Values.Where(g => g.InstituicaoId != null).Take(1))
                    banco = (vaga.InstituicaoId!.Value, null, vaga.NomeCurto ?? nomeInst);
            }
            // A conta do arquivo não traz o tipo: o mesmo número de agência e conta de um
            // banco às vezes é a corrente e às vezes o cartão, e por isso o tipo entra na chave.
            string chaveDoArquivo = $"{previa.BankId}|{previa.AcctId}";
            string chave = $"{chaveDoArquivo}|{tipo}";
            // Um número mascarado não separa um cartão de outro: a chave fica no banco,
            // no tipo e na moeda.
            bool mascarado = (previa.AcctId ?? "").Contains('*');
            // Masked numbers collapse into one group per bank, type and currency. Two masked cards
            // of the same bank in the same currency become a single proposed account.
            if (mascarado) chave = $"{previa.BankId}|mascarado|{tipo}|{previa.Moeda}";
            if (!grupos.TryGetValue(chave, out var g))
            {
                // Only ASCII digits are kept. A card number is reduced to its last four digits,
                // for example "5500 1234 5678" gives "5678". Fewer than four digits leaves the
                // card without a number.
                var aqueles = new string((previa.AcctId ?? "").Where(char.IsAsciiDigit).ToArray());
                grupos[chave] = g = new ContaDaFila
                {
                    Chave = chave,
                    Tipo = tipo,
                    InstituicaoId = banco?.Id,
                    NomeCurto = banco?.NomeCurto ?? (nomeInst == "Outras" ? null : nomeInst),
                    Instituicao = nomeInst == "Outras" ? null : nomeInst,
                    Agencia = bloco.Agencia,
                    Numero = mascarado ? null
                        : tipo == "cartao" ? (aqueles.Length >= 4 ? aqueles[^4..] : null)
                        : previa.AcctId,
                    Moeda = previa.Moeda is { Length: 3 } moedaG ? moedaG.ToUpperInvariant() : "BRL",
                    ChaveDoArquivo = previa.AcctId == null && previa.BankId == null ? null : chaveDoArquivo,
                };
            }
            // This counts every file that fell into the group, including files after the first,
            // which reused the existing entry.
            g.Arquivos++;
            // A conta que já recebeu este arquivo, quando há uma: o que prova é a
            // ligação, não o texto.
            g.ContaPelaOrigem ??= _import.ContaDoArquivoJaImportado(previa.ArquivoHash);
            GuardarDaRevisao(arq, g, previa.De);
            // Os lançamentos com instituição no memo apontam o cartão que a conta paga;
            // sem nome no memo, vale a instituição da própria conta.
            if (tipo != "cartao")
            {
                foreach (var it in previa.Itens.Where(ItemDaConta))
                {
                    nomeado = ConciliacaoDoOpenFinance.InstituicaoNomeada(it.Transacao.Memo);
                    (long? InstituicaoId, string? NomeCurto, string? NomeIdx)? quem =
                        nomeado is { } n ? PelaInstituicaoDeCartao(n.Nome)
                        : g.Instituicao is { } cur ? (g.InstituicaoId, g.NomeCurto, cur)
                        : null;
                    // Each memo line that names an institution counts as one payment of that
                    // institution's card. The key of the paying account is kept so the card
                    // proposal can show where the payments come from.
                    if (quem is { } q) cartoes.Add((q.NomeIdx!, q.InstituicaoId, q.NomeCurto, chave, 1));
                }
            }
        }

        // One card proposal is made per institution name found in the payments. It is skipped when
        // the queue already has a card group of the same institution. The "fatura|" prefix keeps
        // these keys apart from the bank|account keys of files.
        foreach (var f in cartoes.GroupBy(c => c.NomeIdx))
        {
            if (grupos.Values.Any(g => g.Tipo == "cartao" && EhDaMesmaInstituicao(g.Instituicao, f.Key))) continue;
            // The institution id, short name and paying account all come from the first payment of
            // the group. Payments from other accounts are only summed.
            var any = f.First();
            grupos[$"fatura|{f.Key}"] = new ContaDaFila
            {
                Chave = $"fatura|{f.Key}",
                Tipo = "cartao",
                InstituicaoId = any.InstId,
                NomeCurto = any.NomeCurto,
                Instituicao = f.Key,
                // As faturas que pagam o cartão, e a conta de onde saem os pagamentos.
                Pagamentos = f.Sum(c => c.Fatias),
                ContaDosPagamentos = grupos[any.Chave].NomeSugerido,
            };
        }

        foreach (var l in grupos.Values.OrderBy(g => g.Tipo, StringComparer.CurrentCultureIgnoreCase).ThenBy(g => OrdemDoTipoNaRevisao(g.Tipo)))
        {
            // The lambda captures this line's own loop variable, so each button creates only its
            // own line.
            l.CriarCommand = new RelayCommand(() => CriarDaRevisao([l]));
            RevisaoDaFila.Add(l);
        }
        RecontarRevisao();
    }

    private static int OrdemDoTipoNaRevisao(string tipo) => tipo switch
    {
        "corrente" => 0,
        "poupanca" => 1,
        "cartao" => 2,
        _ => 3,
    };

    private void RecontarRevisao()
    {
        if (RevisaoDaFila.Count == 0) { NotificarRevisao(); return; }
        var contasDoBanco = _conn.Query<(long Id, string Nome, string Tipo, string? Pessoa)>(
                "SELECT c.id, c.nome, c.tipo, p.nome FROM conta c LEFT JOIN pessoa p ON p.id = c.pessoa_id WHERE c.ativa = 1 AND c.arquivada_em IS NULL")
            .ToDictionary(x => x.Id, x => new ContaDoApp(x.Id, x.Nome, x.Tipo, x.Pessoa));
        var cartoesNoBanco = CartoesAtivos();
        foreach (var l in RevisaoDaFila)
        {
            l.PessoaSugerida = _conn.Query<long>(
                "SELECT DISTINCT pessoa_id FROM conta WHERE ativa=1 AND pessoa_id IS NOT NULL AND tipo <> 'cartao' AND (instituicao_id=@ii OR instituicao=@nc)",
                new { ii = l.InstituicaoId ?? -1L, nc = l.NomeCurto ?? "\x1" }).ToList() is [var only] ? only : null;
            // The account already bound to the file's hash wins only while that account is still
            // live. Otherwise the remembered binding of the file key is used.
            long? ja = l.ContaPelaOrigem is { } pelaOrigem && ContaViva(pelaOrigem) ? pelaOrigem : l.ChaveDoArquivo is string ligada ? ContaLembradaDe(ligada) : null;
            // Sem ligação viva, o número que o extrato diz é o que ainda aponta para uma
            // conta; em cartão, o número não serve.
            ja ??= l.EhCartao ? null : ContaPeloNumero(_conn, l.Numero, l.Agencia, false, l.Tipo);
            // Um cartão sem conta achada fica com o cartão ativo da mesma instituição e da
            // mesma pessoa, quando só um serve.
            if (ja is null && l.EhCartao && l.Instituicao is { } instCartao)
            {
                var pessoa = l.PessoaSugerida ?? PessoaDaNovaConta?.Id;
                var da = cartoesNoBanco.Where(c =>
                    DaInstituicao(c, l.InstituicaoId, instCartao) && (pessoa is null || c.Item4 is null || c.Item4 == pessoa)).ToList();
                // A card is matched only when exactly one active card of the institution fits. A
                // missing person on either side does not exclude a card.
                if (da.Count == 1) ja = da[0].Item1.Id;
            }
            // Only active, unarchived accounts count as found. A match outside that set leaves the
            // line as missing.
            l.Encontrada = ja is { } jaId && contasDoBanco.TryGetValue(jaId, out var achada) ? achada : null;
            l.Renotificar();
        }
        NotificarRevisao();
    }

    private void NotificarRevisao()
    {
        foreach (var n in new[] { nameof(TemRevisaoDaFila), nameof(TituloDaRevisao), nameof(ContasQueFaltam),
                                   nameof(FaltamContas), nameof(ExplicacaoDaRevisao), nameof(RevisaoPerguntaAPessoa) })
            OnPropertyChanged(n);
        ProporAsContasDaFila();
    }

    public RelayCommand CriarAsQueFaltamCommand => _cmdCriarAsQueFaltam ??=
        new RelayCommand(() => CriarDaRevisao([.. RevisaoDaFila.Where(r => r.Falta)]));

    private void CriarDaRevisao(IReadOnlyList<ContaDaFila> linhas)
    {
        // The lines can be stale when the command runs, so Falta is checked again here.
        var proposta = linhas.Where(l => l.Falta).ToList();
        if (proposta.Count == 0) { VozDaRevisao = "Nada a criar: as contas destes arquivos já estão no BRABELIX."; return; }
        try
        {
            ExigirEscrita();
            // Com zero pessoas na base, a conta vai sem ela.
            if (LevarAPrimeiraPessoa(v => VozDaRevisao = v)) return;
            // With several people and no person chosen on screen, a single line without a
            // suggested owner blocks the whole batch before anything is written.
            if (PessoasDaBase.Count > 1 && PessoaDaNovaConta == null
                && proposta.Any(l => l.PessoaSugerida is null))
            { VozDaRevisao = "Escolha de quem são as contas antes de criar. Nada foi gravado."; return; }
            // O cartão sem os dois dias não é fatura ainda: sem o fechamento e o
            // vencimento, não há como abrir a fatura.
            var semDia = proposta.Where(l => l.EhCartao && (DiaDoMes(l.DiaDoFechamento) is null || DiaDoMes(l.DiaDoVencimento) is null))
                .Select(l => "«" + l.NomeSugerido + "»").ToList();
            if (semDia.Count > 0)
            { VozDaRevisao = $"Informe o dia de fechamento e o dia de vencimento da fatura (1 a 31) de {string.Join(", ", semDia)} antes de criar. Nada foi gravado."; return; }
            var nomes = new List<string>();
            // false sorts before true, so plain accounts are created before cards. By the time a
            // card is created, the account that pays it already exists.
            foreach (var l in proposta.OrderBy(l => l.EhCartao))
            {
                // The recount after the previous creation can find this line's account, so a line
                // may stop being missing partway through the loop.
                if (!l.Falta) continue;
                // Owner precedence: the suggested person, then the person chosen on screen, then
                // the only person in the base. With several people and none of these, the account
                // has no owner.
                long? dono = l.PessoaSugerida ?? PessoaDaNovaConta?.Id ?? (PessoasDaBase.Count == 1 ? PessoasDaBase[0].Id : (long?)null);
                string nome = l.NomeSugerido;
                CriarContaPelaTela(nome, l.Tipo, l.Moeda, l.NomeCurto, l.InstituicaoId,
                    l.EhCartao ? null : l.Agencia,
                    l.EhCartao ? null : l.Numero,
                    dono,
                    chaveDoArquivo: l.ChaveDoArquivo is { } ch && ContaLembradaDe(ch) is null ? ch : null,
                    diaFechamento: DiaDoMes(l.DiaDoFechamento), diaVencimento: DiaDoMes(l.DiaDoVencimento));
                nomes.Add("«" + nome + "»");
                // Cada criação reconta a revisão: a linha seguinte já vê a conta criada.
                RecontarRevisao();
            }
            CarregarContasDoApp();
            // Agora cada arquivo da fila encontra a sua conta: a prévia aberta é refeita
            // quando a sua conta passou a existir, e senão só se marcam os pagamentos de fatura.
            if (Previa is { } previa && ContaMapeada is null && ContaEscolhida is null
                && ContaLembradaDe(ChaveOrigem) is not null)
                AnalisarPrevia(previa);
            else
                MarcarPagamentosDeFatura();
            VozDaRevisao = $"{Plural.De(nomes.Count, "conta criada", "contas criadas")}: {string.Join(", ", nomes)}. Cada arquivo da fila já encontra a sua; os dados ficam em Cadastros › Contas.";
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        { VozDaRevisao = "Não criei as contas: " + MensagemDeErroDaBase.Para(ex, "gravação"); }
        // This recount also runs after a failure, so the lines created before the error show as
        // found.
        RecontarRevisao();
    }

    public int UltimosPagamentosAdotados { get; private set; }

    /// <summary>Os candidatos que servem a esta conta: quando ela é um cartão, só os que
    /// são pagamento de fatura; quando não é, os que não estão em cartão, ou todos, se
    /// este memo for ele mesmo um pagamento de fatura.</summary>
    private List<(long Id, string Memo, string DataIso, string Padrao)>
        SoPagamentoDeFaturaNoCartao(List<(long Id, string Memo, string DataIso, string Padrao)> cands, bool contaEhCartao, string? memo)
    {
        if (cands.Count == 0) return cands;
        var info = _conn.Query<(long Id, string Tipo, string Descricao)>("""
            SELECT l.id, c.tipo, l.descricao FROM lancamento l JOIN conta c ON c.id = l.conta_id
            WHERE l.id IN @ids
            """, new { ids = cands.Select(x => x.Id).ToArray() })
            .ToDictionary(x => x.Id);
        bool estaEPagamento = ConciliacaoDoOpenFinance.EhPagamentoDeFatura(memo);
        // Candidates whose id did not come back from the query are dropped. The non-short-circuit
        // | has the same result here as ||, because both sides are plain booleans.
        return cands.Where(x => info.TryGetValue(x.Id, out var i)
            && (contaEhCartao ? ConciliacaoDoOpenFinance.EhPagamentoDeFatura(i.Descricao)
                              : (i.Tipo != "cartao") | estaEPagamento)).ToList();
    }

    public string? ArquivoDoResultado => _arquivoDoResultado;
    public bool ResultadoDoArquivoAnterior => _resultadoDoAnterior && TemPrevia;
    public bool VerResultadoAnterior
    {
        get => _verResultadoAnterior;
        set { if (SetProperty(ref _verResultadoAnterior, value)) NotificarResultadoAnterior(); }
    }
    // O resultado na tela só aparece inteiro quando é o do arquivo de agora, ou quando
    // o usuário pede para ver o do anterior.
    public bool MostraResultadoInteiro => !ResultadoDoArquivoAnterior || VerResultadoAnterior;
    public bool MostraGestosDoResultado => PodeDesfazerEstaImportacao && MostraResultadoInteiro;
    public bool MostraCategorizarDoResultado => PodeCategorizar && MostraResultadoInteiro;
    public string ResumoDoResultadoAnterior => ResultadoDoArquivoAnterior
        ? $"Arquivo anterior, «{_arquivoDoResultado}»: {PrimeiraParteDoResultado()}."
        : "";
    public string RotuloVerResultadoAnterior => VerResultadoAnterior
        ? "Recolher o resultado do arquivo anterior"
        : "Ver o resultado do arquivo anterior";
    public string RotuloDoDesfazer => ResultadoDoArquivoAnterior
        ? "Desfazer a importação do arquivo anterior"
        : "Desfazer esta importação";

    public RelayCommand AlternarResultadoAnteriorCommand => _cmdVerAnterior ??=
        new RelayCommand(() => VerResultadoAnterior = !VerResultadoAnterior);

    /// <summary>O resumo termina em contagens que o extrato seguinte volta a fazer.</summary>
    private string PrimeiraParteDoResultado()
    {
        var r = (ResultadoImport ?? "").Trim();
        var i = r.IndexOf(" · ", StringComparison.Ordinal);
        // Only the text before the first " · " is kept, without a trailing period. For example,
        // "12 importados · 3 repetidos." gives "12 importados". With no separator, the whole text
        // is kept.
        return (i > 0 ? r[..i] : r).TrimEnd('.');
    }

    private void ResultadoDoArquivoAtual(string? arquivo)
    {
        _arquivoDoResultado = arquivo;
        _resultadoDoAnterior = false;
        // The field is set directly instead of through the property, which avoids a second round
        // of notifications. One notification follows below.
        _verResultadoAnterior = false;
        NotificarResultadoAnterior();
    }

    /// <summary>O resultado que está na tela passa a ser o do arquivo anterior: a prévia
    /// nova ainda não tem o que mostrar.</summary>
    private void PreviaNovaComResultado()
    {
        // The result on screen counts as the previous file's only when a report, a result text and
        // a file name are all present. Otherwise there is nothing to collapse.
        _resultadoDoAnterior = UltimoRelatorio is not null && !string.IsNullOrEmpty(ResultadoImport) && _arquivoDoResultado != null;
        _verResultadoAnterior = false;
        NotificarResultadoAnterior();
    }

    private void NotificarResultadoAnterior()
    {
        foreach (var n in new[] { nameof(ResultadoDoArquivoAnterior), nameof(VerResultadoAnterior),
            nameof(MostraResultadoInteiro), nameof(MostraGestosDoResultado), nameof(MostraCategorizarDoResultado),
            nameof(ResumoDoResultadoAnterior), nameof(RotuloVerResultadoAnterior), nameof(RotuloDoDesfazer), nameof(ArquivoDoResultado) })
            OnPropertyChanged(n);
    }

    /// <summary>
    /// Uma linha do extrato de hoje que a ponte traria à outra conta, mas cujo par lá
    /// já está unido a outro lançamento. Unir de novo somaria o valor duas vezes.
    /// </summary>
    private string? OutroLadoJaUnido(ItemOfxVM vm, ContaDoApp outra)
    {
        var t = vm.Item.Transacao;
        // The pair sought is a line in the other account with the opposite sign and the same date,
        // for example -150.00 here against 150.00 there.
        if (new ConciliacaoDoOpenFinance(_conn).JaUnidaNoExtrato(outra.Id, -t.Valor, t.DataIso, 0) is not { } par) return null;
        return $"A linha de {(-t.Valor).ToString("N2", CultureInfo.GetCultureInfo("pt-BR"))} de {DataDoDominio.ParaTela(par.Data)} em «{outra.Nome}» "
               + $"já está unida a «{par.Conta}»: o BRABELIX não cria outra linha lá. Esta entra sem categoria, par a encontrar; confira «{outra.Nome}» antes de unir.";
    }

    /// <summary>
    /// The queue mode starts at two lines, the same threshold below which the review is not built.
    /// </summary>
    public bool ModoFila => LinhasDaFila.Count >= 2;
    public bool SemFila => !ModoFila;
}
