using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.Input;
using Dapper;
using BRABELIX.App.Services;
using BRABELIX.Data.Domain;
using BRABELIX.Data.Repositories;
using Microsoft.Data.Sqlite;

namespace BRABELIX.App.ViewModels;

/// <summary>Tela de declarações: uma caixinha de texto para escrever o ano (que já vem
/// preenchido com o do IRPF mais próximo, ou o ano corrente) e os botões "Criar declaração" e
/// "Ligar todas (do ano)", além dos membros (declarante e dependentes) da declaração escolhida.
///
/// <para>O cálculo continua inteiro no motor e nos services; este ViewModel só abre a conexão
/// (que pertence ao app) e repassa o comando do usuário a ele. Todo caminho que grava
/// passa antes pela guarda de escrita.</para></summary>
public sealed class DeclaracoesViewModel : ViewModelBase
{
    private readonly SqliteConnection _conn;
    private readonly DeclaracaoRepository _declaracoes;
    private readonly UnidadeDeclaratoriaRepository _unidades;
    private readonly ApuracaoRepository _apuracoes;
    private readonly DeclaracaoMembroRepository _membros;
    private readonly PessoaRepository _pessoas;
    private readonly string? _hojeIso;

    public ObservableCollection<DeclaracaoLinha> Declaracoes { get; } = new();
    public ObservableCollection<UnidadeDeclaratoria> Unidades { get; } = new();
    public bool Vazio => Declaracoes.Count == 0;
    public string QuantasFmt => Plural.De(Declaracoes.Count, "Espelho da declaração", "Espelhos da declaração");
    /// <summary>
    /// With no declarations the placeholder avoids Max on an empty sequence, which would throw.
    /// </summary>
    public string UltimoAnoFmt => Declaracoes.Count == 0 ? "—" : Declaracoes.Max(d => d.D.Ano).ToString();
    public string MensagemVazio => Unidades.Count == 0
        ? "Ninguém que declara está cadastrado — cadastre a pessoa que declara em «Pessoas» primeiro."
        : "Nenhum ano aberto no Espelho. Sem ele, as fichas do ano não têm onde se apoiar e as " +
          "telas mostram o bem INTEIRO em vez da sua fração.";

    private int _ano;
    /// <summary>O ano do IRPF a criar — já vem o sugerido (<see cref="DeclaracaoDoAno.AnoPadrao"/>)
    /// e a pessoa o escreve por cima. Se mexer no ano depois de uma pergunta já aberta sobre ele,
    /// a pergunta se desfaz: dela valia o ano antigo.</summary>
    public int Ano { get => _ano; set { if (SetProperty(ref _ano, value) && _perguntaDoAno) FecharPergunta(); } }

    private string? _pergunta;
    /// <summary>A pergunta que está sendo feita à pessoa (nula quando não há):
    /// <list type="bullet">
    /// <item>do ANO — sem <see cref="RotuloDaAlternativa"/>: o ano escrito pede confirmação, e
    /// «não» não grava nada;</item>
    /// <item>do MEMBRO (a exceção da pergunta 349) — com alternativa: tirar a declaração própria
    /// e registrar como dependente, ou manter as duas.</item>
    /// </list></summary>
    public string? Pergunta { get => _pergunta; private set { if (SetProperty(ref _pergunta, value)) { OnPropertyChanged(nameof(TemPergunta)); OnPropertyChanged(nameof(TemPerguntaDoAno)); OnPropertyChanged(nameof(TemPerguntaDoMembro)); } } }
    /// <summary>O card é o do ANO e não o do membro?</summary>
    public bool TemPerguntaDoAno => TemPergunta && _perguntaDoAno;
    public bool TemPerguntaDoMembro => TemPergunta && !_perguntaDoAno;
    public bool TemPergunta => !string.IsNullOrEmpty(Pergunta);
    private string _rotuloDoSim = "Sim";
    public string RotuloDoSim { get => _rotuloDoSim; private set => SetProperty(ref _rotuloDoSim, value); }
    private string? _rotuloDaAlternativa;
    public string? RotuloDaAlternativa { get => _rotuloDaAlternativa; private set { if (SetProperty(ref _rotuloDaAlternativa, value)) OnPropertyChanged(nameof(TemAlternativa)); } }
    public bool TemAlternativa => !string.IsNullOrEmpty(RotuloDaAlternativa);

