using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using Dapper;
using BRABELIX.App.Services;
using BRABELIX.Data.Repositories;
using Microsoft.Data.Sqlite;

namespace BRABELIX.App.ViewModels;

/// <summary>
/// "Quanto eu pago de IR?" — o resumo de apoio: as fichas da declaração do ano, por
/// declarante ou consolidado. Quem monta o mapa é o <see cref="EspelhoDirpfService"/>.
/// </summary>
public sealed class EspelhoDirpfViewModel : ViewModelBase
{
    public ObservableCollection<OpcaoDoEspelho> DeQuem { get; } = new();

    private readonly EspelhoDirpfService _svc;
    private readonly SqliteConnection _conn;
    private OpcaoDoEspelho? _deQuemEscolhido;
    private bool _sincronizando;

    /// <summary>A pasta onde o resumo é gravado: a herdada do cálculo, ou a do Documentos.</summary>
    private string _pasta = PerfilDoProcesso.PastaDeSaida();

    /// <summary>Monta o documento do resumo — o mesmo para o PDF e para o XLSX.</summary>
    private readonly PapelDoEspelhoService _papel;

    /// <summary>Por onde a tela pede a pasta do resumo.</summary>
    private ISeletorDeArquivo? _seletor;

    private RelayCommand? _escolherPastaCommand;

    public EspelhoDirpfViewModel(SqliteConnection conn, string? hojeIso = null)
    {
        _ano = HojeDaTela.AnoDaProximaDeclaracao(HojeDaTela.De(hojeIso));
        _conn = conn;
        _hojeIso = hojeIso;
        _svc = new EspelhoDirpfService(conn);
        _papel = new PapelDoEspelhoService(_svc);

        GerarCommand = new RelayCommand(() => Gerar(Ano));
        ExportarPdfCommand = new RelayCommand(() => Exportar(".pdf"));
        ExportarXlsxCommand = new RelayCommand(() => Exportar(".xlsx"));

        // The consolidated option is always added after the declarants. Gerar depends on that
        // order when it picks it with LastOrDefault.
        foreach (var d in _svc.Declarantes(Ano)) DeQuem.Add(new OpcaoDoEspelho(d.Id, d.Nome, false));
        DeQuem.Add(new OpcaoDoEspelho(null, "Consolidado (todos os declarantes)", true));

        // The mirror is built in the constructor, so Atual is set from the start unless the
        // default year is refused.
        Gerar(Ano);
    }

    /// <summary>A pasta onde o resumo é gravado.</summary>
    public string Pasta
    {
        get => _pasta;
        set
        {
            if (SetProperty(ref _pasta, value)) OnPropertyChanged(nameof(PastaCurta));
        }
    }

    public string PastaCurta => "Grava em " + PastaDeExportacao.Abreviar(Pasta);

    public ISeletorDeArquivo? Seletor
    {
        get => _seletor;
        set
        {
            _seletor = value;
            OnPropertyChanged(nameof(Seletor));
            OnPropertyChanged(nameof(TemSeletor));
        }
    }

    public bool TemSeletor => Seletor is not null;

    public RelayCommand EscolherPastaCommand => _escolherPastaCommand ??= new RelayCommand(async () =>
    {
        if (Seletor is null) return;

        string? escolhida;
        try { escolhida = await Seletor.EscolherPastaAsync("Pasta onde gravar o resumo"); }
        catch (SeletorIndisponivelException ex)
        {
            Exportado = ex.Message;
            return;
        }

        if (!string.IsNullOrWhiteSpace(escolhida)) Pasta = escolhida;
    });

    private string? _exportado;

    public string? Exportado
    {
        get => _exportado;
        private set => SetProperty(ref _exportado, value);
    }

    /// <summary>
    /// O resumo exporta o que <b>a tela mostra agora, e para o ano que ela mostra</b> —
    /// nada é gravado se o ano do campo não é o do espelho na tela.
    /// </summary>
    private void Exportar(string extensao)
    {
        try
        {
            if (Atual is null)
            {
                Exportado = "Não há espelho para exportar: clique em «Gerar o espelho» antes.";
                return;
            }

            // O Ano digitado e o ano do espelho na tela moram em duas coisas separadas
            // (o campo não força nada ao mudar). Sem este teste, digitar 2025 e clicar
            // em exportar gravaria — sob o nome de 2025 — o espelho de 2026.
            if (Atual.Ano != Ano)
            {
                Exportado = $"O arquivo NÃO foi gravado: o campo diz {Ano} e o espelho na tela é de {Atual.Ano}. Informe um ano válido e gere o espelho.";
                return;
            }

            // O nome do arquivo diz de quem é: o rótulo do escopo, ou «consolidado» na
            // visão de todos os declarantes — sem acentos e só com letras, dígitos e traços.
            var de = Atual.Escopo is { } e ? (e.EhDaCasa ? "consolidado" : e.Rotulo) : "";
            // Strips accents by decomposing to FormD and dropping non-spacing marks, then turns
            // every non-letter, non-digit into a dash. For example "José da Silva" becomes
            // "Jose-da-Silva", and an empty scope label leaves the file name with no person part.
            var nomePessoa = new string(de.Normalize(
                    System.Text.NormalizationForm.FormD)
                    .Where(ch => System.Globalization.CharUnicodeInfo.GetUnicodeCategory(ch)
                                 != System.Globalization.UnicodeCategory.NonSpacingMark)
                    .Select(ch => char.IsLetterOrDigit(ch) ? ch : '-')
                    .ToArray())
                .Trim('-');
            while (nomePessoa.Contains("--")) nomePessoa = nomePessoa.Replace("--", "-");
            // The person part is capped at 40 characters, and any dash left at the cut is trimmed.
            // The name is then "BRABELIX-resumo-IR-2025-Jose-da-Silva", or just
            // "BRABELIX-resumo-IR-2025" when nothing is left after cleaning.
            var nome = $"BRABELIX-resumo-IR-{Atual.Ano}"
                       + (nomePessoa.Length == 0
                            ? ""
                            : "-" + (nomePessoa.Length > 40 ? nomePessoa[..40].TrimEnd('-') : nomePessoa));

            // This check runs before the document is built, so a refused folder or name costs no
            // work and writes nothing.
            var recusa = Vocabulario.CaminhoDeBase.RecusaArquivoCom(Pasta, nome, extensao);
            if (recusa is not null)
            {
                Exportado = "O arquivo NÃO foi gravado: " + recusa;
                return;
            }

            // O MESMO documento sai nos dois formatos: o PDF e o XLSX não decidem nada.
            var documento = _papel.Montar(Atual);

            var caminho = Path.Combine(Pasta, nome + extensao);
            // Any extension other than ".pdf" is written as a spreadsheet. Only the two commands
            // built in the constructor call this method.
            if (extensao == ".pdf") BRABELIX.Data.Services.PapelService.EscreverPdf(documento, caminho);
            else BRABELIX.Data.Services.PapelService.EscreverXlsx(documento, caminho);

            Exportado = "Gravado: " + caminho + PastaDeExportacao.NotaDaPastaPadrao(Pasta)
                        + " — é resumo de APOIO: não substitui o programa da Receita nem os"
                        + " informes oficiais de rendimentos.";
        }
        // A gravação é o PASSO FINAL do resumo: gerado, conferido na tela — e aí o
        // destino falha (pasta inexistente, sem permissão, arquivo em uso, caminho
        // longo demais). O usuário recebe o motivo e o que fazer.
        catch (DirectoryNotFoundException)
        {
            Exportado = "O arquivo NÃO foi gravado: a pasta não existe. Escolha outra pasta e exporte de novo.";
        }
        catch (UnauthorizedAccessException)
        {
            Exportado = "O arquivo NÃO foi gravado: o Windows não deixa gravar nesta pasta. Escolha outra pasta e exporte de novo.";
        }
        catch (IOException)
        {
            Exportado = "O arquivo NÃO foi gravado: ele pode estar aberto em outro programa, ou a pasta não está disponível. Feche o arquivo, ou escolha outra pasta, e exporte de novo.";
        }
        catch (Exception ex)
        {
            Exportado = "O arquivo NÃO foi gravado: " + ex.Message;
        }
    }

