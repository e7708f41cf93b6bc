using System.Collections.Specialized;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Dapper;
using BRABELIX.App.Services;
using BRABELIX.Contracts;
using BRABELIX.Data;
using BRABELIX.Data.Domain;
using BRABELIX.Data.Repositories;
using BRABELIX.Data.Services;
using BRABELIX.Import;
using BRABELIX.Import.Ofx;
using Microsoft.Data.Sqlite;

namespace BRABELIX.App.ViewModels;

public sealed partial class ImportOfxViewModel : ViewModelBase
{
    /// <summary>O ecrã diz a batata quente da conta errada
    /// (MESMO CONTRA-ESPELHO do <c>Recusa</c> abaixo, em forma de pre-voo).</summary>
    private void LigarEmpresaDaConta()
    {
        PropertyChanged += (_, e) =>
        {
            if (e.PropertyName is nameof(ContaEscolhida) or nameof(ContaMapeada))
            {
                foreach (var vm in Itens) vm.NotificarEmpresa();
            }
        };
        Itens.CollectionChanged += (_, e) =>
        {
            if (e.Action == NotifyCollectionChangedAction.Reset) _previaDasEmpresas = null;
            if (e.NewItems == null) return;
            foreach (ItemOfxVM vm in e.NewItems)
            {
                // Cada linha RECEBE a lista UMA vez: ela sempre guarda a escolha
                // ANTES de mexer na lista (<c>OpcoesDeEmpresa</c>).
                vm.OpcoesDeEmpresa = OpcoesDeEmpresa();
                // Casa uma vez so: nao sente maquina a cada recalculo dos outros.
                vm.DividendoDisponivel = _dividendoDisponivel;
                vm.JcpDisponivel = _jcpDisponivel;
                // "E uma conta do exterior?" e's vezes: o cliente comeca por
                // UMA multimoeda de despesas e a gente depois descobre que ela e'
                // o credito. Avalia sempre — a UMA regra e' a do aviso e a da janela.
                vm.ContaDoExterior = ContaDeDestinoEhDoExterior;
                // O ANO e o TIMBRE da linha (RN-25): antes do CRI o imposto nao
                // entrava no <c>total_pago</c>, e' o timbre que decide.
                vm.CompetenciaDoDividendo = DividendoDoLancamento.CompetenciaDaData(
                    DataIso(vm.Item.Transacao.DataIso));
                vm.CriarEmpresaCommand ??= new RelayCommand(() => CriarEmpresaDaLinha(vm));
                vm.PropertyChanged += (_, ev) =>
                {
                    if (ev.PropertyName is { } nome && ItemOfxVM.MudaAEmpresa.Contains(nome))
                    {
                        vm.NotificarEmpresa();
                    }
                };
                // O cabecalho abre DEPOIS de o CSV escolher o perfil (a conta ja' e'
                // uma multimoeda) ou a linha caida e' uma complementacao.
                vm.NotificarEmpresa();
            }
        };
    }

    private System.Collections.Generic.IReadOnlyList<BRABELIX.App.Services.DividendoDoLancamento.EmpresaOpcao> OpcoesDeEmpresa()
    {
        // The cached list is reused only while the same preview object is current and the list is
        // not empty. An empty list is always reloaded, so companies registered elsewhere show up
        // on the next line that arrives. A Reset of Itens clears _previaDasEmpresas to force a
        // reload.
        if (ReferenceEquals(_previaDasEmpresas, Previa) && _opcoesDeEmpresa!.Count > 0) return _opcoesDeEmpresa;
        _previaDasEmpresas = Previa;
        var dividendos = new BRABELIX.App.Services.DividendoDoLancamento(_conn);
        // The availability flags are set as a side effect of loading the options. The
        // CollectionChanged handler relies on that order, because it calls OpcoesDeEmpresa()
        // before it copies _dividendoDisponivel and _jcpDisponivel to the line.
        _dividendoDisponivel = dividendos.Disponivel;   // casa <c>DividendoPJ</c> (EF 12) e o 956
        _jcpDisponivel = dividendos.JcpDisponivel;      // conta <c>Juros</c> (329)
        return _opcoesDeEmpresa = dividendos.Opcoes();
    }

