using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using Avalonia.Media;
using CommunityToolkit.Mvvm.Input;
using Dapper;
using Microsoft.Data.Sqlite;
using BRABELIX.Data;
using BRABELIX.Data.Domain;
using BRABELIX.Data.Services;
using BRABELIX.Vocabulario;
using BRABELIX.App.Services;

namespace BRABELIX.App.ViewModels;

/// <summary>Um provento do Open Finance na tela: a linha que JÁ sabe o ativo vem marcada; a que
/// não sabe fica desmarcada e só entra com o ativo ESCOLHIDO na linha. No JCP com o IRRF vazio,
/// registra o IRRF da lei sobre o líquido; o IRRF digitado na linha ganha do da lei.
/// </summary>
public sealed class ProventoDoOfVM : ViewModelBase
{
    public ProventoAchado A { get; }
    public string DataFmt => DataDoDominio.ParaTela(A.Data);
    public string Ativo => A.Ticker ?? "ativo não achado";
    public string Descricao => A.Descricao;
    public string ValorFmt => A.Valor.ToString("N2", Br);
    public bool Marcado
    {
        get => _marcado;
        set => SetProperty(ref _marcado, value);
    }
    /// <summary>Trocar o tipo revê a razão do JCP na hora.</summary>
    public string Tipo
    {
        get => _tipo;
        set
        {
            // If the value is unchanged, the dependent properties are not raised again.
            if (!SetProperty(ref _tipo, value)) return;
            OnPropertyChanged(nameof(EhJcp));
            OnPropertyChanged(nameof(ReferenciaDaLei));
        }
    }
    /// <summary>O tipo «jcp» é o do registro de proventos.</summary>
    public bool EhJcp => Tipo == "jcp";
    /// <summary>O ativo já vem do provento: não precisa escolher.</summary>
    public bool TemAtivoDoTexto => !PrecisaEscolher;
    public string ReferenciaDaLei => JcpPelaLei is { } lei
        ? "o crédito é o líquido; pela lei: " + lei.Frase + ". Com o IR vazio, grava este IRRF; se o informe disser outro, digite-o"
        : "";
    /// <summary>
    /// This is computed again on every read from the item's value and date. It is null when the law
    /// gives no JCP figure, and then the reference text is empty.
    /// </summary>
    public AliquotasDaLei.ValoresDoJcp? JcpPelaLei => AliquotasDaLei.JcpPeloLiquido(A.Valor, A.Data);
    public string? Irrf { get => _irrf; set => SetProperty(ref _irrf, value); }
    /// <summary>As opções que o seletor da linha dá quando o texto não acha o ativo: os do catálogo
    /// que casam a descrição e, logo abaixo, a carteira inteira como ticker.</summary>
    public IReadOnlyList<string> OpcoesDeAtivo { get; } = [];

    public ProventoDoOfVM(ProventoAchado a)
    {
        // The row starts marked only when the item already knows its asset, as an id or a ticker.
        // Otherwise it waits for a chosen asset.
        A = a; Marcado = a.AtivoId.HasValue || a.Ticker is not null; _tipo = a.TipoSugerido;
    }

    public ProventoDoOfVM(ProventoAchado a, IReadOnlyList<string> opcoesDeAtivo) : this(a) => OpcoesDeAtivo = opcoesDeAtivo;

    public bool PodeRegistrar => A.AtivoId.HasValue || A.Ticker is not null || AtivoEscolhido is not null;

    public bool PrecisaEscolher => !A.AtivoId.HasValue && A.Ticker is null;

    public string? AtivoEscolhido
    {
        get => _ativoEscolhido;
        set
        {
            if (!SetProperty(ref _ativoEscolhido, value)) return;
            OnPropertyChanged(nameof(PodeRegistrar));
            // Choosing an asset marks the row. Clearing the choice leaves the mark, and Registrar
            // then lists the row as missing its asset.
            if (value is not null) Marcado = true;
        }
    }

    private string? _ativoEscolhido; private bool _marcado; private string _tipo; private string _irrf = "";

    private static readonly CultureInfo Br = new("pt-BR");
}

/// <summary>Apuração em Investimentos › Proventos do OF: o que chegou pela conta da corretora e
/// ainda não está em Proventos, revisado e registrado de uma vez.</summary>
public sealed class ProventosDoOfViewModel : ViewModelBase
{
    private readonly SqliteConnection _c;
    private string? _resultado;
    private string _tipoParaOsMarcados = "dividendo";

    public ObservableCollection<ProventoDoOfVM> Linhas { get; } = new();