    public EspelhoDirpf? Atual { get; private set; }

    public OpcaoDoEspelho? DeQuemEscolhido
    {
        get => _deQuemEscolhido;
        set
        {
            if (SetProperty(ref _deQuemEscolhido, value) && !_sincronizando && value is not null)
                Gerar(Ano);
        }
    }

    private int _ano;

    /// <summary>
    /// O texto do cabeçalho da tela, para quem ela FOI montada: a declaração do
    /// declarante escolhido «e dependentes», ou o consolidado — e o aviso de ano aberto.
    /// </summary>
    public string DeQuemTxt => DeQuemSemOAno + AnoAbertoTxt;

    /// <summary>
    /// O aviso de que o ano AINDA NÃO FECHOU: o saldo de 31/12 de um ano
    /// corrente conta os lançamentos até essa data — os datados DEPOIS de hoje entram
    /// no cálculo sem dizer isso. Vazio quando o fechamento é um fato.
    /// </summary>
    private string AnoAbertoTxt
    {
        get
        {
            if (Atual is null) return "";
            // The dates are compared as ISO "yyyy-MM-dd" text, so ordinal order matches date
            // order. On 2025-12-31 itself the year already counts as closed and the warning is
            // empty.
            if (string.CompareOrdinal(HojeDaTela.De(_hojeIso).ToString("yyyy-MM-dd"),
                        Atual.Ano.ToString("D4") + "-12-31") >= 0)
                return "";
            return
                $" O ano de {Atual.Ano} ainda não fechou: a coluna de 31/12/{Atual.Ano} conta"
                + " os lançamentos até essa data, inclusive os datados depois de hoje.";
        }
    }

    private string DeQuemSemOAno
    {
        get
        {
            if (Atual?.Escopo is not { } de) return "";

            if (!de.EhDaCasa)
                return $"Declaração de {de.Rotulo} e dependentes · posição em 31/12/{Atual.Ano}.";

            // O consolidado junta todo mundo num só espelho, e isso NÃO corresponde a
            // uma declaração (cada declarante tem a dele).
            return "Visão consolidada de todos os declarantes: não corresponde a uma declaração. "
                   + "Escolha um declarante para ver a declaração dele.";
        }
    }

    /// <summary>Grava o resumo nos dois formatos (botões do cabeçalho).</summary>
    public RelayCommand ExportarPdfCommand { get; }
    public RelayCommand ExportarXlsxCommand { get; }

    public int Ano
    {
        get => _ano;
        set
        {
            if (!SetProperty(ref _ano, value)) return;

            // O ano recusado não gera o espelho: troca a tela pelo aviso (e o limpa ao
            // voltar para um ano válido). Enquanto o ano é digitado (menos de 4
            // dígitos), não há aviso.
            var recusa = DeclaracaoDoAno.RecusaDoAno(value);
            // A refusal is shown only from four digits upward, so typing "202" raises no warning.
            // The refusal text comes from a save context, so its closing sentence is swapped for
            // one that fits this screen.
            RecusaDoAno = recusa is not null && value >= 1000
                ? recusa.Replace(" Nada foi gravado.", " O Espelho não foi gerado.")
                : "";

            // Só recarrega quando o ano do espelho em tela é outro.
            if (RecusaDoAno.Length == 0 && value is >= DeclaracaoDoAno.PrimeiroAno and <= DeclaracaoDoAno.UltimoAno
                && Atual is not null && Atual.Ano != value) Gerar(value);
        }
    }

    /// <summary>Por que o ano digitado não abre um espelho — vazio quando é um ano bom.</summary>
    private string _recusaDoAno = "";

    /// <summary>
    /// A razão de o ano digitado NÃO abrir o espelho — a tela troca o espelho inteiro
    /// por ela.
    /// </summary>
    public string RecusaDoAno
    {
        get => _recusaDoAno;
        private set
        {
            if (SetProperty(ref _recusaDoAno, value)) OnPropertyChanged(nameof(TemRecusaDoAno));
        }
    }