    private Action? _aoSim;
    private Action? _aoAlternativa;
    /// <summary>
    /// Resultado is cleared so an old message does not sit beside the new question; Pergunta is set
    /// last because TemPergunta and the two card flags read _perguntaDoAno and the labels when it
    /// raises its change notifications.
    /// </summary>
    private void Perguntar(string pergunta, string sim, Action aoSim, string? alternativa = null, Action? aoAlternativa = null, bool doAno = false)
    { _aoSim = aoSim; _aoAlternativa = aoAlternativa; _perguntaDoAno = doAno; RotuloDoSim = sim; RotuloDaAlternativa = alternativa; Pergunta = pergunta; Resultado = null; }
    /// <summary>
    /// RotuloDoSim is left as it was: the next Perguntar always sets it again before the card
    /// shows.
    /// </summary>
    private void FecharPergunta() { _aoSim = _aoAlternativa = null; _perguntaDoAno = false; Pergunta = null; RotuloDaAlternativa = null; }
    /// <summary>A pergunta aberta é a do ANO (sem alternativa) ou a do membro (com alternativa)?</summary>
    private bool _perguntaDoAno;
    /// <summary>
    /// The action is copied before FecharPergunta clears it; invoking it afterwards lets the action
    /// open a new question (as the year confirmation does through Criar) without that question
    /// being wiped by the close.
    /// </summary>
    public RelayCommand ResponderSimCommand => _cmdSim ??= new(() => { var a = _aoSim; FecharPergunta(); a?.Invoke(); });
    private RelayCommand? _cmdSim;
    /// <summary>
    /// Same order as the "Sim" command: copy, close, then run, so the chosen alternative can set
    /// Resultado or ask again freely.
    /// </summary>
    public RelayCommand ResponderAlternativaCommand => _cmdAlternativa ??= new(() => { var a = _aoAlternativa; FecharPergunta(); a?.Invoke(); });
    private RelayCommand? _cmdAlternativa;
    public RelayCommand ResponderNaoCommand => _cmdNao ??= new(() => { FecharPergunta(); Resultado = "Nada foi gravado."; });
    private RelayCommand? _cmdNao;

    /// <summary>Navegação injetada pelo MainWindow (leva ao Espelho aberto). Quem não usa o
    /// MainWindow (testes) deixa nulo e a navegação é simplesmente ignorada.</summary>
    public Func<string, string?>? Navegar { get; set; }

    /// <summary>"Ano confirmado pela pessoa": a <see cref="Pergunta"/> do ano oferece "Sim, o ano é
    /// Y" para o ano escrito que pede confirmação — e, com a pessoa tendo dito sim, grava SEM
    /// perguntar de novo.</summary>
    private int? _anoConfirmado;

    private UnidadeDeclaratoria? _unidade;
    public UnidadeDeclaratoria? Unidade { get => _unidade; set => SetProperty(ref _unidade, value); }

    private DeclaracaoLinha? _selecionada;
    /// <summary>A declaração escolhida na lista: é dela que saem os membros que <see cref="AdicionarDependenteCommand"/> e
    /// <see cref="RemoverMembroCommand"/> mexem.</summary>
    public DeclaracaoLinha? Selecionada { get => _selecionada; set { SetProperty(ref _selecionada, value); RecarregarMembros(); } }

    /// <summary>As pessoas do cadastro que podem ser membro. Uma <i>empresa</i> fica de fora da
    /// lista: na declaração, membro é pessoa <b>física</b>.</summary>
    public ObservableCollection<Pessoa> Pessoas { get; } = new();

    private Pessoa? _pessoaParaMembro;
    public Pessoa? PessoaParaMembro { get => _pessoaParaMembro; set => SetProperty(ref _pessoaParaMembro, value); }

    private MembroLinha? _membroSelecionado;
    public MembroLinha? MembroSelecionado { get => _membroSelecionado; set => SetProperty(ref _membroSelecionado, value); }

    public ObservableCollection<MembroLinha> Membros { get; } = new();
    public string MembrosTxt => Selecionada is null ? "escolha uma declaração para ver quem soma nela"
        : Membros.Count == 0 ? "sem membros — nenhuma apuração por pessoa é alcançada"
        : "quem soma: " + string.Join(" · ", Membros.Select(m => m.Rotulo));

    private void RecarregarMembros()
    {
        Membros.Clear();
        if (Selecionada is not null)
            foreach (var m in _membros.Da(Selecionada.Id))
                Membros.Add(new MembroLinha(m, _pessoas.Obter(m.PessoaId)?.Nome ?? $"pessoa #{m.PessoaId}"));
        OnPropertyChanged(nameof(MembrosTxt));
    }

