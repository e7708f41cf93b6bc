using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.Input;
using BRABELIX.App.Services;
using BRABELIX.Data.Repositories;
using BRABELIX.Data.Services;
using Microsoft.Data.Sqlite;

namespace BRABELIX.App.ViewModels;

/// <summary>
/// As regras de categorização automática: lista, criação, edição, remoção e
/// aplicação nos lançamentos sem categoria.
/// </summary>
/// <remarks>
/// Cada categoria escolhida no extrato ou na importação vira uma regra; a
/// lista existe para a usuária ver, corrigir e, se for o caso, apagar as
/// regras, e também criar uma por conta própria.
/// </remarks>
public sealed class RegrasDeCategoriaViewModel : ViewModelBase
{
    private readonly SqliteConnection _conn;
    private readonly MotorDeRegrasDeCategoria _motor;
    private readonly CategoriaRepository _cats;
    private static readonly CultureInfo Br = new("pt-BR");

    public RegrasDeCategoriaViewModel(SqliteConnection conn)
    {
        _conn = conn;
        _motor = new MotorDeRegrasDeCategoria(conn);
        _cats = new CategoriaRepository(conn);
        _operadorEscolhido = Operadores[0];
        _valorEscolhido = TiposDeValor[0];
        Recarregar();
        // Sem regra nenhuma, o que a tela pede é a regra nova: o formulário já
        // vem aberto. Aberto pelo campo no construtor, cai fora dos avisos de
        // propriedade.
        _formularioAberto = Regras.Count == 0;
    }

    private bool _formularioAberto;
    /// <summary>O formulário está aberto? Fechá-lo com uma regra aberta solta a regra e limpa os campos.</summary>
    public bool FormularioAberto
    {
        get => _formularioAberto;
        set
        {
            // The setter only reacts to a real change: assigning the same value does not clear
            // anything.
            if (!SetProperty(ref _formularioAberto, value)) return;
            if (!value && Selecionada is not null)
            {
                Selecionada = null;
                LimparFormulario();
            }
        }
    }

    /// <summary>Há regra para mostrar?</summary>
    public bool Vazio => Regras.Count == 0;

    // As regras vão para a lista JÁ na ordem dela, e a lista não reordena.
    public ObservableCollection<RegraDeCategoriaVM> Regras { get; } = [];

    public string QuantosFmt => Plural.De(Regras.Count, "regra", "regras");
    public string MensagemVazio =>
        "Nenhuma regra ainda. Cada categoria que você escolhe no extrato ou na importação vira uma regra, e " +
        "você também pode criar uma abaixo.";

    public string Explicacao =>
        "A regra mais específica vence: «descrição é» vale mais que «começa com», que vale mais que «contém»; " +
        "conta e valor somam pontos; no empate, vale a mais nova. A regra nunca troca a categoria de um " +
        "lançamento que já tem uma. Detalhes na Ajuda (F1).";

    private string? _resultado;
    /// <summary>Retorno da remoção.</summary>
    public string? Resultado { get => _resultado; private set => SetProperty(ref _resultado, value); }

    /// <summary>
    /// As categorias que uma regra pode pôr: as ativas que não têm filhas, em
    /// ordem de nome.
    /// </summary>
    public IReadOnlyList<CategoriaParaRegra> Categorias { get; private set; } = [];

    /// <summary>Operadores da caixa nova: a palavra para a descrição e o código do banco.</summary>
    public IReadOnlyList<OpcaoDaRegra> Operadores { get; } =
    [
        new("e", "é", null),
        new("comeca", "começa com", null),
        new("contem", "contém", null)
    ];

    /// <summary>Qual operador a caixa nova está usando. Nunca nula: o banco só aceita os três.</summary>
    public OpcaoDaRegra OperadorEscolhido
    {
        get => _operadorEscolhido;
        // A null, which a ComboBox can send when it loses its selection, is ignored, so the last
        // operator chosen is kept.
        set { if (value is not null) SetProperty(ref _operadorEscolhido, value); }
    }

    private string _textoNovo = "";
    /// <summary>O texto da descrição que a regra procura, como está na tela.</summary>
    public string TextoNovo { get => _textoNovo; set => SetProperty(ref _textoNovo, value ?? ""); }