    /// <summary>«Cadastrar a empresa…»: cadastra (miuda, a decisao de menos) e
    /// deixa a nova ESCOLHIDA na linha. A lista so' recarrega aqui — abrir uma
    /// previa nao refaz a conta, so' oferece cadastrar quando tem cadastro ja'
    /// recusado.</summary>
    private void CriarEmpresaDaLinha(ItemOfxVM linha)
    {
        try { ExigirEscrita(); }
        catch (Exception erro) { linha.VozDaEmpresa = erro.Message; return; }
        var dividendos = new BRABELIX.App.Services.DividendoDoLancamento(_conn);
        var (empresa, mensagem) = dividendos.Cadastrar(linha.NomeDaEmpresaNova, linha.SetorDaEmpresaNova?.Codigo);
        linha.VozDaEmpresa = mensagem;
        if (empresa == null) return;
        _opcoesDeEmpresa = dividendos.Opcoes();
        _previaDasEmpresas = Previa;
        // Every line gets the new list, and each line's current choice is mapped by Id onto the
        // matching new option object. If the company is not in the new list, the old object is
        // kept. Only the line that asked for the registration is moved to the new company below.
        foreach (var v in Itens)
        {
            var esta = v.EmpresaDoDividendo;
            v.OpcoesDeEmpresa = _opcoesDeEmpresa;
            // A escolha de cada uma volta pelo id (so esta linha vai pra nova).
            v.PorEmpresa(esta == null
                ? null
                : _opcoesDeEmpresa.FirstOrDefault(o => o.Id == esta.Id) ?? esta);
        }
        // First() assumes the company that was just registered appears in the reloaded Opcoes().
        // If it does not, this line throws.
        linha.PorEmpresa(_opcoesDeEmpresa.First(o => o.Id == empresa.Id));
        linha.NomeDaEmpresaNova = "";
    }

    /// <summary>Uma recusa — SEMPRE antes da gravacao (o que foi gravado volta).</summary>
    private System.Collections.Generic.List<(string Ide, long Empresa, int Competencia, int Caixa, string Tipo)> FotoDosDividendos()
    {
        var foto = new System.Collections.Generic.List<(string Ide, long Empresa, int Competencia, int Caixa, string Tipo)>();
        // Checks run over every linking line before anything is written. The first line with no
        // company or a bad competência fills that line's message and throws, so the whole import
        // is refused with "Nada foi gravado".
        foreach (var i in Itens.Where(i => i.VaiLigarDividendo))
        {
            if (i.EmpresaId is not { } empresa)
            {
                i.VozDaEmpresa = "Escolha de qual empresa veio esta distribuição (ou «Cadastrar a empresa…»).";
                throw new InvalidOperationException(BRABELIX.App.Services.DividendoDoLancamento.RecusaSemEmpresa(i.Descricao, i.DataFmt, i.TipoDaDistribuicao));
            }
            var erro = BRABELIX.App.Services.DividendoDoLancamento.LerCompetencia(
                i.CompetenciaDoDividendo, DataIso(i.Item.Transacao.DataIso),
                out var competencia, out var caixa);
            if (erro != null)
            {
                i.VozDaEmpresa = erro;
                throw new InvalidOperationException($"A linha «{i.Descricao}» ({i.DataFmt}): {erro} Nada foi gravado.");
            }
            // IdExterno is read with ! because VaiLigarDividendo is expected to hold only for
            // lines that have an external id. The rows are later matched again by that id.
            foto.Add((i.Item.IdExterno!, empresa, competencia, caixa, i.TipoDaDistribuicao));
        }
        return foto;
    }