    private string? _resultado;
    public string? Resultado { get => _resultado; private set => SetProperty(ref _resultado, value); }

    public RelayCommand CriarCommand { get; }
    public RelayCommand LigarDoAnoCommand { get; }
    public RelayCommand AdicionarDependenteCommand => _cmdAdicionarDependenteCommand ??= new(() =>
    {
        try { ExigirEscrita();
            if (Selecionada is null) { Resultado = "Escolha a declaração na lista antes de adicionar um dependente."; return; }
            if (PessoaParaMembro is null) { Resultado = "Escolha a pessoa que entra como dependente."; return; }
            if (PessoaParaMembro.Natureza == "juridica") { Resultado = $"«{PessoaParaMembro.Nome}» é uma empresa, e dependente é pessoa física. Nada foi gravado."; return; }
            // The membership check reads the store, not the displayed Membros, so it sees rows
            // written since the last reload.
            var ja = _membros.Da(Selecionada.Id).FirstOrDefault(m => m.PessoaId == PessoaParaMembro.Id);
            if (ja is not null) { Resultado = $"«{PessoaParaMembro.Nome}» já é membro desta declaração ({ja.PapelNaDeclaracao})."; return; }
            // A mesma pessoa não pode ser dependente e ter declaração própria no mesmo ano
            // (Ajuda do IRPF 2026, p. 48). Antes de registrar o dependente, confere: se ela
            // tem declaração própria no ano da ficha, pergunta o que fazer — e a exceção (a
            // dependência começa ou termina naquele ano) é a que deixa as duas.
            var propria = PropriaNoAno(PessoaParaMembro.Id, Selecionada.Ano);
            if (propria is not null)
            {
                // Person and declaration are captured now because the answer runs later, when the
                // selections may have changed.
                var pessoa = PessoaParaMembro; var decl = Selecionada;
                Perguntar($"«{pessoa.Nome}» tem declaração própria de {decl.Ano}. A mesma pessoa " +
                    $"não pode ser dependente e ter declaração própria no mesmo ano " +
                    $"(Perguntas e Respostas do IRPF 2026, pergunta 349; Ajuda do IRPF 2026, p. 48), " +
                    $"exceto quando a dependência começa ou termina em {decl.Ano}.",
                    "Tirar a declaração própria e registrar como dependente", () => RegistrarDependente(pessoa, decl, propria),
                    $"A dependência começa ou termina em {decl.Ano}: manter as duas",
                    () => RegistrarDependente(pessoa, decl, excecao: true));
                // The dependent is not recorded here; only the answer to the question records it.
                return;
            }
            RegistrarDependente(PessoaParaMembro, Selecionada);
        } catch (Exception e) { Resultado = "Não deu para adicionar: " + e.Message; }
    });
    private RelayCommand? _cmdAdicionarDependenteCommand;

    /// <summary>A declaração própria da pessoa no ano (a de uma unidade declaratória dela), se
    /// houver.</summary>
    private Declaracao? PropriaNoAno(long pessoaId, int ano)
    {
        // A person may have more than one declaring unit, so all their unit ids are collected
        // before searching that year's declarations.
        var unidades = _unidades.Listar().Where(u => u.PessoaId == pessoaId).Select(u => u.Id).ToHashSet();
        // Only the first match is returned; with more than one own declaration in the year, the
        // others are not considered.
        return _declaracoes.Listar().FirstOrDefault(d => d.Ano == ano && unidades.Contains(d.UnidadeDeclaratoriaId));
    }