    /// <summary>O resumo do que chegou, em linguagem de gente: quantos chegaram e de que tipo.</summary>
    public string Resumo { get; private set; } = "";
    public bool Vazio => Linhas.Count == 0;
    public bool TemLinhas => !Vazio;
    public string? Resultado { get => _resultado; private set => SetProperty(ref _resultado, value); }
    /// <summary>Os tipos que o registro de provento conhece.</summary>
    public IReadOnlyList<string> Tipos { get; } = ["dividendo", "jcp", "rendimento"];
    /// <summary>O tipo que o botão «Tipo dos marcados» põe nas linhas marcadas.</summary>
    public string TipoParaOsMarcados { get => _tipoParaOsMarcados; set => SetProperty(ref _tipoParaOsMarcados, value); }
    public RelayCommand RegistrarCommand { get; }
    public RelayCommand MarcarTodosCommand { get; }
    public RelayCommand TrocarTipoDosMarcadosCommand { get; }

    public ProventosDoOfViewModel(SqliteConnection c)
    {
        _c = c;
        RegistrarCommand = new RelayCommand(Registrar);
        MarcarTodosCommand = new RelayCommand(() =>
        {
            // Only rows that can be recorded are marked. Unresolved rows stay unmarked until an
            // asset is chosen.
            foreach (var l in Linhas.Where(x => x.PodeRegistrar)) l.Marcado = true;
        });
        TrocarTipoDosMarcadosCommand = new RelayCommand(() =>
        {
            var marcados = Linhas.Where(x => x.Marcado).ToList();
            foreach (var l in marcados) l.Tipo = TipoParaOsMarcados;
            // An empty selection changes nothing and shows a hint instead.
            Resultado = marcados.Count == 0
                ? "Marque os proventos na caixa de cada linha e escolha o tipo."
                : $"Tipo «{TipoParaOsMarcados}» posto em {Plural.De(marcados.Count, "provento marcado", "proventos marcados")}: confira e clique em «Registrar os marcados em Proventos».";
        });
        Recarregar();
    }

    public static int Contar(SqliteConnection c) => new ProventosDoOpenFinance(c).Achar().Count;

    private void Recarregar()
    {
        Linhas.Clear();
        var apuracao = new ProventosDoOpenFinance(_c);
        var carteira = _c.Query<string>(
            "SELECT ticker FROM ativo WHERE ativo = 1 ORDER BY ticker").ToList();
        foreach (var a in apuracao.Achar())
        {
            // A row whose asset is already known gets no selector options, so OpcoesDeAtivo stays
            // empty.
            if (a.AtivoId is not null || a.Ticker is not null) { Linhas.Add(new ProventoDoOfVM(a)); continue; }
            // se o texto não diz o ticker, o seletor mostra primeiro os do catálogo que casam a
            // descrição e depois todos os tickers da carteira.
            var candidatos = apuracao.Candidatos(a.Descricao);
            // Catalog matches come first. The portfolio tickers follow without the ones already
            // listed, so no ticker appears twice in the selector.
            Linhas.Add(new ProventoDoOfVM(a, candidatos.Concat(carteira.Where(t => !candidatos.Contains(t))).ToList()));
        }
        // The summary counts by the suggested type, not the type now chosen in each row, so
        // changing a row's type does not change it.
        var porTipo = Linhas.GroupBy(l => l.A.TipoSugerido).ToDictionary(g => g.Key, g => g.Count());
        int N(string t) => porTipo.GetValueOrDefault(t);
        Resumo = Vazio ? ""
            : $"{Plural.De(Linhas.Count, "provento chegou", "proventos chegaram")} pela conta da corretora e ainda não {(Linhas.Count == 1 ? "está" : "estão")} em Proventos: {N("jcp")} JCP, {N("dividendo")} dividendos e {N("rendimento")} rendimentos de fundo imobiliário.";
        // Vazio, TemLinhas and Resumo have no setters that notify, so they are raised by hand
        // after each reload.
        foreach (var n in new[] { nameof(Vazio), nameof(TemLinhas), nameof(Resumo) }) OnPropertyChanged(n);
    }