    /// <summary>A regra que associa DUAS empresas (Monde x CSHG) mora no motor:
    /// a escolha e' do Tesouro — assim como a conta a la' e' "Guardado no
    /// fundo" — e chega AQUI pariada (<c>Data.Services.RegraDeCategoria</c>). So'
    /// as linhas que estao ja' com a conta da regra levam a empresa (a conta e' do
    /// cliente), e sem cadastro errado e so' uma providencia: <c>DividendoPJ</c>
    /// (EF 12), ou conta 956 se a lista os nomear (papo mais longo, EF 13.11/2.2).</summary>
    private void SugerirEmpresaDaRegra()
    {
        System.Collections.Generic.IReadOnlyDictionary<long, long> empresaPorConta;
        try { empresaPorConta = _regras.EmpresaDasRegras(); }
        catch (SqliteException) { return; }     // banco anterior a migracao 007
        if (empresaPorConta.Count == 0) return;
        var rascunhos = new MotorDeRegrasDeCategoria(_conn).Regras();
        // Suggestions go only to lines the user has not categorised by hand and that have no
        // company yet, so a choice the user made is never overwritten.
        foreach (var i in Itens.Where(i => i.EhImportavel && i.Item.CategoriaId is not null
                 && !i.CategoriaPeloUsuario && i.EmpresaDoDividendo == null))
        {
            var resultado = BRABELIX.Data.Services.MotorDeRegrasDeCategoria.Avaliar(
                rascunhos, i.Chave, ContaMapeada ?? ContaEscolhida?.Id,
                i.Item.Transacao.Valor, true, false);
            // A company is suggested only when the winning rule gives the same category the line
            // already has. A line whose category came from somewhere else gets nothing.
            if (resultado is null || resultado.CategoriaId != i.Item.CategoriaId!.Value) continue;
            if (!empresaPorConta.TryGetValue(resultado.Vencedora.Id, out var empresa)) continue;
            var escolha = i.OpcoesDeEmpresa.FirstOrDefault(o => o.Id == empresa);
            if (escolha != null) i.PorEmpresa(escolha);
        }
    }

    /// <summary>O desenho das empresas das REGRAS que so' <c>Importar</c> grava
    /// (parte 2; a parte 1, a do "Aplicar", tem a sua): as linhas que o marcado
    /// aprendeu e que PAGAM DIVIDENDO levam a empresa ESCOLHIDA. Foto ANTES da
    /// gravacao (o lote novo inteiro troca a lista). Desmarcadas nao valem.</summary>
    private List<(string Chave, long? Empresa)> FotoDasEmpresasDasRegras()
        => Itens.Where(i => i.Incluir && i.EnsinaRegra && !i.VaiUnir && !i.VaiTransferir && !i.VaiPagarFatura
                 && i.Item.CategoriaId is not null && i.Chave.Length > 0)
            .Select(i => (i.Chave, i.VaiLigarDividendo ? i.EmpresaId : null))
            .ToList();

    /// <summary>Do que a tela avisa DEPOIS da importacao: quantos dividendos foram
    /// ligados ao registro (<c>VincularDividendoAoLancamento</c>) — <c>Doze(n)</c>
    /// no app: 1 ou 12; e quantos ja estavam registrados la' (mesmo id_externo, na
    /// mensagem).</summary>
    public int UltimosDividendosLigados { get; private set; }
    public int UltimosDividendosAchados { get; private set; }