    public bool TemRecusaDoAno => RecusaDoAno.Length > 0;

    /// <summary>
    /// Abre o espelho JÁ na declaração da pessoa: escolhe o declarante dela na lista,
    /// sem reconstruir a tela.
    /// </summary>
    public EspelhoDirpfViewModel AbrirNaPessoa(long? pessoaId)
    {
        if (pessoaId is not { } id) return this;

        // Aberto num DEPENDENTE, o espelho da declaração da pessoa cai no do seu
        // titular: o dependente não tem declaração — ela é do titular, como no
        // programa da Receita.
        var na = DeQuem.FirstOrDefault(x => !x.DaCasa && x.Id == id);
        if (na is null
            && new BRABELIX.Data.Services.VinculoDependenciaService(_conn).TitularEm(id, $"{Ano:D4}-12-31") is { } titular)
            na = DeQuem.FirstOrDefault(x => !x.DaCasa && x.Id == titular);
        // The setter is called only when the choice really changes, so the mirror is not rebuilt
        // for the same declarant.
        if (na is not null && !ReferenceEquals(na, DeQuemEscolhido)) DeQuemEscolhido = na;

        return this;
    }

    public RelayCommand GerarCommand { get; }

    public void Gerar(int ano)
    {
        // O ano digitado no campo: o ano recusado não gera o espelho.
        var recusaOrigem = BRABELIX.App.Services.DeclaracaoDoAno.RecusaDoAno(ano);
        if (recusaOrigem is not null)
        {
            RecusaDoAno = recusaOrigem.Replace(" Nada foi gravado.", " O Espelho não foi gerado.");
            return;
        }

        RecusaDoAno = "";

        var manter = DeQuemEscolhido;

        var decl = _svc.Declarantes(ano);
        // The selector list is rebuilt only when the ordered declarant ids for the new year differ
        // from the current ones. That keeps the chosen item as the same object when nothing
        // changed.
        if (!decl.Select(d => (long?)d.Id)
                .SequenceEqual(DeQuem.Where(x => !x.DaCasa).Select(x => x.Id)))
        {
            const string consolidado = "Consolidado (todos os declarantes)";

            // The flag stops the DeQuemEscolhido setter from calling Gerar again while the list is
            // cleared and refilled. Without it, the bound selector would re-enter Gerar halfway
            // through.
            _sincronizando = true;
            try
            {
                DeQuem.Clear();
                foreach (var d in decl) DeQuem.Add(new OpcaoDoEspelho(d.Id, d.Nome, false));
                DeQuem.Add(new OpcaoDoEspelho(null, consolidado, true));
            }
            finally { _sincronizando = false; }

            // O declarante que estava escolhido não está na lista do ano novo:
            // a escolha é descartada.
            if (manter is not null && !manter.DaCasa && !decl.Any(d => d.Id == manter.Id))
                manter = null;
        }

        // A declarant choice passes its id; the consolidated choice, or no choice at all, passes
        // null. Only the consolidated choice sets the household flag.
        Atual = _svc.Do(ano, manter is { DaCasa: false } ? manter.Id : null, manter?.DaCasa ?? false);

        // The selection is set to match the scope the service actually returned, not the one that
        // was asked for. The flag keeps this write from starting another Gerar.
        _sincronizando = true;
        try
        {
            // The consolidated option is always added last, so LastOrDefault picks it.
            DeQuemEscolhido = Atual.Escopo is { EhDaCasa: true }
                ? DeQuem.LastOrDefault()
                : DeQuem.FirstOrDefault(x => x.Id == Atual.Escopo?.TitularId);
        }
        finally { _sincronizando = false; }

        // The sheet name is read before the list is cleared, so the same sheet can be chosen again
        // after the reload.
        var antes = FichaEscolhida?.Nome;

        // This must run before the sheets are built, because it fills _rvPendentes, which the
        // variable-income grid reads below.
        RecarregarPendencias(ano);

        Fichas.Clear();

        // O nome de cada pessoa do cadastro, pelo Id.
        var pessoas = new PessoaRepository(_conn, timing: null).Listar()
            .ToDictionary(p => p.Id, p => p.Nome);

        // Only "Ficha Renda Variável" gets a program-style grid and only "Ficha 3" gets the assets
        // view; every other sheet leaves both null.
        foreach (var f in Atual.Fichas)
            Fichas.Add(new FichaVM(f, Atual.Ano)
            {
                Grade = f.Codigo == "Ficha Renda Variável"
                    ? FichaComoOPrograma.RendaVariavel(f, Atual.Ano, _rvPendentes, pessoas) : null,

                Bens = f.Codigo == "Ficha 3" ? FichaComoOPrograma.Bens(f) : null
            });

        // A escolha sobrevive à recarga do espelho (trocar de escopo ou de ano);
        // se a ficha não existe na nova lista, vai para a primeira com valores, ou
        // para a primeira.
        FichaEscolhida = Fichas.FirstOrDefault(f => f.Nome == antes)
                  ?? Fichas.FirstOrDefault(f => !f.Vazia)
                  ?? Fichas.FirstOrDefault();

        // These are computed properties with no setter, so each one is announced by hand after
        // every reload.
        foreach (var p in new[] { nameof(Fichas), nameof(SemDeclaracao), nameof(AvisoDeclaracao), nameof(AvisoParcial), nameof(FichasComDado), nameof(DeQuemTxt), nameof(TemAvisos), nameof(RotuloAvisos), nameof(TemFaixaDeAvisos), nameof(PodeCriarDeclaracao), nameof(RotuloCriarDeclaracao), nameof(TemApuracoesSoltas), nameof(RotuloLigarApuracoes) })
            OnPropertyChanged(p);
    }

    /// <summary>
    /// O que o espelho não faz nem pretende fazer — no rodapé da tela: não transmite
    /// nem gera o .DBK que a transmissão pede.
    /// </summary>
    public string OQueEsteEspelhoNaoFaz =>
        "O espelho não transmite nem gera o arquivo .DBK: copie os valores no programa da Receita.";