    /// <summary>
    /// As contas para escopar a regra: «qualquer conta» (a regra vale para todas)
    /// e cada conta ativa. O banco guarda null no escopo de conta para o «qualquer».
    /// </summary>
    public IReadOnlyList<OpcaoDaRegra> Contas { get; private set; } = [];

    /// <summary>Qual conta a caixa nova está escopando: «qualquer conta» ou uma.</summary>
    public OpcaoDaRegra? ContaEscolhida
    {
        get => _contaEscolhida;
        set
        {
            // PertinenciaDaRegra depends on the account, so it is announced only when the account
            // actually changes.
            if (value is not null && SetProperty(ref _contaEscolhida, value))
                OnPropertyChanged(nameof(PertinenciaDaRegra));
        }
    }

    /// <summary>
    /// Para a conta escopada na caixa nova, quais categorias o que já chegou dela
    /// colocou: a usuária sabe o que aquela conta costuma trazer antes de escolher
    /// a categoria da regra. Sem conta escolhida, ou se a consulta falhar, nada.
    /// </summary>
    public PertinenciaDeCategorias? PertinenciaDaRegra
    {
        get
        {
            // The value is read again on every change of ContaEscolhida and runs a query each
            // time. «qualquer conta», which has no ContaId, shows nothing.
            if (ContaEscolhida?.ContaId is not { } conta)
                return null;
            // Any failure of the query becomes null, so the hint just does not appear and the
            // screen is never brought down by it.
            try { return CategoriasPertinentes.Para(_conn, conta); }
            catch (Exception) { return null; }
        }
    }

    private OpcaoDaRegra _operadorEscolhido;
    private OpcaoDaRegra? _contaEscolhida;
    private RegraDeCategoriaVM? _selecionada;

    /// <summary>A regra aberta para editar, ou null quando a tela está criando uma nova.</summary>
    public RegraDeCategoriaVM? Selecionada
    {
        get => _selecionada;
        set
        {
            if (!SetProperty(ref _selecionada, value)) return;
            // These six properties all depend only on Selecionada, so any new property that
            // depends on it must be added to this list.
            foreach (var p in new[]
                     {
                         nameof(TemSelecionada), nameof(EditandoRegra), nameof(CriandoRegra),
                         nameof(TituloDoFormulario), nameof(RotuloDoGravar), nameof(NomeDoGravar)
                     })
                OnPropertyChanged(p);
        }
    }

    /// <summary>Há uma regra aberta?</summary>
    public bool TemSelecionada => Selecionada is not null;

    /// <summary>O formulário grava uma regra existente: título, botão e dica mudam de tom, e «Criar a regra» viraria mentira.</summary>
    public bool EditandoRegra => Selecionada is not null;

    /// <summary>A tela está criando uma regra nova: os campos estão vazios e «Gravar» cria.</summary>
    public bool CriandoRegra => Selecionada is null;

    /// <summary>
    /// O título do formulário: a regra nova, ou a regra aberta pela sua chave.
    /// </summary>
    public string TituloDoFormulario => Selecionada switch
    {
        not null => $"Editar a regra «{Selecionada.Chave}»",
        _ => "Nova regra"
    };

    public string RotuloDoGravar => CriandoRegra ? "Criar a regra" : "Gravar a regra";
    public string NomeDoGravar => CriandoRegra ? "Criar a regra com estas condições e ações" : "Gravar as condições e as ações desta regra";

    /// <summary>Vazia é a regra nova; aberta, a regra aberta para editar.</summary>
    private void LimparFormulario()
    {
        TextoNovo = "";
        NomeNovo = "";
        EtiquetaNova = "";
        ValorDeTexto = "";
        ValorAteTexto = "";
        OperadorEscolhido = Operadores[0];
        ValorEscolhido = TiposDeValor[0];
        // Contas is empty only before the first Recarregar; after that it always holds «qualquer
        // conta».
        if (Contas.Count > 0) ContaEscolhida = Contas[0];
        CategoriaNova = null;
    }