    /// <summary>O desenho da gravacao (incluso e ja' binario) mora no motor (EF
    /// 13.10): <c>(ide, empresa, ano, mes, tipo = DividendoPF|Jcp|PFRecebidoPJ)</c>;
    /// o Importar monta uma foto ANTES de gravar (o id so existe depois), o "Aplicar"
    /// liga ao id de quem criou. Sem as duas escolhas o extrato nao anda (o rascunho
    /// nao passa dos botoes parados — mesmo desenho do Registrar valor). Escreve na
    /// conta de <b>destino</b>: <c>Juros/PFRecebidoPJ</c> e' sobre POSSE — na de
    /// origem duplicaria o JCP de cada venda e emprestimo numa conta com varias
    /// (mesma coexistencia de 232/628: suas paginas OWNED_TRANSFER).</summary>
    private void GravarOsDividendos(System.Collections.Generic.List<(string Ide, long Empresa, int Competencia, int Caixa, string Tipo)> foto,
        long conta, int gravados)
    {
        UltimosDividendosLigados = 0;
        UltimosDividendosAchados = 0;
        UltimosDividendosRecusados.Clear();
        // Results are reset before the early return, so an import that wrote nothing, or had no
        // dividend lines, reports zero links and no refusals instead of the numbers from the
        // previous import.
        if (gravados <= 0 || foto.Count == 0) return;
        var dividendos = new BRABELIX.App.Services.DividendoDoLancamento(_conn);
        foreach (var (ide, empresa, competencia, caixa, tipo) in foto)
        {
            // This uses the same lookup as the foreign-dividend pass: the id only exists after
            // saving, so the snapshot keeps the external id and the row is found again here. A
            // line that was not written, for example skipped as a duplicate, is passed over
            // without counting.
            var id = _conn.QuerySingleOrDefault<long?>(
                "SELECT id FROM lancamento WHERE conta_id=@conta AND id_externo=@ide ORDER BY id DESC LIMIT 1",
                new { conta, ide });
            if (id is null) continue;
            try
            {
                var resultado = dividendos.Ligar(id.Value, empresa, competencia, caixa, tipo);
                UltimosDividendosLigados++;
                if (resultado.Achada) UltimosDividendosAchados++;
            }
            catch (InvalidOperationException erro)
            {
                // A LISTA nao muda entre a previa e a gravacao nesta tela, mas a
                // barreira e' a MESMA: se o ANO nao cabe, ninguem liga, e o
                // registro diz — nao derruba a importacao (o resto ja esta na base).
                UltimosDividendosRecusados.Add(erro.Message);
            }
        }
    }

    /// <summary>A frase da base (<c>DividendoDoLancamento.FraseDaLigacao</c>):
    /// as recusas juntam as daqui (a empresa na mesma importacao) a las
    /// (ano/caixa fora da faixa).</summary>
    private string? FraseDosDividendos() =>
        (UltimosDividendosLigados > 0
            ? $" · {Plural.De(UltimosDividendosLigados, "dividendo ligado à empresa", "dividendos ligados às empresas")} em IRPF › Dividendo de PJ"
              + (UltimosDividendosAchados > 0 ? $" ({Plural.De(UltimosDividendosAchados, "já estava registrado lá e não foi duplicado", "já estavam registrados lá e não foram duplicados")})" : "")
            : "")
        + (UltimosDividendosRecusados.Count > 0
            ? $" · Atenção: {Plural.De(UltimosDividendosRecusados.Count, "dividendo ficou sem a empresa", "dividendos ficaram sem a empresa")}: {string.Join("; ", UltimosDividendosRecusados.Take(2))}"
            : null);

    /// <summary>Linha do exterior (398): a conta que recebe o arquivo e' do
    /// exterior → Aplicacao do exterior / IRPF &gt; Bens e renda no exterior. MESMO
    /// desenho do dividendo: liga a la' (o rendimento bruto convertido pelo
    /// PTAX-venda, o imposto pago la' fora e a aplicacao no log issue_exterior), o
    /// "Aplicar" liga linhas OPOSTAS por Valor+data+R$ junto das cotas.</summary>
    public int UltimosDividendosDoExterior { get; private set; }

    private bool ExteriorDisponivelNaBase
    {
        get
        {
            // The availability is read from the database once per view model and kept for later
            // calls.
            _exteriorDisponivel ??= new BRABELIX.App.Services.DividendoDoExterior(_conn).Disponivel;
            return _exteriorDisponivel.Value;
        }
    }

    /// <summary>A conta que RECEBE o arquivo (o destino, com o trancamento do perfil).</summary>
    private long? ContaDeDestino() => ContaMapeada ?? ContaEscolhida?.Id;