    public ObservableCollection<FichaVM> Fichas { get; } = new();

    private FichaVM? _fichaEscolhida;

    public FichaVM? FichaEscolhida
    {
        get => _fichaEscolhida;
        set
        {
            if (SetProperty(ref _fichaEscolhida, value)) OnPropertyChanged(nameof(TemFichaEscolhida));
        }
    }

    public bool TemFichaEscolhida => FichaEscolhida is not null;

    /// <summary>Escolhe o declarante pelo começo do nome.</summary>
    public string? DeclarantePeloNome
    {
        get => DeQuemEscolhido?.Nome;
        set
        {
            var achado = DeQuem.FirstOrDefault(d => value is not null && d.Nome.StartsWith(value, StringComparison.Ordinal));
            if (achado is not null) DeQuemEscolhido = achado;
        }
    }

    /// <summary>Escolhe a ficha pelo nome.</summary>
    public string? FichaPeloNome
    {
        get => FichaEscolhida?.Nome;
        set
        {
            var achada = Fichas.FirstOrDefault(f => f.Nome == value);
            if (achada is not null) FichaEscolhida = achada;
        }
    }

    // ---------------- "COMO FOI MONTADO": o mapa que montou o espelho

    private bool _mostrarComoFoiMontado;

    public bool MostrarComoFoiMontado
    {
        get => _mostrarComoFoiMontado;
        set => SetProperty(ref _mostrarComoFoiMontado, value);
    }

    private readonly string? _hojeIso;

    /// <summary>
    /// Pendências que o espelho encontrou nos dados — o que falta para a declaração
    /// sair completa: os avisos das fichas, os cadastros sem CPF/CNPJ, os bens,
    /// contas e aplicações sem pessoa.
    /// </summary>
    public ObservableCollection<string> Pendencias { get; } = new();

    /// <summary>Só as que faltam de fato — não os avisos que só dizem que a frase entrou na ficha.</summary>
    private static readonly string[] MarcasDeFalta =
    [
        "SEM ", "sem CPF", "sem CNPJ", "sem documento", "sem pessoa", "não informado",
        "INCOMPLETO", "ficaram fora", "ficou fora", "faltam", "falta ",
    ];

    /// <summary>
    /// Matching is ordinal and case-sensitive: "SEM " in capitals and "sem CPF" in lower case are
    /// separate markers.
    /// </summary>
    private static bool EhFalta(string frase) => MarcasDeFalta.Any(m => frase.Contains(m, StringComparison.Ordinal));