    private void AbrirParaEditar(RegraDeCategoriaVM r)
    {
        Selecionada = r;
        var g = r.Regra;
        // If the operator stored in the rule is not one of the three codes, the form falls back to
        // «é»; saving then would write «é».
        OperadorEscolhido = Operadores.FirstOrDefault(o => o.Codigo == g.Operador) ?? Operadores[0];
        TextoNovo = g.Chave;
        // If the rule's account is no longer in the list, for example because it was made
        // inactive, the form shows «qualquer conta»; saving then widens the rule to every account.
        ContaEscolhida = Contas.FirstOrDefault(c => c.ContaId == g.ContaId) ?? Contas[0];
        // When ValorMin is null the rule applies to any value. Otherwise ValorIgual decides
        // between «igual a» and «entre».
        ValorEscolhido = g.ValorMin is null
            ? TiposDeValor[0]
            : g.ValorIgual ? TiposDeValor[1] : TiposDeValor[2];
        ValorDeTexto = g.ValorMin?.ToString("N2", Br) ?? "";
        // The second value is filled in only for «entre». With «igual a», ValorMax repeats the
        // minimum and is not shown.
        ValorAteTexto = g.ValorMin is not null && !g.ValorIgual ? g.ValorMax?.ToString("N2", Br) ?? "" : "";
        // A categoria da regra pode ter sido inativada desde que ela foi criada: sem opção na lista a seleção fica vazia, e o formulário avisa por que «Gravar» não anda.
        CategoriaNova = Categorias.FirstOrDefault(c => c.Id == g.CategoriaId);
        NomeNovo = g.Nome ?? "";
        EtiquetaNova = g.Etiqueta ?? "";
        ResultadoDaCriacao = CategoriaNova is null
            ? $"A categoria «{g.Categoria}» desta regra está inativa: escolha outra para gravar."
            : null;
        // This comes last so that the fields are already filled when the form shows up.
        FormularioAberto = true;
    }

    private RelayCommand? _cmdDescartar;
    /// <summary>«Descartar»: fecha o formulário sem gravar nada.</summary>
    public RelayCommand DescartarCommand => _cmdDescartar ??= new(() =>
    {
        FormularioAberto = false;
        // An open rule is kept and its fields stay as they are; closing the form already released
        // it through the FormularioAberto setter.
        if (Selecionada is null) LimparFormulario();
        ResultadoDaCriacao = null;
    });

    /// <summary>A caixa nova é uma categoria escolhida na lista, sem texto para digitar: a usuária, que não sabe o que é UUID, não passa por isso.</summary>
    public CategoriaParaRegra? CategoriaNova { get => _categoriaNova; set => SetProperty(ref _categoriaNova, value); }
    private CategoriaParaRegra? _categoriaNova;

    /// <summary>Nome a exibir para lançamentos que casem com a nova regra (ex.: «Lava-rápido em Boituva»). Vazio mantém o nome do lançamento.</summary>
    public string NomeNovo { get => _nomeNovo; set => SetProperty(ref _nomeNovo, value ?? ""); }
    private string _nomeNovo = "";

    /// <summary>Etiqueta a pôr nos lançamentos que casem com a nova regra.</summary>
    public string EtiquetaNova { get => _etiquetaNova; set => SetProperty(ref _etiquetaNova, value ?? ""); }
    private string _etiquetaNova = "";

    /// <summary>
    /// Os tipos de valor com o rótulo que a usuária lê: descobrir sábado à noite
    /// que a regra "R$ 50,00" pegou só o de exatamente cinquenta, e não os de
    /// cinquenta e sessenta, é o tipo da surpresa que ela não releva - os
    /// códigos do banco ("igual"/"entre") ninguém deveria precisar saber.
    /// </summary>
    public IReadOnlyList<OpcaoDaRegra> TiposDeValor { get; } =
    [
        new("qualquer", "qualquer valor", null),
        new("igual", "igual a", null),
        new("entre", "entre", null)
    ];

    /// <summary>O tipo de valor escolhido: a regra pode valer para qualquer valor, um exato ou uma faixa.</summary>
    public OpcaoDaRegra ValorEscolhido
    {
        get => _valorEscolhido;
        set
        {
            // A null from the view is ignored, which keeps PedeValor and PedeValorAte from
            // dereferencing null.
            if (value is not null && SetProperty(ref _valorEscolhido, value))
            {
                OnPropertyChanged(nameof(PedeValor));
                OnPropertyChanged(nameof(PedeValorAte));
            }
        }
    }