    /// <summary>As aplicacoes da conta escolhida no topo e a moeda do pais dela —
    /// UMA foto, igual a do dividendo (a parte 1 recalculava a cada linha).</summary>
    private (System.Collections.Generic.IReadOnlyList<BRABELIX.App.Services.DividendoDoExterior.AplicacaoOpcao> Opcoes,
        BRABELIX.App.Services.DividendoDoExterior.PaisOpcao? Pais) AplicacoesDaConta()
    {
        if (ContaDeDestino() is not { } conta || !ContaDeDestinoEhDoExterior())
            return (Array.Empty<BRABELIX.App.Services.DividendoDoExterior.AplicacaoOpcao>(), null);
        // The cache is keyed by the destination account. When ContaEscolhida or ContaMapeada
        // changes, it is also cleared so the country and options are read again.
        if (_aplicacoesDaConta is { } cache && cache.Item1 == conta) return (cache.Item2, cache.Item3);
        var servico = new BRABELIX.App.Services.DividendoDoExterior(_conn);
        var opcoes = servico.Opcoes(conta);
        var pais = servico.PaisDaConta(conta);
        _aplicacoesDaConta = (conta, opcoes, pais);
        return (opcoes, pais);
    }

    /// <summary>Desenha as opcoes e a moeda de uma linha do exterior; a escolha e
    /// a moeda que ja' foram (se ha), a moeda so sugerida.</summary>
    private void PreencherExterior(ItemOfxVM vm)
    {
        var (opcoes, pais) = AplicacoesDaConta();
        var antes = vm.AplicacaoDoExterior;
        vm.OpcoesDeAplicacaoDoExterior = opcoes;
        // A previous choice survives only if its Id still exists in the new options. Otherwise the
        // line is left with no choice. The suggested country is applied only when the user has not
        // picked one.
        vm.PorAplicacaoDoExterior(antes == null
            ? null
            : opcoes.FirstOrDefault(o => o.Id == antes.Id));
        if (vm.PaisDaAplicacaoDoExterior == null) vm.SugerirPaisDoExterior(pais);
        vm.NotificarDoExterior();
    }

    /// <summary>Troca de conta APOS escolher os dividendos (o TRANCAMENTO ja cuida
    /// de conta que perde o papo): as opcoes seguem a conta em tela e a moeda do
    /// pais dela vira o sugerido (a escolha, se houve, fica).</summary>
    private void LigarExteriorDaConta()
    {
        PropertyChanged += (_, e) =>
        {
            if (e.PropertyName is not (nameof(ContaEscolhida) or nameof(ContaMapeada))) return;
            _aplicacoesDaConta = null;
            foreach (var vm in Itens) PreencherExterior(vm);
        };
        // ...E para CADA linha que CHEGA: a pergunta aparece assim que a conta do
        // destino for do exterior — sem isso, a chegada da linha por cima de uma
        // conta do exterior ja escolhida nao recebia as opcoes nem a pergunta
        // (so' trocar de conta de novo destravava).
        Itens.CollectionChanged += (_, e) =>
        {
            if (e.NewItems == null) return;
            foreach (ItemOfxVM vm in e.NewItems)
            {
                vm.ExteriorDisponivel = ExteriorDisponivelNaBase;
                // ??= keeps a value that LigarEmpresaDaConta already set. The two handlers both run for
                // new items, in whatever order they were subscribed.
                vm.ContaDoExterior ??= ContaDeDestinoEhDoExterior;
                vm.CriarAplicacaoDoExteriorCommand ??= new RelayCommand(() => CriarAplicacaoDaLinha(vm));
                vm.PropertyChanged += (_, ev) =>
                {
                    if (ev.PropertyName is { } nome && ItemOfxVM.MudaAEmpresa.Contains(nome))
                        vm.NotificarDoExterior();
                };
                PreencherExterior(vm);
            }
        };
    }