    private void RegistrarDependente(Pessoa pessoaParaMembro, DeclaracaoLinha selecionada, Declaracao? tirar = null, bool excecao = false)
    {
        try { ExigirEscrita();
            string? tirou = null;
            if (tirar is not null)
            {
                // A refusal from removing the own declaration stops everything before any
                // dependency link is opened.
                var recusa = new DeclaracaoDoAno(_conn).TirarDeclaracaoPropria(tirar.Id);
                if (recusa is not null) { Resultado = $"«{pessoaParaMembro.Nome}» não entrou como dependente: {recusa} Nada foi gravado."; return; }
                tirou = $" A declaração própria de {selecionada.Ano} de «{pessoaParaMembro.Nome}» saiu";
                // Só abre o vínculo no cadastro se a declaração tem titular e a pessoa ainda
                // não é dependente de ninguém no fim do ano.
                var vinculos = new BRABELIX.Data.Services.VinculoDependenciaService(_conn);
                // The link is opened only when the declaration has a holder and the person has no
                // holder on 31 December of that year; e.g. for 2025 the link runs from
                // "2025-01-01" to "2025-12-31".
                if (selecionada.PessoaId is { } titularDaDeclaracao &&
                    vinculos.TitularEm(
                        pessoaParaMembro.Id, $"{selecionada.Ano:D4}-12-31") is null)
                {
                    vinculos.Abrir(
                        pessoaParaMembro.Id, titularDaDeclaracao, $"{selecionada.Ano:D4}-01-01", $"{selecionada.Ano:D4}-12-31",
                        $"dependente na declaração de {selecionada.Ano}", true);
                    tirou += $"; no cadastro, ela é dependente de {selecionada.Declarante} em " +
                             $"{selecionada.Ano} (os outros anos ficam como estavam)";
                }
                // The period closes the sentence whether or not the link was opened.
                tirou += ".";
            }
            Recarregar();
            // Recarregar rebuilds every row, so the selection is re-pointed to the fresh instance
            // with the same id, falling back to the captured one if it vanished.
            Selecionada = Declaracoes.FirstOrDefault(l => l.Id == selecionada.Id) ?? selecionada;
            // The person list is rebuilt as well; the matching fresh instance is restored so the
            // follow-up step sees the same person.
            PessoaParaMembro = Pessoas.FirstOrDefault(p => p.Id == pessoaParaMembro.Id) ?? pessoaParaMembro;
            AdicionarDependenteDepoisDasPerguntas(excecao, tirou);
        } catch (Exception e) { Resultado = "Não deu para adicionar: " + e.Message; }
    }

    private void AdicionarDependenteDepoisDasPerguntas(bool excecao, string? tirou)
    {
            // The selection can have been cleared between the question and the answer, so nothing
            // is done then.
            if (Selecionada is null || PessoaParaMembro is null) return;
            ExigirEscrita();
            // A holder change is attempted only when the declaration has a holder other than the
            // person being added; with no holder, troca stays null and the step is skipped.
            BRABELIX.Data.Services.VinculoDependenciaService.TrocaNoAno? troca =
                Selecionada.PessoaId is { } titularDaDeclaracao && titularDaDeclaracao != PessoaParaMembro.Id
                ? new BRABELIX.Data.Services.VinculoDependenciaService(_conn).TrocarDeTitularNoAno(PessoaParaMembro.Id, titularDaDeclaracao, Selecionada.Ano) : null;
            // A refused change stops before any member is removed or inserted.
            if (troca is not null && !troca.Trocou)
            {
                Resultado = $"«{PessoaParaMembro.Nome}» não entrou na declaração de {Selecionada.Ano}: {troca.Recusa}. Nada foi gravado.";
                return;
            }
            // Um dependente fica em uma declaração só por ano: antes de registrar, tira a pessoa
            // das outras declarações do mesmo ano em que ela já está (salvo onde é declarante).
            var outrasNoAno = new List<string>();
            foreach (var outra in _declaracoes.Listar().Where(d => d.Ano == Selecionada.Ano && d.Id != Selecionada.Id))
            {
                // Rows where the person is declarant are kept: only dependent roles move between
                // declarations of the same year.
                foreach (var noutra in _membros.Da(outra.Id).Where(m => m.PessoaId == PessoaParaMembro.Id && m.PapelNaDeclaracao != "declarante"))
                {
                    _membros.Remover(noutra.Id);
                    // Names come from the loaded rows; a declaration missing from them is named by
                    // its id.
                    outrasNoAno.Add(Declaracoes.FirstOrDefault(l => l.Id == outra.Id)?.Declarante ?? $"declaração #{outra.Id}");
                }
            }
            _membros.Inserir(DeclaracaoMembro.Novo(Selecionada.Id, PessoaParaMembro.Id, "dependente"));
            RecarregarMembros();
            // The previous holder is looked up only after a change that happened, for the message.
            var anteriorNoCad = troca is { Trocou: true } ? _pessoas.Obter(troca.TitularAnterior)?.Nome : null;
            Resultado = $"«{PessoaParaMembro.Nome}» entrou como DEPENDENTE na declaração de {Selecionada.Ano} — " +
                $"as apurações dessa pessoa passam a ser alcançadas por «ligar as apurações do ano»." +
                (outrasNoAno.Count > 0 ? $" Essa pessoa saiu da declaração de {Selecionada.Ano} de {string.Join(", ", outrasNoAno.Distinct())}: um dependente fica em uma declaração só no ano." : "")
                + (anteriorNoCad is not null ? $" Em {Selecionada.Ano}, deixa de ser dependente de {anteriorNoCad}; os outros anos ficam como estavam (em {Selecionada.Ano + 1}, volta a {anteriorNoCad}, até outra troca)." : "")
                + tirou + (excecao ? $" A declaração própria de {Selecionada.Ano} ficou: a dependência começa ou termina no ano (a exceção da pergunta 349). Confira, em cada Espelho, o que é do período de cada uma." : "");
    }