    private void RecarregarPendencias(int ano)
    {
        Pendencias.Clear();

        // Os avisos da ficha que FALTAM de fato: cada frase da ressalva vira uma
        // pendência com o nome da ficha.
        if (Atual is not null)
            foreach (var f in Atual.Fichas.Where(f => !string.IsNullOrWhiteSpace(f.Ressalva)))
                foreach (var frasePura in Regex
                             .Split(f.Ressalva!, @"(?<!\b(?:af|art|arts|p|pp|n|nº))\. ")
                             .Where(x => x.Length > 0)
                             .Select(x => x.Trim().TrimEnd('.'))
                             .Where(EhFalta))
                    Pendencias.Add(f.Nome + ": " + frasePura + ".");

        // Os ativos da Ficha 3 sem CNPJ.
        _semCnpj = FichaComoOPrograma.AtivosSemCnpj(Atual?.Fichas.FirstOrDefault(f => f.Codigo == "Ficha 3"));
        if (_semCnpj.Count > 0)
            Pendencias.Add($"Bens e Direitos: CNPJ faltando em {Plural.De(_semCnpj.Count, "ativo", "ativos")} "
                           + $"({string.Join(", ", _semCnpj)}) — confira no informe do administrador "
                           + "e veja em Investimentos › Ativos.");

        // As linhas da Ficha 3 sem o CNPJ do fundo ou da seguradora, e as contas sem
        // instituição, agência ou número.
        var ficha3 = Atual?.Fichas.FirstOrDefault(f => f.Codigo == "Ficha 3");
        if (ficha3 is not null)
            foreach (var linha in ficha3.Linhas)
            {
                var d = linha.Detalhe ?? "";

                if (d.Contains("CNPJ do fundo: não guardado", StringComparison.Ordinal)
                    || d.Contains("CNPJ da seguradora: não guardado", StringComparison.Ordinal))
                    Pendencias.Add("Bens e Direitos: «" + linha.Descricao + "» sem o CNPJ — confira no informe"
                                   + " e veja em Investimentos › Aplicações.");

                if (d.Contains("Agência: não informada", StringComparison.Ordinal)
                    || d.Contains("Conta: não informada", StringComparison.Ordinal)
                    || d.Contains("Instituição: instituição não informada", StringComparison.Ordinal))
                    Pendencias.Add("Conta «" + linha.Descricao + "» sem a instituição, a agência ou o número"
                                   + " — corrija em Cadastros › Contas.");
            }

        try
        {
            foreach (var n in _conn.Query<string>(
                         "SELECT nome FROM pessoa WHERE natureza='fisica' AND estado_ciclo='ativa'"
                         + " AND (cpf IS NULL OR trim(cpf)='') ORDER BY nome"))
                Pendencias.Add("Pessoa «" + n + "» sem CPF — corrija em Cadastros › Pessoas e dependentes.");

            // Dependente SEM a data de nascimento.
            foreach (var n in _conn.Query<string>(
                         "SELECT nome FROM pessoa WHERE natureza='fisica' AND estado_ciclo='ativa'"
                         + " AND dependente_irpf=1 AND (data_nascimento IS NULL OR trim(data_nascimento)='')"
                         + " ORDER BY nome"))
                Pendencias.Add("Dependente «" + n + "» sem data de nascimento — corrija em Cadastros › Pessoas e dependentes.");

            // Beneficiário SEM CPF/CNPJ com pagamento no ano.
            const string semCpf =
                "SELECT DISTINCT b.nome FROM beneficiario b"
                + " JOIN lancamento l ON l.beneficiario_id = b.id"
                + " WHERE (b.documento IS NULL OR trim(b.documento)='')"
                + " AND substr(l.data,1,4)=@ano"
                + " ORDER BY b.nome";
            foreach (var n in _conn.Query<string>(semCpf, new { ano = ano.ToString("D4") }))
                Pendencias.Add($"Beneficiário «{n}» sem CPF ou CNPJ, com pagamento em {ano} — corrija no lançamento, em Lançamentos › Extrato e lançamentos (quem recebeu).");

            // Com mais de um declarante, um bem, conta ou aplicação SEM pessoa não entra
            // em declaração nenhuma.
            if (_svc.Declarantes(ano).Count >= 2)
            {
                foreach (var n in _conn.Query<string>(
                             "SELECT descricao FROM bem WHERE situacao='ativo' AND pessoa_id IS NULL ORDER BY descricao"))
                    Pendencias.Add("Bem «" + n + "» sem pessoa — com mais de um declarante, ele não entra em declaração nenhuma; vincule em Investimentos › Bens.");

                foreach (var n in _conn.Query<string>(
                             "SELECT nome FROM conta WHERE ativa=1 AND pessoa_id IS NULL ORDER BY nome"))
                    Pendencias.Add("Conta «" + n + "» sem pessoa — com mais de um declarante, o saldo não entra em declaração nenhuma; vincule em Cadastros › Contas.");

                // An investment counts as having no person when it has no account, or when its
                // account has no person; the LEFT JOIN keeps the first case.
                foreach (var n in _conn.Query<string>(
                             "SELECT a.nome FROM aplicacao_financeira a LEFT JOIN conta c ON c.id = a.conta_id"
                             + " WHERE a.ativa=1 AND (a.conta_id IS NULL OR c.pessoa_id IS NULL) ORDER BY a.nome"))
                    Pendencias.Add("Aplicação «" + n + "» sem pessoa — com mais de um declarante, ela não entra em declaração nenhuma; vincule em Investimentos › Aplicações.");
            }
        }
        catch (Exception ex)
        {
            // A query failure becomes one pending item instead of breaking the reload. Items added
            // before the failure are kept.
            Pendencias.Add("Não deu para conferir o cadastro: " + ex.Message);
        }

        // O mesmo aviso, com a tela que o resolve.
        PendenciasComGesto.Clear();
        try
        {
            // A SQLite failure leaves the variable-income list empty, so the batch strip and grid
            // simply disappear and no error is shown.
            _rvPendentes = Atual?.Escopo is { } escopo
                ? MesesDeRvPendentes.DoEscopo(_conn, ano, escopo.Inclui, _hojeIso)
                : Array.Empty<MesDeRvPendente>();
        }
        catch (SqliteException)
        {
            _rvPendentes = Array.Empty<MesDeRvPendente>();
        }

        // A pendência de renda variável abre a apuração no primeiro mês pendente.
        var rotaPendencia = _rvPendentes.OrderBy(m => m.Ano).ThenBy(m => m.Mes).FirstOrDefault();
        foreach (var texto in Pendencias)
        {
            var rota = RotaDaPendencia(texto);
            if (rota == "tela.apuracao-rv" && rotaPendencia is { } mes)
                rota = RotaComCompetencia.Montar(rota, mes.Ano, mes.Mes,
                    mes.PessoaId, true);
            // Os ativos sem CNPJ: a rota abre a tela de ativos filtrada neles.
            if (rota == "tela.ativos" && _semCnpj.Count > 0)
                rota = RotaDeAtivosFiltrados.Montar(_semCnpj);
            PendenciasComGesto.Add(new PendenciaDoEspelho(texto, rota));
        }

        OnPropertyChanged(nameof(TemLoteDeRv));
        OnPropertyChanged(nameof(RotuloDoLoteDeRv));

        OnPropertyChanged(nameof(Pendencias));
        OnPropertyChanged(nameof(TemPendencias));
        OnPropertyChanged(nameof(RotuloPendencias));
        OnPropertyChanged(nameof(TemFaixaDeAvisos));
    }

    /// <summary>A tela da pendência: cada frase leva à tela que a corrige.</summary>
    public static string? RotaDaPendencia(string texto)
    {
        // Order matters here, because earlier prefixes win. The "CNPJ faltando" and PTAX checks
        // must come before the general "Bens e Direitos" branch, or those items would go to the
        // wrong screen.
        bool Tem(string s) => texto.Contains(s, StringComparison.OrdinalIgnoreCase);
        if (texto.StartsWith("Bens e Direitos: CNPJ faltando", StringComparison.Ordinal))
            return "tela.ativos";
        // Variação cambial (PTAX) sem cotação: a correção é a Cotação, não o ativo.
        if (texto.StartsWith("Bens e Direitos", StringComparison.Ordinal) && Tem("PTAX"))
            return "tela.exterior";
        if (texto.StartsWith("Pessoa «", StringComparison.Ordinal) || texto.StartsWith("Dependente «", StringComparison.Ordinal))
            return "tela.pessoas";
        if (texto.StartsWith("Conta «", StringComparison.Ordinal)) return "tela.contas";
        if (texto.StartsWith("Bem «", StringComparison.Ordinal)) return "tela.bens-lista";
        if (texto.StartsWith("Aplicação «", StringComparison.Ordinal)) return "tela.aplicacoes";
        if (texto.StartsWith("Bens e Direitos", StringComparison.Ordinal))
            return Tem("aplica") ? "tela.aplicacoes" : Tem("conta") ? "tela.contas"
                : Tem("ativo") || Tem("ações") || Tem("renda variável") ? "tela.carteira" : "tela.bens-lista";
        if (texto.StartsWith("Rendimentos Tributáveis", StringComparison.Ordinal) || texto.StartsWith("Pagamentos Efetuados", StringComparison.Ordinal))
            return "tela.daa";
        if (texto.StartsWith("Renda Variável", StringComparison.Ordinal)) return "tela.apuracao-rv";
        if (texto.StartsWith("Rendimentos Sujeitos", StringComparison.Ordinal)) return "tela.aplicacoes";
        if (texto.StartsWith("Rendimentos Isentos", StringComparison.Ordinal))
            return Tem("lucro") ? "tela.dividendo-pj" : "tela.carteira";
        if (texto.StartsWith("Dívidas", StringComparison.Ordinal)) return "tela.financiamento";
        if (texto.StartsWith("Doações", StringComparison.Ordinal)) return "tela.bens-lista";
        return null;
    }