    /// <summary>«Cadastrar a aplicacao…» da linha do exterior: cadastra (miuda, a
    /// decisao de menos) e deixa a nova ESCOLHIDA na linha do cadastro + da moeda
    /// do pais escolhido.</summary>
    private void CriarAplicacaoDaLinha(ItemOfxVM linha)
    {
        try { ExigirEscrita(); }
        catch (Exception erro) { linha.VozDoExterior = erro.Message; return; }
        // Registration needs a destination account, because the investment is created under that
        // account.
        if (ContaDeDestino() is not { } conta)
        {
            linha.VozDoExterior = "Escolha primeiro a conta que vai receber o arquivo. Nada foi gravado.";
            return;
        }
        var (aplicacao, mensagem) = new BRABELIX.App.Services.DividendoDoExterior(_conn).Cadastrar(
            linha.NomeDaAplicacaoDoExterior, conta, linha.TipoDaAplicacaoDoExterior?.GrupoECodigo,
            linha.PaisDaAplicacaoDoExterior?.Codigo);
        linha.VozDoExterior = mensagem;
        if (aplicacao == null) return;
        // The cache is cleared so the new investment shows up. Every line is refilled, and then
        // this line is pointed at the new option with First(), which throws if Opcoes(conta) does
        // not return it.
        _aplicacoesDaConta = null;
        foreach (var v in Itens) PreencherExterior(v);
        linha.PorAplicacaoDoExterior(linha.OpcoesDeAplicacaoDoExterior
            .First(o => o.Id == aplicacao.Id));
        // A fonte do cadastro e' a da LINHA ("Aplicacao nova"): so' e'
        // troca-de-aplicacao quando o nome conferiu digitado (PorAplicacaoDoExterior)
        linha.LimparAplicacaoNovaDoExterior();
    }

    /// <summary>A recusa de quem tem PAPO e nao veio dono.</summary>
    public static string RecusaSemAplicacao(string descricao, string data)
        => $"A linha «{descricao}» ({data}) é dividendo numa conta do exterior: diga «Qual aplicação» pagou (ou escolha «Cadastrar a aplicação…» na lista). Nada foi gravado.";

    /// <summary>O desenho da gravacao (incluso + avaliado): (ide, id,
    /// resultado_no_exterior). Sem aplicacao NENHUMA, o extrato nao anda (os
    /// botoes parados, mesmo desenho do dividendo). O valor retido la' fora (na
    /// mesma moeda dos R$ do imposto) le' aqui pelo mesmo vocabulario dos outros.</summary>
    private List<(string Ide, long Aplicacao, decimal? Resultado)> FotoDoExterior(long conta)
    {
        var foto = new List<(string, long, decimal?)>();
        var linhas = Itens.Where(i => i.VaiLigarExterior).ToList();
        if (linhas.Count == 0) return foto;
        var servico = new BRABELIX.App.Services.DividendoDoExterior(_conn);
        foreach (var i in linhas)
        {
            if (i.AplicacaoDoExteriorId is not { } aplicacao)
            {
                i.VozDoExterior = "Escolha de qual aplicação veio este dividendo (ou «Cadastrar a aplicação…»).";
                throw new InvalidOperationException(RecusaSemAplicacao(i.Descricao, i.DataFmt));
            }
            decimal? resultado = null;
            // A blank withheld amount means no tax abroad, so it is stored as null. Text that does
            // not parse as money refuses the import before anything is saved.
            if (!string.IsNullOrWhiteSpace(i.RetidoNoExterior))
            {
                var lido = DinheiroDigitado.Ler(i.RetidoNoExterior);
                if (!lido.EhOk)
                {
                    i.VozDoExterior = "Valor retido lá fora: " + lido.Mensagem;
                    throw new InvalidOperationException($"A linha «{i.Descricao}» ({i.DataFmt}): valor retido lá fora: {lido.Mensagem} Nada foi gravado.");
                }
                resultado = lido.Valor;
            }
            // This is the same refusal check that is applied again when linking after the save,
            // run here ahead of time so a rejected line stops the import before anything is
            // written.
            var recusa = servico.Recusa(conta, DataIso(i.Item.Transacao.DataIso),
                i.Item.Transacao.Valor, resultado, null, null);
            if (recusa != null)
            {
                i.VozDoExterior = recusa;
                throw new InvalidOperationException($"A linha «{i.Descricao}» ({i.DataFmt}): {recusa}");
            }
            foto.Add((i.Item.IdExterno!, aplicacao, resultado));
        }
        return foto;
    }

