/*
 * Reads an IRPF .DEC declaration into a preview and, on confirmation, writes it to the database
 * through ImportDecService. A file arrives from Seletor, from CaminhoArquivo or from the head of
 * FilaDeArquivos, and Analisar turns it into Previa and one ItemDecVM per item. Analisar also
 * warns when a declaration with the same Previa.Hash was already imported. Confirmar needs that
 * preview. It either fills in missing item codes from an earlier import or runs the full import,
 * then lists the left-out items in DeFora and clears the preview. Resultado carries every message,
 * and the derived properties are refreshed by hand after each change to Previa or DeFora.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Data.Sqlite;
using BRABELIX.App.Services;
using BRABELIX.Vocabulario;

namespace BRABELIX.App.ViewModels;

/// <summary>
/// Importação da declaração oficial do IRPF (.DEC): a leitura mostra o que entra
/// e o que fica de fora; a importação, depois da leitura, grava.
/// </summary>
public sealed class ImportDecViewModel : ViewModelBase
{
    /// <summary>
    /// The connection is kept because ImportDecService.LinhasSemOCodigo is static and takes it
    /// directly. The service instance is built on this same connection.
    /// </summary>
    private readonly SqliteConnection _conn;
    private readonly ImportDecService _servico;
    public ImportDecViewModel(SqliteConnection conn)
    {
        _conn = conn;
        _servico = new ImportDecService(conn);
    }

    /// <summary>Abre uma tela a partir do código dela; devolve o motivo quando não abre.</summary>
    public System.Func<string, string?>? Navegar { get; set; }

    /// <summary>O que ficou de fora da importação, uma linha por item, com o botão de ir.</summary>
    public System.Collections.ObjectModel.ObservableCollection<ItemDeForaVM> DeFora { get; } = new();
    /// <summary>
    /// This value is computed, so each change to DeFora in this class is followed by a manual
    /// OnPropertyChanged(nameof(TemDeFora)).
    /// </summary>
    public bool TemDeFora => DeFora.Count > 0;

    /// <summary>
    /// O destino de um item que ficou de fora: a tela onde ele se completa
    /// e o rótulo do botão.
    /// </summary>
    public static (string Rota, string Rotulo)? DestinoDoQueFicouDeFora(ItemDec i) => i.Destino switch
    {
        DestinoDoItemDec.Divida =>
            ("tela.financiamento", "Abrir o Financiamento"),
        DestinoDoItemDec.Exterior or DestinoDoItemDec.ContaExterior =>
            ("tela.exterior", "Abrir o Exterior"),
        DestinoDoItemDec.Cripto =>
            ("tela.cripto-lista", "Abrir as Criptos"),
        DestinoDoItemDec.EmprestimoConcedido =>
            ("tela.emprestimos-concedidos", "Abrir os Empréstimos concedidos"),
        DestinoDoItemDec.Conta =>
            ("tela.contas", "Abrir as Contas"),
        DestinoDoItemDec.Aplicacao or DestinoDoItemDec.Previdencia =>
            ("tela.aplicacoes", "Abrir as Aplicações"),
        DestinoDoItemDec.RendaVariavel =>
            ("tela.operacoes", "Abrir as Operações"),
        DestinoDoItemDec.Bem =>
            ("tela.bens-lista", "Abrir os Bens"),
        DestinoDoItemDec.PorCodigo =>
            ("tela.bens-lista", "Abrir os Bens"),
        DestinoDoItemDec.ForaDaImportacao when i.Rotulo == "criptoativo" =>
            ("tela.cripto-lista", "Abrir as Criptos"),
        DestinoDoItemDec.ForaDaImportacao when i.Rotulo == "participação em empresa" =>
            ("tela.pessoas", "Abrir Pessoas"),
        DestinoDoItemDec.ForaDaImportacao when i.Bem is not null =>
            ("tela.bens-lista", "Abrir os Bens"),
        _ => null,
    };

    /// <summary>
    /// As linhas do «fica de fora»: o item, o valor e a situação dita na declaração,
    /// e o botão da tela onde ele se completa. Função pura.
    /// </summary>
    public static IReadOnlyList<ItemDeForaVM> LinhasDoQueFicouDeFora(IEnumerable<ItemDec> deFora)
    {
        // The pt-BR culture is fixed so values use a dot for thousands and a comma for decimals
        // whatever the machine culture is, e.g. 1234.5 formats as "1.234,50".
        var br = System.Globalization.CultureInfo.GetCultureInfo("pt-BR");
        return deFora.Select(i =>
        {
            // The discrimination appears in parentheses only when it is not blank. For example,
            // Rotulo "conta", blank Discriminacao, Valor 1500 and Situacao "x" give "conta,
            // 1.500,00: x".
            string texto = i.Rotulo
                + (string.IsNullOrWhiteSpace(i.Discriminacao) ? "" : $" ({i.Discriminacao})")
                + ", " + i.Valor.ToString("N2", br) + ": " + i.Situacao;
            // The destination is null when the switch reaches its default case. In that case both
            // Rota and Rotulo are null and the line has no target screen.
            var destino = DestinoDoQueFicouDeFora(i);
            return new ItemDeForaVM(texto, destino?.Rota, destino?.Rotulo);
        }).ToList();
    }

    /// <summary>Abre a tela de destino do tipo do item.</summary>
    public RelayCommand<ItemDeForaVM>? AbrirDestinoCommand => _cmdAbrirDestino
        ??= new RelayCommand<ItemDeForaVM>(l =>
        {
            // A null line or a line with no route does nothing, so lines without a destination are
            // inert.
            var rota = l?.Rota;
            if (rota is null) return;
            // Without a navigation callback, the user is told to open the screen from the menu,
            // using the label from RegistroTelas or the raw route when it is not registered. With
            // a callback, a non-null return is the failure reason.
            if (Navegar is null)
                Resultado = $"«{l!.Texto}»: abra {RegistroTelas.Achar(rota)?.Rotulo ?? rota} pelo menu.";
            else if (Navegar(rota) is { } falha)
                Resultado = "A tela não abriu: " + falha;
        });
    /// <summary>
    /// Each command is created on its first get through ??= and cached in its field, so bindings
    /// always receive the same instance.
    /// </summary>
    private RelayCommand<ItemDeForaVM>? _cmdAbrirDestino;

    /// <summary>Tira o item da lista do que ficou de fora, sem mexer na base.</summary>
    public RelayCommand<ItemDeForaVM>? DeixarParaDepoisCommand => _cmdDeixarParaDepois
        ??= new RelayCommand<ItemDeForaVM>(l =>
        {
            // The change touches only the on-screen list. Remove does nothing when the line is not
            // present, and TemDeFora is re-raised either way.
            if (l is null) return;
            DeFora.Remove(l);
            OnPropertyChanged(nameof(TemDeFora));
        });
    private RelayCommand<ItemDeForaVM>? _cmdDeixarParaDepois;

    private ISeletorDeArquivo? _seletor;
    /// <summary>
    /// This property raises its change by hand instead of through SetProperty.
    /// EscolherArquivoCommand does nothing until it is set.
    /// </summary>
    public ISeletorDeArquivo? Seletor { get => _seletor; set { _seletor = value; OnPropertyChanged(); } }

    private string _caminho = "";
    public string CaminhoArquivo { get => _caminho; set => SetProperty(ref _caminho, value); }

    private string _resultado = "";
    public string Resultado
    {
        get => _resultado;
        private set
        {
            // TemResultado is notified only when the text actually changed.
            if (SetProperty(ref _resultado, value))
                OnPropertyChanged(nameof(TemResultado));
        }
    }
    public bool TemResultado => Resultado.Length > 0;

    public System.Collections.ObjectModel.ObservableCollection<ItemDecVM> Itens { get; } = new();
    public System.Collections.ObjectModel.ObservableCollection<string> FilaDeArquivos { get; } = new();
    /// <summary>
    /// The private setter raises no notification, so each place that assigns Previa raises Previa,
    /// TemPrevia, CabecalhoFmt and ResumoFmt afterwards.
    /// </summary>
    public PreviaDec? Previa { get; private set; }
    public bool TemPrevia => Previa is not null;

    /// <summary>Quem é a declaração, em uma frase: exercício, declarante, quantos bens.</summary>
    public string CabecalhoFmt
    {
        get
        {
            // The header is empty before any read, after a failed read and after an import.
            if (Previa is null) return "";
            var br = System.Globalization.CultureInfo.GetCultureInfo("pt-BR");
            var d = Previa.Declaracao;
            // Produces e.g. "Declaração de <ano-calendário> (entregue em <exercício>) · <nome> · 3
            // bens somando 12.000,00 em 31/12". The name part is empty when there is no declarant.
            return $"Declaração de {d.Cabecalho.AnoCalendario} (entregue em {d.Cabecalho.Exercicio}) · " +
                   $"{d.Declarante?.Nome} · {Plural.De(d.Bens.Count, "bem", "bens")} somando " +
                   $"{d.TotalDosBens.ToString("N2", br)} em 31/12";
        }
    }

    /// <summary>Quantos itens entram e quantos ficam de fora (o motivo fica na linha).</summary>
    public string ResumoFmt
    {
        get
        {
            if (Previa is null) return "";
            // entram follows the user's checkboxes, while fora follows the service rule and
            // ignores them. The two counts therefore need not add up to Itens.Count.
            int entram = Itens.Count(i => i.Incluir),
                fora = Itens.Count(i => ImportDecService.FicaDeFora(i.Item));
            return $"{Plural.De(entram, "item entra", "itens entram")} · {Plural.De(fora, "fica de fora", "ficam de fora")} (dito em cada linha)";
        }
    }

    public RelayCommand EscolherArquivoCommand => _cmdEscolher ??= new RelayCommand(async () =>
    {
        // Without a selector the command returns silently.
        if (Seletor is null) return;
        try
        {
            string? caminho = await Seletor.EscolherAsync(
                "Escolha a declaração do IRPF (.DEC)",
                "Declaração do IRPF",
                "*.DEC", "*.dec");
            // A cancelled or empty choice leaves the path and the preview as they were. A real
            // path is read at once.
            if (caminho is { Length: > 0 })
            {
                CaminhoArquivo = caminho;
                Analisar();
            }
        }
        catch (SeletorIndisponivelException ex)
        {
            // Selector failures become a message instead of propagating out of the async command.
            Resultado = MensagemDeErroDaBase.Para(ex, "gravação");
        }
    });
    private RelayCommand? _cmdEscolher;

    public RelayCommand AnalisarCommand => _cmdAnalisar ??= new RelayCommand(Analisar);

    /// <summary>
    /// Fila de declarações escolhidas de uma vez: a próxima se lê com um botão,
    /// sem escolher de novo o arquivo.
    /// </summary>
    public bool TemFila => FilaDeArquivos.Count > 0;
    public string RotuloDoProximo =>
        $"Ler a próxima declaração ({FilaDeArquivos.Count} na fila): " +
        (FilaDeArquivos.Count > 0 ? Path.GetFileName(FilaDeArquivos[0]) : "");

    public void PorNaFila(IEnumerable<string> caminhos)
    {
        // Paths already queued are skipped by ordinal string equality, so the same file written
        // with different letter case enters twice.
        foreach (var p in caminhos)
            if (!FilaDeArquivos.Contains(p)) FilaDeArquivos.Add(p);
        OnPropertyChanged(nameof(TemFila));
        OnPropertyChanged(nameof(RotuloDoProximo));
    }

    public RelayCommand ProximoArquivoCommand => _cmdProximo ??= new RelayCommand(() =>
    {
        // The head is read and then removed, so the label shows the next file. With queue [a, b],
        // a is read and the label becomes "(1 na fila): b".
        if (FilaDeArquivos.Count == 0) return;
        CaminhoArquivo = FilaDeArquivos[0];
        FilaDeArquivos.RemoveAt(0);
        OnPropertyChanged(nameof(TemFila));
        OnPropertyChanged(nameof(RotuloDoProximo));
        Analisar();
    });

    public RelayCommand ConfirmarCommand => _cmdConfirmar ??=
        ComandoDeUmClique.Criar(() =>
        {
            // When Barrado reports a reason, that reason is shown and nothing is written.
            if (Barrado(out var razao)) { Resultado = razao!; return; }
            Confirmar();
        });

    private RelayCommand? _cmdAnalisar;
    private RelayCommand? _cmdConfirmar;
    private RelayCommand? _cmdProximo;

    /// <summary>Lê o arquivo e pergunta; a tela mostra o que entra e o que fica de fora.</summary>
    public void Analisar()
    {
        // Messages and the left-out list from the previous import are cleared before the new read.
        Resultado = "";
        DeFora.Clear();
        OnPropertyChanged(nameof(TemDeFora));
        try
        {
            // With no path the method returns from inside the try, so the notifications at the end
            // are not raised on this path.
            if (string.IsNullOrWhiteSpace(CaminhoArquivo))
            { Resultado = "Escolha o arquivo .DEC que o programa da Receita gravou (a pasta «IRPF2026/transmitidas» guarda a cópia)."; return; }
            // The whole file is read into memory, and the file name is passed with the bytes.
            Previa = _servico.Analisar(File.ReadAllBytes(CaminhoArquivo), Path.GetFileName(CaminhoArquivo));
            Itens.Clear();
            foreach (var i in Previa.Itens) Itens.Add(new ItemDecVM(i));
            // Each new item re-raises ResumoFmt on any property change, so the counts follow the
            // checkboxes. The old items were already cleared.
            foreach (var item in Itens)
                item.PropertyChanged += (_, _) => OnPropertyChanged(nameof(ResumoFmt));
            if (Previa.Declaracao.Avisos.Count > 0)
                Resultado = string.Join(" ", Previa.Declaracao.Avisos);
            // A non-null date means this hash was imported before. The message then depends on how
            // many lines of that import lack the item code.
            if (_servico.JaImportadoEm(Previa.Hash) is { } quando)
            {
                // Importação antiga (antes do CDITEM): as linhas abertas não carregam
                // o código, então releitura + atualização é a única conferência (C4223).
                int semCodigo = ImportDecService.LinhasSemOCodigo(_conn, Previa.Hash);
                // With zero lines missing the code, the message warns that importing again would
                // duplicate what the declaration opened. Otherwise it says Importar will only fill
                // in the codes. A timestamp of at least ten characters is cut to its first ten
                // before formatting.
                string aviso = semCodigo <= 0
                    ? $"Esta declaração já foi importada nesta base em {DataDoDominio.ParaTela(quando.Length >= 10 ? quando[..10] : quando)}: importar de novo duplicaria o que ela abriu."
                    : $"Esta declaração já foi importada nesta base em {DataDoDominio.ParaTela(quando.Length >= 10 ? quando[..10] : quando)}, antes de o BRABELIX guardar " +
                    $"o código de cada item: {Plural.De(semCodigo, "linha está", "linhas estão")} sem o código declarado. «Importar» agora só completa o código " +
                    $"dessas linhas, sem criar nada de novo.";
                // The earlier-import warning goes before any declaration warnings set above.
                Resultado = aviso + (string.IsNullOrEmpty(Resultado) ? "" : " " + Resultado);
            }
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // Any failure except running out of memory drops the preview, so Confirmar refuses
            // until a successful read.
            Previa = null;
            Itens.Clear();
            Resultado = "Não li a declaração: " + MensagemDeErroDaBase.Para(ex, "gravação");
        }
        // These notifications run after both a successful read and a caught failure.
        OnPropertyChanged(nameof(Previa));
        OnPropertyChanged(nameof(TemPrevia));
        OnPropertyChanged(nameof(CabecalhoFmt));
        OnPropertyChanged(nameof(ResumoFmt));
    }

    public void Confirmar()
    {
        // Confirmar needs a preview from Analisar first.
        if (Previa is null) { Resultado = "Leia a declaração antes de importar."; return; }
        try
        {
            // This call runs before any write, so a throw from it lands in the catch below with
            // the usual message.
            ExigirEscrita();
            // The update path needs both an earlier import of this hash and at least one line
            // lacking the code. Otherwise the full import runs.
            if (_servico.JaImportadoEm(Previa.Hash) is not null
                && ImportDecService.LinhasSemOCodigo(_conn, Previa.Hash) > 0)
            {
                // A importação anterior não guardou o código (C4223): o «Importar»
                // vira conferência e atualização, sem criar nada de novo.
                var (atualizadas, _) = _servico.CompletarOCodigo(Previa);
                // Recounting after the update gives the lines that matched no single item of the
                // declaration and stayed unchanged.
                int semPar = ImportDecService.LinhasSemOCodigo(_conn, Previa.Hash);
                string detalhe = semPar <= 0 ? ""
                    : $" {Plural.De(semPar, "linha", "linhas")} não {(semPar == 1 ? "casou" : "casaram")} com uma só da declaração (o texto ou o valor mudou depois da importação) e {(semPar == 1 ? "ficou" : "ficaram")} como {(semPar == 1 ? "estava" : "estavam")}: no Espelho, confira o código com a declaração.";
                Resultado = "Código declarado completado em " + Plural.De(atualizadas, "linha", "linhas")
                    + " que esta declaração abriu; nada novo foi criado." + detalhe;
                // The preview is cleared so a second click cannot repeat the update.
                Previa = null;
                Itens.Clear();
                OnPropertyChanged(nameof(Previa));
                OnPropertyChanged(nameof(TemPrevia));
                OnPropertyChanged(nameof(CabecalhoFmt));
                OnPropertyChanged(nameof(ResumoFmt));
                return;
            }
            // O que não entra na base, com o porquê dito por cima dos rótulos sem
            // detalhe: a tela lista cada item, com o botão que abre (ou abriria) o
            // lugar certo para completá-lo (CONTEXTO.md, C4218).
            ImportDecService.DeForaPorMotivo(Previa.Itens.Where(ImportDecService.FicaDeFora));
            // The left-out lines are built from the preview before the write, by the service rule
            // rather than the checkboxes.
            var deFora = LinhasDoQueFicouDeFora(Previa.Itens.Where(ImportDecService.FicaDeFora));
            var r = _servico.Confirmar(Previa);
            // The first six counts always appear. Each later part is appended only when its count
            // is positive or its phrase is non-empty.
            Resultado =
                $"Declaração importada: {Plural.De(r.Pessoas, "pessoa", "pessoas")}, {Plural.De(r.Contas, "conta", "contas")}, " +
                $"{Plural.De(r.Aplicacoes, "aplicação", "aplicações")}, {Plural.De(r.RendaVariavel, "posição de renda variável", "posições de renda variável")}, " +
                $"{Plural.De(r.Bens, "bem", "bens")} e {Plural.De(r.Previdencias, "previdência", "previdências")}" +
                (r.Criptos > 0 ? $" e {Plural.De(r.Criptos, "criptoativo", "criptoativos")}" : "") +
                (r.Exteriores > 0 ? $" e {Plural.De(r.Exteriores, "posição no exterior", "posições no exterior")}" : "") +
                (r.ContasNoExterior > 0 ? $" e {Plural.De(r.ContasNoExterior, "conta no exterior", "contas no exterior")}" : "") +
                (r.EmprestimosConcedidos > 0 ? $" e {Plural.De(r.EmprestimosConcedidos, "empréstimo concedido a receber", "empréstimos concedidos a receber")}" : "") +
                (r.OutrosCreditos > 0 ? $" e {Plural.De(r.OutrosCreditos, "outro crédito a receber", "outros créditos a receber")}" : "") +
                (r.PorCodigo > 0 ? $" e {Plural.De(r.PorCodigo, "bem ou direito por código", "bens ou direitos por código")} em Investimentos › Bens" : "") +
                (r.Dividas > 0 ? $" e {Plural.De(r.Dividas, "empréstimo ou financiamento", "empréstimos ou financiamentos")} em Investimentos › Financiamento (SAC/PRICE)" : "") + "." +
                (r.Empresas > 0 ? $" {Plural.De(r.Empresas, "empresa criada", "empresas criadas")} em Pessoas, com as quotas ligadas." : "") +
                (r.PrejuizoDeAbertura.Length > 0 ? " " + r.PrejuizoDeAbertura : "") +
                (r.FraseDasDividas.Length > 0 ? " " + r.FraseDasDividas : "") +
                (r.FraseDoExterior.Length > 0 ? " " + r.FraseDoExterior : "") +
                " Os valores são os de 31/12 do ano declarado: o ano seguinte abre com eles." +
                (deFora.Count > 0 ? $"\nFicou de fora: {Plural.De(deFora.Count, "item", "itens")}, na lista abaixo, cada um com a tela onde se completa." : "");
            // DeFora is refilled only after a successful import. On failure it stays as Analisar
            // left it.
            DeFora.Clear();
            foreach (var item in deFora) DeFora.Add(item);
            OnPropertyChanged(nameof(TemDeFora));
            // The preview is cleared so the same read cannot be imported twice.
            Previa = null;
            Itens.Clear();
            OnPropertyChanged(nameof(Previa));
            OnPropertyChanged(nameof(TemPrevia));
            OnPropertyChanged(nameof(CabecalhoFmt));
            OnPropertyChanged(nameof(ResumoFmt));
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // On failure Previa and Itens stay intact, so the user can fix the cause and confirm
            // again without rereading.
            Resultado = "Não importei: " + MensagemDeErroDaBase.Para(ex, "gravação");
        }
    }
}