    /// <summary>
    /// Os meses de renda variável que ainda NÃO têm a apuração guardada — e por isso o
    /// mapa os pulou. Vazio quando o ano todo está no mapa.
    /// </summary>
    private IReadOnlyList<MesDeRvPendente> _rvPendentes = Array.Empty<MesDeRvPendente>();

    public ObservableCollection<PendenciaDoEspelho> PendenciasComGesto { get; } = new();


    // ---- o lote de renda variável: um clique grava os meses faltando

    public IReadOnlyList<MesDeRvPendente> RvPendentes => _rvPendentes;

    /// <summary>
    /// Há meses de RV faltando. Uma faixa independente dos «Avisos»: esta é a AÇÃO
    /// que os conserta.
    /// </summary>
    public bool TemLoteDeRv => _rvPendentes.Count > 0;

    public string RotuloDoLoteDeRv =>
        _rvPendentes.Count == 1
            ? "Apurar e gravar a renda variável de " + _rvPendentes[0].Competencia
            : $"Apurar e gravar os {_rvPendentes.Count} meses de renda variável pendentes "
              + $"({MesesDeRvPendentes.PorExtenso(_rvPendentes)})";

    private string _resultadoDoLoteDeRv = "";

    public string ResultadoDoLoteDeRv
    {
        get => _resultadoDoLoteDeRv;
        private set { if (SetProperty(ref _resultadoDoLoteDeRv, value)) OnPropertyChanged(nameof(TemResultadoDoLoteDeRv)); }
    }

    public bool TemResultadoDoLoteDeRv => _resultadoDoLoteDeRv.Length > 0;

    /// <summary>
    /// Apura e grava cada mês pendente, por pessoa, pela mesma rotina da tela de
    /// apuração (<see cref="BRABELIX.App.ViewModels.ApuracaoRvViewModel.ApurarEGravarEmLote"/>),
    /// e recarrega o espelho.
    /// </summary>
    public string ApurarEGravarRvPendentes()
    {
        // Grava: exige uma sessão que pode escrever.
        ExigirEscrita();
        // Uma apuração por pessoa.
        var porPessoa = _rvPendentes.GroupBy(m => m.PessoaId).ToList();
        var nomes = new BRABELIX.Data.Repositories.PessoaRepository(_conn, timing: null).Listar()
            .ToDictionary(p => p.Id, p => p.Nome);

        var relatos = new List<string>();
        foreach (var grupo in porPessoa)
        {
            // The guard is handed to the temporary screen and cleared again in finally, even when
            // recording throws.
            var tela = new ApuracaoRvViewModel(_conn, _hojeIso) { Guarda = Guarda };
            try
            {
                var resultado = tela.ApurarEGravarEmLote(grupo);
                // A null key means accounts with no owner, which is the consolidated group. An id
                // missing from the register is shown as "pessoa {id}".
                var pessoa = grupo.Key is { } id
                    ? (nomes.TryGetValue(id, out var n) ? n : $"pessoa {id}")
                    : "contas sem dono (consolidado)";
                // Com mais de uma pessoa o relato diz DE QUAL.
                relatos.Add(porPessoa.Count > 1 ? pessoa + ": " + resultado.Texto : resultado.Texto);
            }
            finally { tela.Guarda = null; }
        }

        // Os meses gravados saem das pendências: recarrega o espelho do ano aberto.
        Gerar(Ano);

        ResultadoDoLoteDeRv = relatos.Count == 0
            ? "Não há mês de renda variável pendente neste espelho."
            : string.Join(" ", relatos);
        return ResultadoDoLoteDeRv;
    }

    public RelayCommand ApurarEGravarRvPendentesCommand => _cmdApurarEGravarRvPendentes ??= new RelayCommand(() =>
    {
        try { ApurarEGravarRvPendentes(); }
        catch (Exception ex) { ResultadoDoLoteDeRv = "Não foi possível gravar os meses pendentes: " + ex.Message; }
    });

    private RelayCommand? _cmdApurarEGravarRvPendentes;

    /// <summary>Não há espelho montado, ou não há declaração no ano.</summary>
    public bool SemDeclaracao => Atual is null || Atual.SemDeclaracao;

    /// <summary>O aviso do topo quando o espelho não tem declaração no ano.</summary>
    public string AvisoDeclaracao
    {
        // Several returns in one year are reported only in the consolidated view. A declarant
        // scope gets the plain "no return" text.
        get
        {
            if (Atual is null || !Atual.SemDeclaracao) return "";

            // Mais de uma declaração no ano na visão consolidada: cada declarante
            // tem a sua.
            if (Atual.DeclaracoesNoAno > 1 && Atual.Escopo is { EhDaCasa: true })
                return $"Há mais de um Espelho da declaração de {Atual.Ano}: escolha o declarante para ver as fichas do Espelho dele.";

            return
                $"Não há Espelho da declaração de {Atual.Ano}"
                + (Atual.Escopo is { EhDaCasa: false } e2 ? " de " + e2.Rotulo : "")
                + ": as fichas mostram os valores inteiros, sem a sua fração.";
        }
    }

    /// <summary>As fichas que saíram parciais: o aviso as nomeia para o contador não acreditar no total. Vazio quando nenhuma ficha está parcial.</summary>
    public string AvisoParcial =>
        Atual is null || !Atual.AlgumaParcial ? "" :
        "Ficha incompleta: " + string.Join(", ", Atual.Fichas.Where(f => f.Parcial).Select(f => "«" + f.Nome + "»"))
        + " — o total dela não é o total da sua declaração. Transcrever assim declara a menos.";

    public int FichasComDado => Atual?.ComDado.Count ?? 0;