    private OpcaoDaRegra _valorEscolhido;

    /// <summary>«qualquer valor» não pede campo de valor.</summary>
    public bool PedeValor => _valorEscolhido.Codigo != "qualquer";

    /// <summary>Só o «entre» pede um segundo valor.</summary>
    public bool PedeValorAte => _valorEscolhido.Codigo == "entre";

    private string _valorDeTexto = "";
    /// <summary>O valor da regra (ou o menor da faixa), escrito como está na tela.</summary>
    public string ValorDeTexto { get => _valorDeTexto; set => SetProperty(ref _valorDeTexto, value ?? ""); }

    private string _valorAteTexto = "";
    /// <summary>O maior valor da faixa, quando «entre» está escolhido.</summary>
    public string ValorAteTexto { get => _valorAteTexto; set => SetProperty(ref _valorAteTexto, value ?? ""); }

    /// <summary>O retorno da criação, por baixo da caixa nova.</summary>
    public string? ResultadoDaCriacao { get => _resultadoDaCriacao; private set => SetProperty(ref _resultadoDaCriacao, value); }
    private string? _resultadoDaCriacao;

    private RelayCommand? _cmdCriar;
    /// <summary>
    /// «Criar a regra», ou gravar a regra aberta. Primeiro a escrita, depois o
    /// texto e a categoria, e os valores da condição por último: um número na
    /// caixa errada vira aviso, não derruba a criação. O motor grava e diz se a
    /// regra foi criada ou se já havia uma equivalente.
    /// </summary>
    public RelayCommand CriarCommand => _cmdCriar ??= new(() =>
    {
        try
        {
            // Write permission is checked before any validation, so a read-only screen fails with
            // the exception's message in ResultadoDaCriacao.
            ExigirEscrita();
            if (string.IsNullOrWhiteSpace(TextoNovo))
            {
                ResultadoDaCriacao = "Escreva o texto da descrição que a regra procura.";
                return;
            }
            if (CategoriaNova is not { } categoria)
            {
                ResultadoDaCriacao = "Escolha a categoria que a regra põe.";
                return;
            }
            // «entre» pede os dois valores: ao contrário, quem digita «entre 70,00
            // e nada» cria uma regra que o banco aceita (valor_max NULL e
            // valor_igual 0) e que não casa com lançamento nenhum, sem erro e sem
            // aviso.
            decimal? valorMin = null, valorMax = null;
            if (PedeValor)
            {
                // The text is parsed with the pt-BR culture, so "1.234,56" gives 1234.56 and
                // "50.00" does not give fifty. NumberStyles.Number accepts thousands separators
                // and a sign.
                if (!decimal.TryParse(ValorDeTexto, NumberStyles.Number, Br, out var v))
                {
                    ResultadoDaCriacao = "Escreva o valor da regra, como 50,00.";
                    return;
                }
                // With «igual a» the minimum and maximum are the same number: 50,00 gives ValorMin
                // = ValorMax = 50,00. For «entre», ValorMax is then replaced by the second field.
                // Nothing here checks that the second value is not smaller than the first.
                valorMin = valorMax = v;
            }
            if (PedeValorAte)
            {
                if (!decimal.TryParse(ValorAteTexto, NumberStyles.Number, Br, out var ate))
                {
                    ResultadoDaCriacao = "Escreva o segundo valor do «entre», como 120,00.";
                    return;
                }
                valorMax = ate;
            }
            var nova = new NovaRegraDeCategoria(
                OperadorEscolhido.Codigo,
                TextoNovo,
                ContaEscolhida?.ContaId,
                ValorMin: valorMin,
                ValorMax: valorMax,
                CategoriaId: categoria.Id,
                Nome: NomeNovo,
                Etiqueta: EtiquetaNova);
            var chave = RegraDeCategoriaRepository.Normalizar(TextoNovo);
            // Com uma regra aberta o botão grava nela: a tela segue "a regra
            // aberta", que é o que o botão diz e o que a usuária tocou.
            if (Selecionada is { } aberta)
            {
                var alterada = _motor.Editar(aberta.Id, nova);
                // The label keeps the open rule's stored key when the typed text, trimmed, equals
                // it; otherwise it shows the text as Normalizar turns it. Either way it is only
                // the label of the message, and the edit itself was already sent by Editar.
                if (TextoNovo.Trim() == aberta.Chave) chave = aberta.Chave;
                ResultadoDaCriacao = alterada > 0
                    ? $"Regra gravada: descrição {OperadorEscolhido.Rotulo} «{chave}» põe «{categoria.Rotulo}». " +
                      "Ela vale para as próximas importações; os lançamentos já categorizados não mudam."
                    : "Esta regra já não existia: a lista estava desatualizada.";
                // The order matters here. Selecionada is cleared first so that closing the form
                // does not run the setter's clearing a second time, and LimparFormulario still
                // runs explicitly because that setter only clears while a rule is open.
                Selecionada = null;
                FormularioAberto = false;
                LimparFormulario();
                Recarregar();
                return;
            }
            // Only creation reports whether an equivalent rule already existed. Because of that,
            // the message below has two forms, while editing only checks whether any row changed.
            var (_, criada) = _motor.Criar(nova);
            // O texto pode ser o mesmo de uma regra antiga: aí a regra NÃO é criada e
            // a antiga passa a pôr a categoria da caixa; o aviso tem de dizer isso.
            ResultadoDaCriacao = (criada
                    ? $"Regra criada: descrição {OperadorEscolhido.Rotulo} «{chave}» põe «{categoria.Rotulo}». "
                    : $"Já havia uma regra com estas condições: ela passa a pôr «{categoria.Rotulo}». ")
                + "Ela vale para as próximas importações; para as linhas antigas sem categoria, veja a prévia abaixo.";
            // A caixa volta ao vazio para a próxima regra; operador, conta e tipo de
            // valor continuam como a usuária os deixou.
            TextoNovo = "";
            NomeNovo = "";
            EtiquetaNova = "";
            ValorDeTexto = "";
            ValorAteTexto = "";
            Recarregar();
        }
        catch (Exception e)
        {
            // Any exception, including one from ExigirEscrita or from the database, shows up only
            // as text under the form.
            ResultadoDaCriacao = e.Message;
        }
    });