    private void Registrar()
    {
        // A blocked write stops before any row is touched and shows its message instead.
        try { ExigirEscrita(); } catch (EscritaBloqueadaException ex) { Resultado = ex.Message; return; }
        var apuracao = new ProventosDoOpenFinance(_c);
        int registrados = 0;
        var faltaAtivo = new List<string>(); var ativosNovos = new List<string>(); var faltaCnpj = new List<string>();
        // The marked rows are copied to a list first because Recarregar clears Linhas after the
        // loop. A failing row goes to faltaAtivo and the others are still recorded.
        foreach (var l in Linhas.Where(x => x.Marcado).ToList())
        {
            long ativo;
            // AtivoDoTicker may create the asset. The flag lists it as new, and a blank CNPJ lists
            // it again, because the JCP sheet asks for the payer's CNPJ.
            if (l.A.AtivoId is { } id) ativo = id;
            else if (l.A.Ticker is { } t) { (ativo, var ativoNovo) = apuracao.AtivoDoTicker(t, out var cnpj); (ativoNovo ? ativosNovos : null)?.Add(t); if (string.IsNullOrWhiteSpace(cnpj)) faltaCnpj.Add(t); }
            else if (l.AtivoEscolhido is { } esc) { (ativo, var ativoNovo) = apuracao.AtivoDoTicker(esc, out var cnpj); (ativoNovo ? ativosNovos : null)?.Add(esc); if (string.IsNullOrWhiteSpace(cnpj)) faltaCnpj.Add(esc); }
            else { var candidatos = apuracao.Candidatos(l.A.Descricao); faltaAtivo.Add(candidatos.Count > 1 ? $"{l.DataFmt}: o texto serve a mais de um ativo da base ({string.Join(", ", candidatos)}): escolha o ativo na linha" : $"{l.DataFmt}: o texto não diz o ticker do ativo: escolha o ativo na linha (ou cadastre-o em Investimentos › Ativos)"); continue; }
            decimal irrf = 0m;
            if (!string.IsNullOrWhiteSpace(l.Irrf))
            {
                var lido = DinheiroDigitado.Ler(l.Irrf);
                // An IRRF the user typed that cannot be read skips only this row, and the reason
                // joins the left-out list. It is never silently replaced by the legal amount.
                if (!lido.EhOk) { faltaAtivo.Add(l.DataFmt + " " + l.Ativo + ": " + lido.Mensagem); continue; }
                irrf = lido.Valor;
            }
            else if (l.EhJcp && l.JcpPelaLei is { } lei) irrf = lei.Irrf;
            apuracao.Registrar(l.A, l.Tipo, ativo, irrf);
            registrados++;
        }
        // Reloading drops the rows just recorded, because Achar returns only what is not yet in
        // Proventos. Rows left out stay with their choices reset.
        Recarregar();
        Resultado = $"Registrado: {Plural.De(registrados, "provento", "proventos")} em Proventos (o Espelho do IRPF passa a mostrá-los nas fichas de rendimentos)."
            + (ativosNovos.Count > 0 ? $" {Plural.De(ativosNovos.Count, "ativo novo", "ativos novos")} em Investimentos › Ativos: {string.Join(", ", ativosNovos.Distinct())}." : "")
            + (faltaCnpj.Count > 0 ? $" Sem o CNPJ da empresa no catálogo: {string.Join(", ", faltaCnpj.Distinct())}; a ficha do JCP pede o CNPJ da fonte pagadora: copie-o do informe de rendimentos da empresa." : "")
            + (faltaAtivo.Count > 0 ? $" Ficaram de fora: {string.Join("; ", faltaAtivo.Take(5).Select(p => p.TrimEnd('.', ' ')))}{(faltaAtivo.Count > 5 ? $" e mais {faltaAtivo.Count - 5}." : ".")}" : "");
    }
}

/// <summary>Uma linha em aberto numa conta, na tela.</summary>
public sealed class LinhaAberta : ViewModelBase
{
    public LinhaAberta(LinhaQueExplica l) => L = l;
    public LinhaQueExplica L { get; }
    public long Id => L.Id;
    /// <summary>
    /// A date not in the yyyy-MM-dd form is shown as it is stored.
    /// </summary>
    public string DataFmt => DateTime.TryParseExact(L.Data, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)
        ? d.ToString("dd/MM/yyyy", Br) : L.Data;
    public string ValorFmt => DinheiroDaConta.NaMoeda(L.Valor, Moeda);
    /// <summary>A descrição da linha; sem ela, a categoria; sem nenhuma, «(sem descrição)».</summary>
    public string DescricaoFmt => !string.IsNullOrWhiteSpace(L.Descricao) ? L.Descricao
        : (L.Categoria ?? "(sem descrição)");
    /// <summary>O código da moeda da conta, com que o valor é exibido.</summary>
    public string Moeda { get; init; } = "BRL";
    /// <summary>A linha já foi vista.</summary>
    public bool Vista { get => _vista; set => SetProperty(ref _vista, value); }
    private bool _vista;

    private static readonly CultureInfo Br = new("pt-BR");
}