    /// <summary>A faixa de avisos acende com avisos, pendências ou apurações soltas.</summary>
    public bool TemFaixaDeAvisos => TemAvisos || TemPendencias || TemApuracoesSoltas;

    /// <summary>
    /// Há pendências (CPF faltando, CNPJ incompleto, bem/conta/aplicação sem pessoa,
    /// beneficiário sem documento) — o que falta antes de o contador transcrever o espelho.
    /// </summary>
    public bool TemPendencias => Pendencias.Count > 0;

    public string RotuloPendencias => Pendencias.Count == 0 ? "Sem pendências" : $"Pendências ({Pendencias.Count})";

    private bool _mostrarPendencias;

    public bool MostrarPendencias
    {
        get => _mostrarPendencias;
        set => SetProperty(ref _mostrarPendencias, value);
    }

    private bool _mostrarAvisos;

    public bool MostrarAvisos
    {
        get => _mostrarAvisos;
        set => SetProperty(ref _mostrarAvisos, value);
    }

    /// <summary>Há aviso de declaração ou de ficha parcial.</summary>
    public bool TemAvisos => QuantosAvisos > 0;

    /// <summary>
    /// Quantos assuntos estão em aviso: a declaração do ano e as fichas parciais.
    /// O mesmo número que o rótulo da faixa pinta.
    /// </summary>
    private int QuantosAvisos => (AvisoDeclaracao.Length > 0 ? 1 : 0) + (AvisoParcial.Length > 0 ? 1 : 0);

    public string RotuloAvisos => $"Avisos ({QuantosAvisos})";

    /// <summary>Os ativos da Ficha 3 sem CNPJ — vazio quando não há nenhum.</summary>
    private IReadOnlyList<string> _semCnpj = [];

    /// <summary>Os ativos sem CNPJ — a tela mostra a lista e o filtro.</summary>
    public IReadOnlyList<string> AtivosSemCnpj => _semCnpj;

    /// <summary>
    /// O titular do espelho em tela quando ele NÃO tem declaração no ano (escopo de
    /// um declarante, não o consolidado).
    /// </summary>
    private long? TitularSemDeclaracao
    {
        get
        {
            // The result is non-null only for a single declarant's scope that has no return this
            // year; the consolidated view always gives null.
            if (Atual is { SemDeclaracao: true, Escopo: { EhDaCasa: false, TitularId: { } id } })
                return id;

            return null;
        }
    }

    /// <summary>
    /// O titular sem declaração tem unidade declaratória: o botão de começar a
    /// declaração do ano aparece.
    /// </summary>
    public bool PodeCriarDeclaracao =>
        TitularSemDeclaracao is { } titular
        && new DeclaracaoDoAno(_conn).UnidadeDa(titular) is not null;

    public string RotuloCriarDeclaracao =>
        _anoEmConfirmacao is { } emConfirmacao && Atual?.Ano == emConfirmacao
            ? $"Sim, o ano é {emConfirmacao}: começar o Espelho"
            : Atual?.Escopo is { EhDaCasa: false } de2
                ? $"Começar o Espelho de {Atual.Ano} de {de2.Rotulo}"
                : "Começar o Espelho do ano";

    /// <summary>
    /// Há apurações SOLTAS (sem declaração) aplicáveis a este ano.
    /// </summary>
    public bool TemApuracoesSoltas =>
        Atual is { DeclaracaoId: { } id }
        && new DeclaracaoDoAno(_conn).SoltasQueAlcanca(id, Atual.Ano) > 0;

    public string RotuloLigarApuracoes =>
        Atual is null ? "" : $"Ligar as apurações de {Atual.Ano} à declaração";

    private string _resultadoDaDeclaracao = "";

    /// <summary>
    /// O relato da última ação sobre a declaração do ano (criar / ligar) — lido pelo
    /// usuário logo abaixo do botão.
    /// </summary>
    public string ResultadoDaDeclaracao
    {
        get => _resultadoDaDeclaracao;
        private set { if (SetProperty(ref _resultadoDaDeclaracao, value)) OnPropertyChanged(nameof(TemResultadoDaDeclaracao)); }
    }

    public bool TemResultadoDaDeclaracao => _resultadoDaDeclaracao.Length > 0;

    /// <summary>O ano que precisa de confirmação ANTES de abrir a declaração (o seu
    /// EXERCÍCIO ainda não acabou): «Sim, o ano é …» o nomeia.</summary>
    private int? _anoEmConfirmacao;

    /// <summary>
    /// Começa, pela tela, a declaração do ano do titular escolhido e liga a ela as
    /// apurações do ano.
    /// </summary>
    public string CriarDeclaracaoDoAno()
    {
        // Grava: exige uma sessão que pode escrever.
        ExigirEscrita();
        var das = new DeclaracaoDoAno(_conn);

        // The button label depends on this too: only a declarant scope with no return and a
        // declaratory unit can create one.
        if (TitularSemDeclaracao is not { } titular || das.UnidadeDa(titular) is not { } unidade)
            return ResultadoDaDeclaracao = "Escolha um declarante sem declaração neste ano.";

        // O ano que pede confirmação só é aberto no segundo clique.
        if (DeclaracaoDoAno.AnoPedeConfirmacao(Ano, HojeDaTela.De(_hojeIso)) && _anoEmConfirmacao != Ano)
        {
            _anoEmConfirmacao = Ano;
            OnPropertyChanged(nameof(RotuloCriarDeclaracao));
            return ResultadoDaDeclaracao =
                DeclaracaoDoAno.PerguntaDoAno(Ano, HojeDaTela.De(_hojeIso))
                + $" Se for, clique em «Sim, o ano é {Ano}: começar o Espelho».";
        }

        // The pending confirmation is cleared before creating, so the label goes back to normal
        // even if CriarELigar throws.
        _anoEmConfirmacao = null;
        OnPropertyChanged(nameof(RotuloCriarDeclaracao));

        var (_, relato) = das.CriarELigar(unidade, Ano);

        // The mirror is regenerated so it picks up the new return id and its sheets.
        Gerar(Ano);

        return ResultadoDaDeclaracao = relato;
    }

