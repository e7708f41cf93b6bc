using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BRABELIX.Contracts;
using BRABELIX.App.Services;
using Microsoft.Data.Sqlite;

namespace BRABELIX.App.ViewModels;

public sealed partial class ImportOfxViewModel : ViewModelBase
{
    /// <summary>
    /// Propõe, em cada arquivo a importar, a conta que a revisão da fila encontrou para ele.
    /// </summary>
    private void ProporAsContasDaFila()
    {
        foreach (var linha in LinhasDaFila.Where(l => l.EhAImportar))
        {
            // Files the review found nothing for keep the account they already had.
            if (!_revisaoPorArquivo.TryGetValue(linha.Caminho, out var revisao)) continue;
            // A conta da própria lista, que é pelo Id: o que a fila conferiu no banco pode ser outro objeto da mesma conta.
            var conta = revisao.Encontrada is { } achada
                ? ContasDoApp.FirstOrDefault(x => x.Id == achada.Id) ?? achada
                : null;
            linha.PorConta(conta, false);
        }
        NotificarFila();
    }

    public string TituloDaFila
    {
        get
        {
            if (!ModoFila) return "";
            // Folders are compared ignoring case, so the same folder written in two casings counts
            // once.
            var pastas = LinhasDaFila.Select(l => Path.GetDirectoryName(l.Caminho) ?? "").Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            var total = Plural.De(LinhasDaFila.Count, "arquivo", "arquivos");
            var deQuemEstaOLoteVeioDescrito = pastas.Count == 1
                ? "Pasta " + Path.GetFileName(pastas[0].TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)) + ": " + total
                : $"{total} de {pastas.Count} pastas";

            var meses = LinhasDaFila.Where(l => l.MesData != null)
                .Select(l => new DateTime(l.MesData.Value.Year, l.MesData.Value.Month, 1)).Distinct().ToList();
            if (meses.Count == 0) return deQuemEstaOLoteVeioDescrito;

            var de = meses.Min();
            var ate = meses.Max();
            var formato = CultureInfo.GetCultureInfo("pt-BR").DateTimeFormat;
            // One month gives "de <month>". Two months in the same year give "de janeiro a março
            // de <year>", with the year written once. Months in different years each carry their
            // own year.
            var periodo = de == ate ? ", de " + ArquivoDaFila.NomeDoMes(de)
                : de.Year == ate.Year
                    ? $", de {formato.GetMonthName(de.Month)} a {formato.GetMonthName(ate.Month)} de {ate.Year}"
                    : ", de " + ArquivoDaFila.NomeDoMes(de) + " a " + ArquivoDaFila.NomeDoMes(ate);
            return deQuemEstaOLoteVeioDescrito + periodo;
        }
    }

    /// <summary>
    /// A fila contada: os importados, os ignorados (com a razão quando todos repetiam lançamentos), os desfeitos e
    /// os que faltam importar.
    /// </summary>
    public string ContagemDaFila
    {
        get
        {
            if (!ModoFila) return "";
            var importados = LinhasDaFila.Count(l => l.EhImportado);
            var ignorados = LinhasDaFila.Where(l => l.Estado == EstadoNaFila.Ignorado).ToList();
            var desfeitos = LinhasDaFila.Count(l => l.Estado == EstadoNaFila.Desfeito);
            var falta = LinhasDaFila.Count(l => !l.Tratado);
            var partes = new List<string> { Plural.De(importados, "importado", "importados") };
            // The ignored count also appears at zero once nothing is left. The final tally then
            // always says how many were ignored.
            if (ignorados.Count > 0 || falta == 0)
            {
                // O contador conta todo ignorado, mas a razão só sai quando é a mesma para todos.
                var razao = ignorados.Count > 0 && ignorados.All(l => l.PorRepeticao)
                    ? (ignorados.Count == 1 ? ": repetia lançamentos já importados" : ": repetiam lançamentos já importados")
                    : "";
                partes.Add(Plural.De(ignorados.Count, "ignorado", "ignorados") + razao);
            }
            if (desfeitos > 0) partes.Add(Plural.De(desfeitos, "desfeito", "desfeitos"));
            if (falta > 0) partes.Add($"{falta} a importar");
            return string.Join(" · ", partes);
        }
    }

    /// <summary>
    /// As contas do aplicativo que cobrem os arquivos da fila, só no modo da fila.
    /// </summary>
    public string ContasDaFilaTexto => ModoFila && RevisaoDaFila.Count > 0
        ? "Contas: " + string.Join(", ", RevisaoDaFila.Select(r =>
            (r.Encontrada?.Nome ?? r.NomeSugerido) + (r.Falta ? " (falta no BRABELIX)" : " (no BRABELIX)")))
        : "";

    /// <summary>
    /// This and MostraRevisaoDaFila split on FaltamContas: the account list shows only when no
    /// account is missing, and the review takes its place otherwise.
    /// </summary>
    public bool MostraContasDaFila => ModoFila && RevisaoDaFila.Count > 0 && !FaltamContas;
    public bool MostraRevisaoDaFila => TemRevisaoDaFila && FaltamContas;

    /// <summary>O resumo do arquivo da vez, só com o que o usuário vê: os lançamentos que ele importará, o que vai para
    /// um cartão (e de quem), os pagamentos de fatura que ficam soltos, as transferências, os sem categoria e os que já
    /// estavam na conta.</summary>
    public string ResumoDaVez
    {
        get
        {
            if (Previa == null || Itens.Count == 0) return "";
            var importaveis = Itens.Where(i => i.EhImportavel && i.Incluir).ToList();
            var partes = new List<string> { Plural.De(importaveis.Count, "lançamento novo", "lançamentos novos") };

            // Card-bill payments are grouped by the receiving card's name, one phrase per card.
            // Two payments to one card give "2 pagamentos de fatura vão para «card»".
            foreach (var grupo in importaveis.Where(i => i.VaiPagarFatura).GroupBy(i => i.CartaoQueRecebe.Nome))
                partes.Add(Plural.De(grupo.Count(), "pagamento de fatura vai", "pagamentos de fatura vão") + " para «" + grupo.Key + "»");

            var soltos = importaveis.Count(i => i.VaiFicarSolta);
            if (soltos > 0)
                partes.Add(Plural.De(soltos, "pagamento de fatura sem cartão", "pagamentos de fatura sem cartão"));

            var transferencias = importaveis.Count(i => i.VaiUnir || i.VaiTransferir);
            if (transferencias > 0)
                partes.Add(Plural.De(transferencias, "transferência entre as suas contas", "transferências entre as suas contas"));

            // Transfers, bill payments and entries matched by the holder's name are left out here.
            // They are already counted in their own phrases above, or need no category.
            var semCategoria = importaveis.Count(i => i.Item.CategoriaId == null && !i.VaiUnir && !i.VaiTransferir
                && !i.EhPagamentoDeFatura && !i.PeloNomeDoTitular);
            if (semCategoria > 0) partes.Add($"{semCategoria} sem categoria");

            // This counts over every item, not just the importable ones, because entries already
            // in the account are never importable.
            var jaNaConta = Itens.Count(JaNoArquivo);
            if (jaNaConta > 0)
                partes.Add(Plural.De(jaNaConta, "já estava na conta", "já estavam na conta"));

            return string.Join(" · ", partes);
        }
    }

    /// <summary>
    /// Needs at least one read entry. A preview with no entries shows neither the summary nor the
    /// Import button.
    /// </summary>
    public bool TemResumoDaVez => TemVez && Previa?.Itens?.Count > 0;

    public bool MostraImportarDaVez => TemVez && Previa?.Itens?.Count > 0;
    /// <summary>
    /// Ignoring only needs a preview, so an empty file can still be skipped.
    /// </summary>
    public bool MostraIgnorarDaVez => TemVez && Previa != null;
    /// <summary>
    /// The block also shows when reading failed, so the read error has somewhere to appear.
    /// </summary>
    public bool MostraBlocoDaVez => TemVez && (Previa != null || ErroLeitura != null);

    /// <summary>
    /// A voz do arquivo da vez logo abaixo do bloco dele: o que a importação dele disse, só quando o resultado não é
    /// o do arquivo anterior.
    /// </summary>
    public string VozDaVez => TemVez && Previa != null && !ResultadoDoArquivoAnterior && !string.IsNullOrEmpty(ResultadoImport)
        ? ResultadoImport
        : null;

    public bool TemVozDaVez => !string.IsNullOrEmpty(VozDaVez);

    public bool VerAsLinhas
    {
        get => _verAsLinhas;
        set { if (SetProperty(ref _verAsLinhas, value)) NotificarFila(); }
    }
    public string RotuloVerAsLinhas => VerAsLinhas ? "Esconder as linhas" : "Ver as linhas";

    /// <summary>
    /// Outside the queue the grid always shows. In the queue it shows only when the user asked for
    /// the lines and there is a file in turn.
    /// </summary>
    public bool MostraGrade => !ModoFila || (VerAsLinhas && TemVez);
    public bool MostraFiltroDaFila => ModoFila && MostraGrade && TemItens;

    public bool FilaCompacta => ModoFila && MostraGrade;

    public RelayCommand AlternarAsLinhasCommand => _cmdVerAsLinhas ??= new RelayCommand(() => { VerAsLinhas = !VerAsLinhas; });

    public RelayCommand AnalisarDaFilaCommand => _cmdAnalisarDaFila ??= new RelayCommand(() =>
    {
        // The repetition check runs after the analysis because it reads the preview that the
        // analysis has just built.
        AnalisarCommand.Execute(null);
        PularOsRepetidosDaFila();
        NotificarFila();
    });

    /// <summary>
    /// O Importar do arquivo da vez: grava e, se gravou, passa a vez ao próximo arquivo da fila.
    /// </summary>
    public RelayCommand ImportarDaFilaCommand => _cmdImportarDaFila ??= new RelayCommand(() =>
    {
        // AoGravarNaFila sets this flag from inside ConfirmarCommand. Resetting it first means a
        // confirm that saved nothing leaves the turn on the same file.
        _gravouAgora = false;
        VozDoRodape = null;
        ConfirmarCommand.Execute(null);
        // Avançar a vez SÓ quando este arquivo gravou os lançamentos dele.
        if (_gravouAgora) PassarAVez();
        NotificarFila();
    });

    /// <summary>
    /// Ignorar o arquivo da vez: marca-o como tratado, sem importar nem criar nada, e passa a vez.
    /// </summary>
    public RelayCommand IgnorarDaFilaCommand => _cmdIgnorarDaFila ??= new RelayCommand(() =>
    {
        var atual = Vez;
        if (atual == null) return;
        atual.MarcarIgnorado(false);
        // The preview and the read error are cleared before passing the turn. Otherwise the next
        // file would briefly show this file's data.
        LimparPrevia();
        ErroLeitura = null;
        OnPropertyChanged(nameof(ErroLeitura));
        VozDoRodape = null;
        PassarAVez();
        NotificarFila();
    });

    private void AoGravarNaFila(RelatorioImport r)
    {
        if (!ModoFila || Vez is not { } linha) return;
        linha.MarcarImportado(r.Gravados, ContaEscolhida?.Nome);
        // A save of zero entries does not replace the remembered line. Undo then still points at
        // the last file that actually brought entries in.
        _linhaDaUltimaImportacao = r.Gravados > 0 ? linha : _linhaDaUltimaImportacao;
        _gravouAgora = true;
        NotificarFila();
    }

    /// <summary>
    /// O desfazer na fila: a voz da importação vira o rodapé da tela, e o arquivo só é marcado como desfeito quando a
    /// última importação desta execução foi a desfeita.
    /// </summary>
    private void AoDesfazerNaFila()
    {
        if (!ModoFila) return;
        VozDoRodape = ResultadoImport;
        // The line is marked undone only when the undo hit this run's last import. Undoing
        // something older leaves the queue marks as they were.
        if (_ultimaDesfeita && _linhaDaUltimaImportacao is { } linha)
        {
            linha.MarcarDesfeito();
            // Cleared so that a second undo cannot mark the same line again.
            _linhaDaUltimaImportacao = null;
        }
        NotificarFila();
    }

    /// <summary>A leitura da vez tem lançamentos, nenhum importável, e algum deles já estava na conta.</summary>
    private bool RepeteTudo => Previa?.Itens is { Count: > 0 }
        && !Itens.Any(i => i.EhImportavel)
        && Itens.Any(JaNoArquivo);

    /// <summary>O arquivo da vez cujos lançamentos todos já estão na conta é marcado como ignorado por repetição.</summary>
    private bool PularSeRepete()
    {
        // The file is skipped only in queue mode, with a file in turn whose preview has entries
        // and nothing importable.
        if (!(ModoFila && Vez is { } linha && RepeteTudo)) return false;
        linha.MarcarIgnorado(true);
        LimparPrevia();
        return true;
    }

    public void PularOsRepetidosDaFila()
    {
        // The turn passes only when the current file was skipped. A file with something to import
        // stays in turn.
        if (PularSeRepete()) PassarAVez();
        NotificarFila();
    }

    private void PassarAVez()
    {
        // O + 1 é o último arquivo a travar.
        for (int passos = 0; passos <= LinhasDaFila.Count + 1; passos++)
        {
            // With no file left there is nothing to read. Notify before leaving so the screen
            // shows the queue as finished.
            if (FilaDeArquivos.Count == 0)
            {
                NotificarFila();
                return;
            }
            // A conta que o usuário escolheu para o próximo arquivo volta depois de ele ser lido.
            var seguinte = LinhasDaFila.FirstOrDefault(l => string.Equals(l.Caminho, FilaDeArquivos[0], StringComparison.OrdinalIgnoreCase));
            // The account the user picked is captured before the next file is read. Reading it
            // sets a new chosen account, so reading first would lose the pick.
            var pedida = seguinte is { ContaPeloUsuario: true } ? seguinte.Conta : null;
            ProximoArquivoCommand.Execute(null);
            // The pick is restored only when the read produced a preview; a file that failed to
            // read gets no account. It is looked up by Id so that ContaEscolhida is the very
            // object from ContasDoApp.
            if (pedida != null && Previa != null)
            {
                var escolhida = ContasDoApp.FirstOrDefault(x => x.Id == pedida.Id);
                if (escolhida != null) ContaEscolhida = escolhida;
            }
            // A file whose entries are all already in the account is marked ignored here, and the
            // loop moves past it without stopping.
            if (!PularSeRepete()) break;
        }
        NotificarFila();
    }

    public string VozDoRodape
    {
        get => _vozDoRodape;
        private set { if (SetProperty(ref _vozDoRodape, value)) OnPropertyChanged(nameof(TemVozDoRodape)); }
    }
    public bool TemVozDoRodape => !string.IsNullOrEmpty(VozDoRodape);

    /// <summary>
    /// O texto que diz ao usuário o passo seguinte da fila: analisar, ignorar, criar ou escolher a conta, conferir ou
    /// importar o arquivo da vez.
    /// </summary>
    public string ProximoPasso
    {
        get
        {
            if (!ModoFila) return "";
            if (FilaTerminada) return "Todos os arquivos desta pasta foram tratados. Tem mais extratos para importar?";
            if (MostraRevisaoDaFila) return "Próximo passo: crie as contas que faltam, acima, com «Criar as que faltam».";
            var vez = Vez;
            if (vez == null) return "Próximo passo: escolha o arquivo da vez na lista.";
            var qual = vez.Mes.Length > 0 ? "o extrato de " + vez.Mes : "o arquivo «" + vez.Nome + "»";
            var de = vez.Mes.Length > 0 ? "do extrato de " + vez.Mes : "do arquivo «" + vez.Nome + "»";
            if (Previa == null) return "Próximo passo: analise " + qual + ".";
            if (PreviaVazia) return (TemOutraImportacao
                ? "Próximo passo: abra a importação certa para " + qual + ", ou ignore o arquivo."
                : "Próximo passo: ignore " + qual + ", que não tem lançamento para importar.");
            if (!PodeImportar) return PodeCriarContaDoArquivo
                ? "Próximo passo: crie a conta " + de + ", ou escolha a conta que recebe."
                : "Próximo passo: escolha a conta que recebe " + qual + ".";
            return ParouParaConferir
                ? "Próximo passo: confira as transferências e importe " + qual + "."
                : "Próximo passo: importe " + Plural.De(Marcados, "lançamento", "lançamentos") + " " + de + ".";
        }
    }

    public bool MostraCategorizarDaFila => ModoFila && PodeCategorizar;
    public bool MostraDesfazerDaFila => ModoFila && PodeDesfazerEstaImportacao;

    public string DicaDoDesfazerNaFila
    {
        get
        {
            var arquivo = ArquivoDoResultado;
            return arquivo == null
                ? "Os lançamentos que a última importação trouxe saem da conta; os que já estavam ficam."
                : "Desfaz a importação de «" + arquivo + "»: os lançamentos que ela trouxe saem da conta; os que já estavam ficam.";
        }
    }

    public Action AoTerminar { get; set; }
    public Action AoVoltarALista { get; set; }

    /// <summary>O link de voltar aparece quando há para onde voltar e a fila chegou ao fim.</summary>
    public bool TemVoltarALista => AoVoltarALista != null && FilaTerminada;

    public RelayCommand TerminarImportacaoCommand => _cmdTerminar ??= new RelayCommand(() =>
    {
        if (AoTerminar is { } terminar) { terminar(); return; }
        // Navegar may return a message about the navigation; when it does, it is shown in the
        // footer.
        var recado = Navegar?.Invoke("tela.cockpit");
        if (recado != null) VozDoRodape = recado;
    });
    public RelayCommand VoltarAListaDeArquivosCommand => _cmdVoltarALista ??= new RelayCommand(() => AoVoltarALista?.Invoke());

    public AsyncRelayCommand EscolherOutraPastaCommand => _cmdOutraPasta ??= new AsyncRelayCommand(async () =>
    {
        if (Seletor == null) return;
        string pasta;
        try { pasta = await Seletor.EscolherPastaAsync("Escolha a pasta com os extratos para importar"); }
        catch (SeletorIndisponivelException ex) { VozDoRodape = ex.Message; ErroLeitura = ex.Message; OnPropertyChanged(nameof(ErroLeitura)); return; }
        if (!string.IsNullOrWhiteSpace(pasta)) AbrirPasta(pasta);
    });

    public AsyncRelayCommand EscolherOutroArquivoCommand => _cmdOutroArquivo ??= new AsyncRelayCommand(async () =>
    {
        if (Seletor == null) return;
        string arquivo;
        try
        {
            arquivo = await Seletor.EscolherAsync("Escolha o extrato (OFX, CSV, a fatura BTG em PDF, XLS ou XLSX)", "Extrato ou fatura",
                new[] { "*.ofx", "*.OFX", "*.csv", "*.CSV", "*.pdf", "*.PDF", "*.xls", "*.xlsx" });
        }
        catch (SeletorIndisponivelException ex) { VozDoRodape = ex.Message; return; }
        if (string.IsNullOrWhiteSpace(arquivo)) return;
        // Choosing a single file leaves queue mode, so it is handled on its own.
        EncerrarFila();
        CaminhoArquivo = arquivo;
        AnalisarCommand.Execute(null);
        NotificarFila();
    });

    public void AbrirPasta(string pasta)
    {
        IReadOnlyList<string> arquivos;
        try { arquivos = LoteDeArquivos.Expandir(new[] { pasta }); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        { VozDoRodape = "Não deu para ler a pasta: " + ex.Message; return; }

        var grupos = LoteDeArquivos.Agrupar(arquivos.Select(LoteDeArquivos.Reconhecer).ToList());
        // Only files routed to this screen join the queue. The rest are only counted so the user
        // can be told about them.
        var neste = grupos.Where(g => g.Rota == "tela.import-ofx").SelectMany(g => g.Caminhos).ToList();
        var fora = grupos.Where(g => g.Rota != "tela.import-ofx").SelectMany(g => g.Caminhos).Count();
        if (neste.Count == 0)
        {
            VozDoRodape = $"Nenhum extrato nesta pasta ({Path.GetFileName(pasta.TrimEnd('\\', '/'))})."
                + (fora > 0 ? " Ela tem " + Plural.De(fora, "arquivo de outra importação", "arquivos de outra importação")
                    + ": abra pelo menu Arquivo › Importar arquivo…" : "");
            return;
        }

        // The old queue is closed and the last result cleared before the new folder starts. Its
        // messages would otherwise sit over the new first file.
        EncerrarFila();
        ResultadoImport = null; OnPropertyChanged(nameof(ResultadoImport));
        _resultadoDoAnterior = false; NotificarResultadoAnterior();
        LimparPrevia();
        // The first file is read directly and the others wait in the queue behind it.
        CaminhoArquivo = neste[0];
        PorNaFila(neste.Skip(1));
        AnalisarCommand.Execute(null);
        // If the first file only repeats entries, it is skipped straight away and the next one is
        // analysed.
        PularOsRepetidosDaFila();
        // This message is set last so that the skip steps above do not overwrite it.
        if (fora > 0) VozDoRodape = Plural.De(fora, "arquivo desta pasta é", "arquivos desta pasta são")
            + " de outra importação e ficaram de fora: abra pelo menu Arquivo › Importar arquivo…";
        NotificarFila();
    }

    private void NotificarFila()
    {
        SincronizarLinhas();
        foreach (var linha in LinhasDaFila)
            linha.TemPrevia = linha.EhAVez && Previa != null;
        foreach (var nome in new[] { nameof(ModoFila), nameof(SemFila), nameof(Vez), nameof(TemVez), nameof(TemLinhasDepoisDaVez), nameof(FilaTerminada), nameof(FilaEmAndamento),
            nameof(TituloDaFila), nameof(ContagemDaFila), nameof(ContasDaFilaTexto), nameof(MostraContasDaFila), nameof(MostraRevisaoDaFila), nameof(ResumoDaVez), nameof(TemResumoDaVez), nameof(MostraImportarDaVez), nameof(MostraIgnorarDaVez), nameof(MostraBlocoDaVez),
            nameof(VozDaVez), nameof(TemVozDaVez), nameof(RotuloVerAsLinhas), nameof(MostraGrade), nameof(MostraFiltroDaFila), nameof(FilaCompacta), nameof(ProximoPasso), nameof(MostraCategorizarDaFila),
            nameof(MostraDesfazerDaFila), nameof(DicaDoDesfazerNaFila), nameof(TemVoltarALista), nameof(MostraEscolherAPasta) })
            OnPropertyChanged(nome);
    }

    /// <summary>O titular da conta que esta importação escolheu, em texto pronto: «de fulano», «conta sem titular»
    /// quando a conta não tem titular, e vazio quando nenhuma conta foi escolhida.</summary>
    public string DeQuemDaContaEscolhida
    {
        get
        {
            if (ContaEscolhida is not { } c) return "";
            var pessoa = c.Pessoa;
            return pessoa is { Length: > 0 } ? "de " + pessoa.Trim() : "conta sem titular";
        }
    }
    public bool TemDeQuemDaContaEscolhida => DeQuemDaContaEscolhida.Length > 0;

    /// <summary>
    /// Se a conta de destino (a mapeada ou, sem ela, a escolhida) é do exterior, memorizado por conta para não ir ao
    /// SQLite a cada consulta.
    /// </summary>
    private bool ContaDeDestinoEhDoExterior()
    {
        long conta;
        // The mapped account takes precedence over the chosen one. With neither there is no
        // destination, and the answer is false.
        if (ContaMapeada is { } mapeada) conta = mapeada;
        else if (ContaEscolhida?.Id is { } escolhida) conta = escolhida;
        else return false;
        // The memo holds a single account. Switching the destination asks SQLite again, and going
        // back to the earlier account asks again too.
        if (_exteriorDaConta is { } memo && memo.Item1 == conta) return memo.Item2;
        var exterior = DividendoDoExterior.EhContaDoExterior(_conn, conta);
        _exteriorDaConta = (conta, exterior);
        return exterior;
    }
}