    public RelayCommand RemoverMembroCommand => _cmdRemoverMembroCommand ??= new(() =>
    {
        try { ExigirEscrita();
            if (Selecionada is null || MembroSelecionado is null) { Resultado = "Escolha a declaração e o membro a remover."; return; }
            // The declarant is never removed, so a declaration always keeps exactly one.
            if (MembroSelecionado.M.PapelNaDeclaracao == "declarante") { Resultado = "O DECLARANTE não sai: a declaração tem exatamente um."; return; }
            var nomeSai = MembroSelecionado.Nome; var pessoaSai = MembroSelecionado.M.PessoaId;
            // Com titular na declaração, o vínculo de dependência do ano sai também do cadastro.
            var cadastrada = false;
            // With a holder, the year's dependency link is removed first; a refusal returns before
            // the member row is deleted, so nothing changes. cadastrada reports whether that link
            // existed.
            if (Selecionada.PessoaId is { } titularSai) { var recusa = new BRABELIX.Data.Services.VinculoDependenciaService(_conn).TirarDoAno(pessoaSai, titularSai, Selecionada.Ano, out cadastrada); if (recusa is not null) { Resultado = $"«{nomeSai}» não saiu da declaração de {Selecionada.Ano}: {recusa}. Nada foi gravado."; return; } }
            _membros.Remover(MembroSelecionado.M.Id);
            // The removed row no longer exists, so the selection is cleared before the list is
            // reloaded.
            MembroSelecionado = null;
            RecarregarMembros();
            // Se a pessoa segue marcada como dependente sem período, a tela diz onde acertar.
            var semPeriodo = !cadastrada && Dapper.SqlMapper.ExecuteScalar<long>(_conn,
                "SELECT count(*) FROM pessoa WHERE id=@pessoaDoMembro AND dependente_irpf=1", new { pessoaDoMembro = pessoaSai }) > 0;
            Resultado = $"«{nomeSai}» saiu da declaração de {Selecionada.Ano}: o que é dessa pessoa " +
                $"deixa o Espelho do ano, e os outros anos ficam como estavam." +
                (semPeriodo ? " No cadastro, a pessoa segue marcada como dependente, sem período: " +
                    "acerte em Cadastros › Pessoas e dependentes." : "");
        } catch (Exception e) { Resultado = "Não deu para remover: " + e.Message; }
    });
    private RelayCommand? _cmdRemoverMembroCommand;

    public DeclaracoesViewModel(SqliteConnection conn, string? hojeIso = null)
    {
        _conn = conn; _hojeIso = hojeIso;
        _declaracoes = new(conn); _unidades = new(conn); _apuracoes = new(conn); _membros = new(conn); _pessoas = new(conn);
        // The suggested year comes from the screen's date, so tests can pass hojeIso for a fixed
        // year.
        _ano = DeclaracaoDoAno.AnoPadrao(HojeDaTela.De(hojeIso));
        CriarCommand = new(() => Criar());
        LigarDoAnoCommand = new(() => LigarAsDoAno());
        Recarregar();
    }