    public string LigarApuracoesDoAno()
    {
        // Grava o vínculo: exige uma sessão que pode escrever.
        ExigirEscrita();

        if (Atual?.DeclaracaoId is not { } declaracao)
            return ResultadoDaDeclaracao = "Este Espelho ainda não começou no ano: use «Começar o Espelho do ano» primeiro.";

        var (_, relato) = new DeclaracaoDoAno(_conn).LigarAsDoAno(declaracao, Atual.Ano);

        Gerar(Ano); // Recarrega o aviso e as fichas.

        return ResultadoDaDeclaracao = relato;
    }

    public RelayCommand CriarDeclaracaoDoAnoCommand => _cmdCriarDeclaracaoDoAno ??= new RelayCommand(() =>
    {
        try { CriarDeclaracaoDoAno(); }
        catch (Exception ex) { ResultadoDaDeclaracao = "Não foi possível começar o Espelho do ano: " + ex.Message; }
    });

    public RelayCommand LigarApuracoesDoAnoCommand => _cmdLigarApuracoesDoAno ??= new RelayCommand(() =>
    {
        try { LigarApuracoesDoAno(); }
        catch (Exception ex) { ResultadoDaDeclaracao = "Não foi possível ligar as apurações: " + ex.Message; }
    });

    private RelayCommand? _cmdCriarDeclaracaoDoAno;
    private RelayCommand? _cmdLigarApuracoesDoAno;

    /// <summary>
    /// Onde o app entrega a cola: a área de transferência da janela.
    /// </summary>
    public Func<string, Task>? Clipboard { get; set; }

    private string _copiado = "";

    /// <summary>O que o usuário leu depois do «Copiar»: o conteúdo copiado e o destino.</summary>
    public string Copiado
    {
        get => _copiado;
        private set { if (SetProperty(ref _copiado, value)) OnPropertyChanged(nameof(TemCopiado)); }
    }

    public bool TemCopiado => Copiado.Length > 0;

    /// <summary>
    /// Copia o texto para a área de transferência, para colar no programa da Receita.
    /// </summary>
    public async Task CopiarParaOPrograma(string? texto)
    {
        if (string.IsNullOrEmpty(texto)) return;

        if (Clipboard is null)
        {
            Copiado = "Não foi possível copiar: a área de transferência não está disponível nesta janela.";
            return;
        }

        try
        {
            await Clipboard(texto);

            // Uma amostra do que foi copiado, em uma linha.
            var linha = texto.Replace('\t', ' ');
            // Tabs become spaces, and the sample is cut to 60 characters with "..." so the message
            // stays on one line.
            Copiado = "Copiado: " + (linha.Length > 60 ? linha[..60].TrimEnd() + "..." : linha)
                      + ". Cole no programa da Receita.";
        }
        catch (Exception ex)
        {
            Copiado = "Não foi possível copiar: " + ex.Message;
        }
    }

    public AsyncRelayCommand<string?> CopiarParaOProgramaCommand =>
        _cmdCopiarParaOPrograma ??= new AsyncRelayCommand<string?>(CopiarParaOPrograma);

    private AsyncRelayCommand<string?>? _cmdCopiarParaOPrograma;

    /// <summary>
    /// Honra o pedido de outra tela: o ano e, quando o pedido traz uma pessoa,
    /// o declarante também.
    /// </summary>
    /// <returns>Este mesmo ViewModel.</returns>
    public EspelhoDirpfViewModel AbrirSobre(ItemSelecionado? sobre)
    {
        // Setting Ano regenerates only when a mirror is shown for another year and the year is in
        // range. The explicit Gerar that follows covers the other cases, at the cost of a second
        // build.
        if (RotaComCompetencia.LerPedido(sobre) is not { } pedido) return this;

        Ano = pedido.Ano;
        Gerar(Ano);

        if (pedido.TemPessoa)
        {
            var na = DeQuem.FirstOrDefault(x => !x.DaCasa && x.Id == pedido.PessoaId);

            // The declarant is chosen after Gerar so the lookup runs against the list of the
            // requested year.
            if (na is not null && !ReferenceEquals(na, DeQuemEscolhido))
                DeQuemEscolhido = na;
        }

        return this;
    }

    private FichaVM? FichaDeBens => Fichas.FirstOrDefault(f => f.Codigo == "Ficha 3");

    // ----- números do espelho (painel direito) -----

    public bool TemNumerosDoEspelho => Atual is not null;

    /// <summary>
    /// "—" stands for an empty total. Without this check the panel would show "R$ —".
    /// </summary>
    public string BensGrandeFmt => FichaDeBens is { } bens && bens.TotalCurto != "—" ? "R$ " + bens.TotalCurto : "—";

    public string BensDetalhe => Atual is null
        ? ""
        : FichaDeBens is { Vazia: false }
            ? $"situação em 31/12/{Atual.Ano}{(FichaDeBens.Parcial ? " · incompleto: veja os avisos" : "")}"
            : $"nada declarado em Bens e Direitos em {Atual.Ano}";

    public string PendenciasGrandeFmt => Atual is null
        ? "—"
        : Pendencias.Count.ToString(CultureInfo.InvariantCulture);

    public string PendenciasDetalhe => Atual is null
        ? ""
        : Pendencias.Count == 0
            ? "nada falta antes de transcrever"
            : "o que falta antes de transcrever: a lista abre no botão das pendências, no alto da tela";

    protected override void OnPropertyChanged(PropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);

        // The right-panel figures depend on Fichas and Pendencias, so each time either is
        // announced these derived properties are announced again.
        if (e.PropertyName is nameof(Fichas) or nameof(TemPendencias))
            foreach (var p in new[]
            {
                nameof(TemNumerosDoEspelho), nameof(BensGrandeFmt), nameof(BensDetalhe),
                nameof(PendenciasGrandeFmt), nameof(PendenciasDetalhe)
            })
                OnPropertyChanged(new PropertyChangedEventArgs(p));
    }

    private static readonly CultureInfo Br = new("pt-BR");
}