    private PreviaDaAplicacao? _previaDaAplicacao;
    private string? _resultadoDaAplicacao;
    private RelayCommand? _cmdVerPrevia;
    private RelayCommand? _cmdAplicar;

    /// <summary>
    /// A última prévia de «aplicar as regras», ou nula quando nenhuma foi vista
    /// ou ela ficou velha pela criação, remoção ou aplicação de uma regra: a
    /// tela tem de dizer quantos lançamentos recebem categoria antes de a
    /// usuária confirmar, e o que vale é o número olhado agora.
    /// </summary>
    /// <remarks>
    /// Público e não um campo qualquer: quem mostra a frase da prévia precisa
    /// ouvir a queda, e um campo que virasse nulo em silêncio deixaria a frase
    /// falando da prévia velha.
    /// </remarks>
    public PreviaDaAplicacao? PreviaDaAplicacao
    {
        get => _previaDaAplicacao;
        private set
        {
            if (!SetProperty(ref _previaDaAplicacao, value)) return;
            OnPropertyChanged(nameof(PreviaDaAplicacaoFmt));
            OnPropertyChanged(nameof(PodeAplicar));
            OnPropertyChanged(nameof(TemPreviaDaAplicacao));
        }
    }

    /// <summary>Há uma prévia olhada?</summary>
    public bool TemPreviaDaAplicacao => PreviaDaAplicacao is not null;

    /// <summary>Vale a pena aplicar? Só com uma prévia olhada e alguma linha para receber.</summary>
    public bool PodeAplicar => PreviaDaAplicacao is { Linhas: > 0 };