    /// <summary>Recarrega a lista de declarações (depois de criar ou de ligar).</summary>
    public void Recarregar()
    {
        Unidades.Clear();
        foreach (var u in _unidades.Listar()) Unidades.Add(u);
        // ??= keeps a unit already chosen; only the first load picks the first unit, and the field
        // is set without notifying.
        _unidade ??= Unidades.FirstOrDefault();
        Pessoas.Clear();
        // Companies ("juridica") are left out, matching the rule that a member is a natural
        // person.
        foreach (var p in _pessoas.Listar().Where(p => p.Natureza != "juridica")) Pessoas.Add(p);
        // The id is read before the rows are replaced, since the old instances are discarded.
        long? idSel = _selecionada?.Id;
        Declaracoes.Clear();
        foreach (var d in _declaracoes.Listar())
            Declaracoes.Add(new DeclaracaoLinha(d,
                Unidades.FirstOrDefault(u => u.Id == d.UnidadeDeclaratoriaId)?.Rotulo ?? "—",
                _apuracoes.DaDeclaracao(d.Id).Count,
                Unidades.FirstOrDefault(u => u.Id == d.UnidadeDeclaratoriaId)?.PessoaId));
        // Recarregar não pode trocar o que a pessoa escolheu: as linhas são entidades NOVAS a
        // cada carga. Achar a MESMA declaração (pelo id) e entregar esta instância mantém a
        // escolha estável.
        if (idSel is { } idv &&
            Declaracoes.FirstOrDefault(l => l.Id == idv) is { } reescolhida &&
            !ReferenceEquals(reescolhida, _selecionada)) Selecionada = reescolhida;
        // These are computed from the collections, so they are notified by hand after each reload.
        foreach (var p in new[] { nameof(Vazio), nameof(MensagemVazio), nameof(Unidades), nameof(QuantasFmt), nameof(UltimoAnoFmt) })
            OnPropertyChanged(p);
    }

    /// <summary>Cria a declaração para (unidade escolhida, ano escrito) — e abre o Espelho dela,
    /// onde é feito o trabalho. Um ano recusado por <see cref="DeclaracaoDoAno.RecusaDoAno"/> não
    /// grava nada; um ano que pede confirmação abre a pergunta do ano antes de gravar. Se a
    /// unidade já tem o Espelho do ano, abre o existente.</summary>
    public BRABELIX.Data.Domain.Declaracao? Criar()
    {
        ExigirEscrita();
        if (Unidade is null) { Resultado = "Cadastre uma pessoa que declara em «Pessoas» primeiro."; return null; }
        var ano = Ano;
        var recusa = DeclaracaoDoAno.RecusaDoAno(ano);
        if (recusa is not null) { Resultado = recusa; return null; }
        var hoje = HojeDaTela.De(_hojeIso);
        // A year that needs confirmation returns null here and writes nothing until the person
        // answers "Sim".
        if (DeclaracaoDoAno.AnoPedeConfirmacao(ano, hoje) && _anoConfirmado != ano)
        {
            Perguntar(DeclaracaoDoAno.PerguntaDoAno(ano, hoje), $"Sim, o ano é {ano}", () =>
            {
                // The confirmed year is remembered before re-entering Criar, so the second pass
                // skips the question for this exact year; typing another year asks again.
                _anoConfirmado = ano;
                Criar();
            }, doAno: true);
            return null;
        }

        var unidade = Unidade;
        var (decl, texto) = new DeclaracaoDoAno(_conn).Criar(unidade, ano);
        // When the service returns no declaration, the unit may already have one for the year;
        // that existing one is then selected and opened instead of reporting only the service
        // text.
        var existente = decl ?? _declaracoes.Listar().FirstOrDefault(x => x.UnidadeDeclaratoriaId == unidade.Id && x.Ano == ano);
        Resultado = decl is null && existente is not null
            ? $"«{unidade.Rotulo}» já tem o Espelho de {ano}."
            : texto;
        // No new and no existing declaration means nothing to open, so the list is not reloaded.
        if (existente is null) return null;
        Recarregar();
        Selecionada = Declaracoes.FirstOrDefault(l => l.Id == existente.Id);
        // The navigation error is appended, keeping the creation message visible.
        if (Navegar is not null && Selecionada is { } sel && Navegar(sel.RotaDoEspelho) is { } erroCriar) Resultado += " O Espelho não abriu: " + erroCriar;
        return decl;
    }

    /// <summary>Liga as apurações do ano à declaração escolhida — o resultado vai por extenso na
    /// tela. Devolve quantas foram ligadas agora.</summary>
    public int LigarAsDoAno()
    {
        // This path checks Barrado instead of calling ExigirEscrita, so a blocked write becomes a
        // message and 0, not an exception.
        if (Barrado(out var por)) { Resultado = por; return 0; }
        if (Selecionada is null) { Resultado = "Escolha uma declaração na lista."; return 0; }
        var (n, texto) = new DeclaracaoDoAno(_conn).LigarAsDoAno(Selecionada.Id, Selecionada.Ano);
        Resultado = texto;
        Recarregar();
        return n;
    }
}