    /// <summary>Depois da gravacao: liga cada dividendo do exterior ao id de quem
    /// acabou de ser criado — MESMO <c>id_externo+conta_id</c>, MESMA recusa da
    /// tela (a aplicacao pode ter sido apagada entre uma delas). Sem duplicar e
    /// sem sujar: a mesma OFX, de novo, liga de novo.</summary>
    private void GravarOsDoExterior(List<(string Ide, long Aplicacao, decimal? Resultado)> foto, long conta, int gravados)
    {
        // Results are reset first, just as in the domestic-dividend pass, so stale counts are
        // never shown.
        UltimosDividendosDoExterior = 0;
        UltimosDividendosDoExteriorRecusados.Clear();
        if (gravados <= 0 || foto.Count == 0) return;
        var servico = new BRABELIX.App.Services.DividendoDoExterior(_conn);
        foreach (var (ide, aplicacao, resultado) in foto)
        {
            // The same statement file can be imported more than once into one account, so several
            // rows may share this id_externo; ORDER BY id DESC takes the newest, which is the row
            // this import just wrote. Without conta_id, a line with the same external id in
            // another account could be linked instead.
            var id = _conn.QuerySingleOrDefault<long?>(
                "SELECT id FROM lancamento WHERE conta_id=@conta AND id_externo=@ide ORDER BY id DESC LIMIT 1",
                new { conta, ide });
            if (id is null) continue;
            try { servico.Ligar(id.Value, aplicacao, resultado, null); UltimosDividendosDoExterior++; }
            catch (InvalidOperationException erro)
            {
                // A lista pode sumir entre a previa e a gravacao (alguem apagou a
                // aplicacao na tela Exterior) — a barreira e' a mesma: nao liga
                // errado, avisa; o resto ja esta na base e o <c>id_externo</c>
                // deixa ligar depois a mao.
                UltimosDividendosDoExteriorRecusados.Add(erro.Message);
            }
        }
    }

    /// <summary>Frase da parte do exterior no "Importar" (mesmo papo do
    /// dividendo, a tela certa e a certa em IRPF).</summary>
    private string? FraseDoExterior()
        => (UltimosDividendosDoExterior > 0
            ? $" · {Plural.De(UltimosDividendosDoExterior, "dividendo do exterior levado", "dividendos do exterior levados")} a IRPF › Bens e renda no exterior (o rendimento bruto e o imposto pago lá fora, ligados aos lançamentos)"
            : "")
        + (UltimosDividendosDoExteriorRecusados.Count > 0
            ? $" · Atenção: {Plural.De(UltimosDividendosDoExteriorRecusados.Count, "dividendo do exterior ficou fora da tela Exterior", "dividendos do exterior ficaram fora da tela Exterior")}: {string.Join("; ", UltimosDividendosDoExteriorRecusados.Take(2))} Edite a linha no Extrato (Editar)."
            : null);

    /// <summary>Palavras que contam do <b>nome geral</b> de uma aplicacao ("Fundo
    /// de Investimento": 2+ palavras, nao genericas — uma so' pode ser catalogo
    /// de ALGUMA coisa), normalizadas. O PAPO esta em
    /// <c>BRABELIX.Data.Repositories</c> (parte 2, item 385):
    /// a compra usa o mesmo teste da venda, e a palavra do papo de dentro nao
    /// entra — "Guardado no Fundo Monde Gold"/"Fundo Santander" ja davam 1 de 2
    /// na ida.</summary>
    public static IReadOnlyList<string> PalavrasDoNome(string nome)
        => RegraDeCategoriaRepository.Normalizar(nome)
            .Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Where(p => p.Length >= 3 && !PalavrasQueNaoNomeiam.Contains(p)
                        && !RegraDeCategoriaRepository.ChaveGenerica(p))
            .Distinct(StringComparer.Ordinal)
            .ToList();

    /// <summary>(batidas, total) do marcado na descricao — o contador visivel do
    /// papo do nome geral (escondido com o nome vazio ou com 1 palavra so).</summary>
    public static (int Batidas, int Total) NomeNaDescricao(string nome, string descricao)
    {
        var palavras = PalavrasDoNome(nome);
        if (palavras.Count == 0) return (0, 0);
        var linha = new HashSet<string>(
            RegraDeCategoriaRepository.Normalizar(descricao)
                .Split(' ', StringSplitOptions.RemoveEmptyEntries), StringComparer.Ordinal);
        return (palavras.Count(linha.Contains), palavras.Count);
    }
}