    public string PreviaDaAplicacaoFmt
    {
        get
        {
            if (PreviaDaAplicacao is not { } p) return "";
            if (p.Linhas == 0) return "Nenhum lançamento sem categoria é pego pelas regras de hoje. Nada muda.";
            return Plural.De(p.Linhas, "lançamento sem categoria receberia categoria por uma regra.",
                "lançamentos sem categoria receberiam categoria por uma regra.")
                + (p.ComCategoriaFiscal > 0
                    ? " " + Plural.De(p.ComCategoriaFiscal, "deles vai para categoria com tratamento fiscal, que pode mudar uma apuração.",
                        "deles vão para categoria com tratamento fiscal, que pode mudar uma apuração.")
                    : "")
                + (p.TrocamONome > 0 ? " " + Plural.De(p.TrocamONome, "troca o nome exibido.", "trocam o nome exibido.") : "")
                + (p.GanhamEtiqueta > 0 ? " " + Plural.De(p.GanhamEtiqueta, "ganha etiqueta.", "ganham etiqueta.") : "")
                + " Os lançamentos que já têm categoria não mudam.";
        }
    }

    /// <summary>O retorno de «aplicar as regras nas linhas sem categoria», por baixo.</summary>
    public string? ResultadoDaAplicacao { get => _resultadoDaAplicacao; private set => SetProperty(ref _resultadoDaAplicacao, value); }

    /// <summary>«Ver o que as regras pegariam»: o relatório de <see cref="PreviaDaAplicacao"/> na tela, sem gravar nada.</summary>
    public RelayCommand VerPreviaCommand => _cmdVerPrevia ??= new(() =>
    {
        try
        {
            // Clearing the previous apply result keeps an old message from appearing next to a new
            // preview.
            PreviaDaAplicacao = _motor.PreviaDaAplicacao();
            ResultadoDaAplicacao = null;
        }
        catch (Exception e)
        {
            ResultadoDaAplicacao = e.Message;
        }
    });

    /// <summary>«Aplicar as regras nos lançamentos sem categoria»: só depois de olhar a prévia. Não toca em lançamento com categoria.</summary>
    public RelayCommand AplicarCommand => _cmdAplicar ??= new(() =>
    {
        try
        {
            ExigirEscrita();
            // Sem prévia olhada (nunca, ou derrubada por outra ação), não aplica: a usuária não confirma um número que não viu.
            if (PreviaDaAplicacao is null)
            {
                ResultadoDaAplicacao = "Veja a prévia antes de aplicar.";
                return;
            }
            var n = _motor.AplicarNasLinhasSemCategoria();
            // A count of zero after a preview that showed lines means those lines got a category
            // some other way between the preview and the apply.
            ResultadoDaAplicacao = n == 0
                ? "Nenhum lançamento mudou: as linhas da prévia já tinham ganhado categoria."
                : Plural.De(n, "lançamento sem categoria ganhou categoria pela regra.", "lançamentos sem categoria ganharam categoria pela regra.")
                  + " Os que já tinham categoria não mudaram.";
            Recarregar();
        }
        catch (Exception e)
        {
            ResultadoDaAplicacao = e.Message;
        }
    });

    public void Recarregar()
    {
        var idAntes = Selecionada?.Id;
        // The open rule's id is saved before Clear. The new list holds new RegraDeCategoriaVM
        // objects, so the selection is matched again by id, not by reference.
        Regras.Clear();
        // Uma consulta de prévia por regra custaria caro com muitas regras:
        // uma consulta única para a lista, e cada linha se serve do resultado.
        var previas = _motor.PreviaPorRegra();
        foreach (var r in _motor.Regras())
            Regras.Add(new RegraDeCategoriaVM(r, previas.TryGetValue(r.Id, out var p) ? p : null));

        var cats = _cats.Listar();
        // A category counts as having children whenever some category points to it as parent, even
        // if that child is inactive, so such a parent never appears as a choice.
        var comFilhas = cats.Where(c => c.PaiId is not null).Select(c => c.PaiId!.Value).ToHashSet();
        Categorias = cats.Where(c => c.Ativa && !comFilhas.Contains(c.Id))
                         .OrderBy(c => c.Nome, StringComparer.CurrentCultureIgnoreCase)
                         .Select(c => new CategoriaParaRegra(c.Id, c.Nome.Trim()))
                         .ToList();
        // The «qualquer conta» option always comes first and has ContaId null. Contas[0] is
        // therefore always available, and code that falls back to Contas[0] relies on this.
        Contas = new[] { new OpcaoDaRegra("qualquer", "qualquer conta", null) }
            .Concat(new ContaRepository(_conn)
                .Listar()
                .Where(c => c.Ativa)
                .OrderBy(c => c.Nome, StringComparer.CurrentCultureIgnoreCase)
                .Select(c => new OpcaoDaRegra("conta", c.Nome.Trim(), c.Id)))
            .ToList();
        // Uma conta inativada deixaria a seleção da caixa nova com uma opção que
        // o banco já não aceita. Revalida aqui, pela mesma lista que acabou de
        // chegar; se a conta ainda existe, a seleção passa a ser a da lista nova.
        if (ContaEscolhida is null || !Contas.Any(c => c.ContaId == ContaEscolhida.ContaId))
            ContaEscolhida = Contas[0];
        else
            ContaEscolhida = Contas.First(c => c.ContaId == ContaEscolhida.ContaId);
        // A regra aberta continua aberta se ainda existir, pelo id.
        Selecionada = idAntes is null ? null : Regras.FirstOrDefault(r => r.Id == idAntes);
        // Uma prévia antiga não sobrevive ao recarregar: regra nova pode pegar mais
        // linhas que a conta que ela mostrou, e aplicar por cima dela seria aplicar
        // um número que a tela já não confirma.
        PreviaDaAplicacao = null;
        // These names go as plain strings. Renaming one of these properties does not update this
        // list.
        foreach (var p in new[] { "Vazio", "QuantosFmt", "Categorias", "TemSelecionada", "Contas" })
            OnPropertyChanged(p);
    }

    // CommandParameter chega como long ou int, e como texto quando vem de um
    // XAML que não conhece o tipo da linha; os três passam pelo mesmo IdDe.
    private static long? IdDe(object? p) => p switch
    {
        long l => l,
        int i => i,
        string s when long.TryParse(s, out var l) => l,
        _ => null
    };

    private RelayCommand? _cmdExcluir;
    /// <summary>Apaga a regra aberta no editor.</summary>
    public RelayCommand ExcluirCommand => _cmdExcluir ??= new(() => Apagar(Selecionada));

    /// <summary>Abre a regra da linha no formulário, para editar.</summary>
    public RelayCommand<object?> EditarDaLinhaCommand => _cmdEditarDaLinha ??= new(p =>
    {
        // An id that cannot be read makes IdDe return null, which matches no rule, and the command
        // does nothing.
        var regra = Regras.FirstOrDefault(r => r.Id == IdDe(p));
        if (regra is not null) AbrirParaEditar(regra);
    });

    /// <summary>Apaga a regra da linha, sem abrir o editor.</summary>
    public RelayCommand<object?> ApagarDaLinhaCommand => _cmdApagarDaLinha ??= new(p =>
        Apagar(Regras.FirstOrDefault(r => r.Id == IdDe(p))));

    private RelayCommand<object?>? _cmdEditarDaLinha;
    private RelayCommand<object?>? _cmdApagarDaLinha;

    private void Apagar(RegraDeCategoriaVM? s)
    {
        try
        {
            ExigirEscrita();
            if (s is null) { Resultado = "Escolha uma regra na lista."; return; }
            // If zero rows were removed, someone else had already deleted the rule, and the list
            // is reloaded just the same.
            var n = _motor.RemoverPorId(s.Id);
            Resultado = n > 0
                ? $"Regra «{s.Chave}» apagada: o BRABELIX deixa de sugerir «{s.Categoria}» por ela. Os lançamentos já categorizados não mudam."
                : "Esta regra já não existia: a lista estava desatualizada.";
            // O formulário aberto era a regra apagada: se ficasse, «Gravar» a ressuscitaria com os dados antigos.
            if (Selecionada?.Id == s.Id)
            {
                // Closing the form while the rule is still selected already clears it through the
                // setter; the two lines after it only make sure everything ends up empty.
                FormularioAberto = false;
                Selecionada = null;
                LimparFormulario();
            }
            Recarregar();
        }
        catch (Exception e) { Resultado = e.Message; }
    }
}
