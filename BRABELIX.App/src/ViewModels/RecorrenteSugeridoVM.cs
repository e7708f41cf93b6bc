using System;
using System.Globalization;
using System.Runtime.CompilerServices;
using CommunityToolkit.Mvvm.ComponentModel;
using BRABELIX.App.Services;
using BRABELIX.Data.Services;
using BRABELIX.Vocabulario;

namespace BRABELIX.App.ViewModels;

/// <summary>
///  Uma sugestão de recorrência tirada do histórico (RecorrentesDoHistorico). Aceitar cria a série
///  mensal com o término escolhido; nada é criado sozinho.
/// </summary>
public sealed class RecorrenteSugeridoVM : ObservableObject
{
    private static readonly CultureInfo Br = new("pt-BR");

    /// <summary>Maneiras de dizer «até quando repete»:</summary>
    public const string TerminoPorMeses = "meses";

    public const string TerminoAteDezembro = "dezembro";
    public const string TerminoSemFim = "sem-fim";

    /// <summary>Até uma data escolhida; 0 ocorrências → recusa com o porquê.</summary>
    public const string TerminoAteData = "data";

    /// <summary>Teto de «repetir por quantos meses».</summary>
    public const int TetoDeMeses = 120;

    private string _termino;

    /// <summary>Escola ou faculdade começa em «até dezembro».</summary>
    public RecorrenteSugeridoVM(RecorrenteSugerido s)
    {
        S = s;
        _termino = RecorrentesDoHistorico.EhEscolaOuFaculdade(s.CategoriaCodigo, s.Categoria) ? TerminoAteDezembro : TerminoPorMeses;
    }

    public RecorrenteSugerido S { get; }

    /// <summary>Chave da sugestão: a tela guarda o que deu certo/erro de cada uma.</summary>
    public string Chave => S.Chave;

    public string Descricao => S.Descricao;

    public string ValorMedioFmt => S.ValorMedio.ToString("N2", Br);

    /// <summary>«de 2.755,00 a 2.973,15» quando o valor anda, «sempre o mesmo valor» quando é uma coisa só.</summary>
    public string Faixa
        => S.Menor == S.Maior
            ? "sempre o mesmo valor"
            : "de " + S.Menor.ToString("N2", Br) + " a " + S.Maior.ToString("N2", Br);

    /// <summary>«Conta · cerca de 500,00 por mês (faixa) · dia típico 10 · 13 meses seguidos · Categoria».
    /// Quando o valor anda: «valor varia: média dos últimos 3 meses …».</summary>
    public string Detalhe
    {
        get
        {
            var d = S.Conta + " · "
                 + (S.ValorVaria
                    ? $"valor varia: média dos últimos {3} meses {ValorMedioFmt} ({Faixa})"
                    : S.Menor == S.Maior
                        ? ValorMedioFmt + " por mês (" + Faixa + ")"
                        : "cerca de " + ValorMedioFmt + " por mês (" + Faixa + ")")
                 + $" · dia típico {S.DiaTipico} · {Plural.De(S.Ocorrencias, "mês seguido", "meses seguidos")}";
            return S.Categoria is { Length: > 0 } c ? d + " · " + c : d;
        }
    }

    /// <summary>A tela pinta o aviso da média quando o valor anda.</summary>
    public bool ValorVaria => S.ValorVaria;

    public string Proxima => DataDoDominio.ParaTela(S.Proxima);

    public string NomeAcessivel
        => $"Parece recorrente: {Descricao}. {Detalhe}. Próxima em {Proxima}.";

    /// <summary>Término escolhido.</summary>
    public string Termino => _termino;

    private void Escolher(string t)
    {
        if (_termino == t)
        {
            return;
        }

        _termino = t;
        foreach (var p in new[] { nameof(Termino), nameof(PorMeses), nameof(AteDezembro), nameof(SemFim), nameof(AteData), nameof(RepeticaoFmt), nameof(DicaDoCriar) })
        {
            OnPropertyChanged(p);
        }
    }

    public bool PorMeses { get => _termino == TerminoPorMeses; set { if (value) Escolher(TerminoPorMeses); } }
    public bool AteDezembro { get => _termino == TerminoAteDezembro; set { if (value) Escolher(TerminoAteDezembro); } }

    /// <summary>«Sem fim» é escolha explícita: a sugestão nunca começa assim.</summary>
    public bool SemFim { get => _termino == TerminoSemFim; set { if (value) Escolher(TerminoSemFim); } }

    /// <summary>A categoria da sugestão é de assinatura (AssinaturasDaAgenda): assinatura não aceita «sem fim».</summary>
    public bool EhAssinatura
        => AssinaturasDaAgenda.CategoriaEhAssinatura(S.CategoriaCodigo, S.Categoria);

    public bool PodeSemFim => !EhAssinatura;

    /// <summary>Até a data escolhida (RecorrenciaService.OcorrenciasAte).</summary>
    public bool AteData { get => _termino == TerminoAteData; set { if (value) Escolher(TerminoAteData); } }

    private string _mesesTxt = "12";

    /// <summary>Quantos meses repetir. Digitar escolhe «por meses».</summary>
    public string MesesTxt
    {
        get => _mesesTxt;
        set
        {
            if (SetProperty(ref _mesesTxt, value ?? ""))
            {
                Escolher(TerminoPorMeses);
                OnPropertyChanged(nameof(RepeticaoFmt));
                OnPropertyChanged(nameof(DicaDoCriar));
            }
        }
    }

    /// <summary>A data escolhida (dd/mm/aaaa).</summary>
    private string _ateDataTxt = "";

    public string AteDataTxt
    {
        get => _ateDataTxt;
        set
        {
            if (SetProperty(ref _ateDataTxt, value ?? ""))
            {
                Escolher(TerminoAteData);   // digitou: é esse o termo; a recusa, se houver, é do criar
                OnPropertyChanged(nameof(RepeticaoFmt));
                OnPropertyChanged(nameof(DicaDoCriar));
            }
        }
    }

    /// <summary>Primeira ocorrência como data (null quando a data não é reconhecível).</summary>
    private DateTime? Primeira
        => DateTime.TryParseExact(S.Proxima, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var p)
            ? p : null;

    /// <summary>Meses de «até dezembro»: da primeira ocorrência até o mês 12 do ano dela (1 se ela já é em dezembro).</summary>
    public int MesesAteDezembro => Primeira is { } p ? 12 - p.Month + 1 : 12;

    /// <summary>O TOTAL escolhido: null = sem fim, número = repetições finitas, 0 = inviável com
    /// o motivo em <paramref name="recusa"/> (sem fim numa assinatura, data inválida, que não cabe
    /// ou passa do limite, meses fora do limite).</summary>
    public int? TotalEscolhido(out string? recusa)
    {
        recusa = null;
        if (_termino == TerminoSemFim && EhAssinatura)
        {
            recusa = "Assinatura tem prazo, para ser revista: escolha 12 meses, até o fim do ano ou uma data. Nada foi gravado.";
            return 0;   // 0 = inviável (não é «sem fim»)
        }
        if (_termino == TerminoSemFim)
        {
            return null;
        }

        if (_termino == TerminoAteDezembro)
        {
            return MesesAteDezembro;
        }

        if (_termino == TerminoAteData)
        {
            var iso = DataDoDominio.LerParaIso(_ateDataTxt);
            if (iso is null)
            {
                recusa = "Até quando? Digite a data (dd/mm/aaaa)"
                    + (_ateDataTxt.Trim().Length > 0 ? ": «" + _ateDataTxt.Trim() + "» não é uma data do calendário" : "")
                    + ". Nada foi gravado.";
                return 0;
            }
            var n = RecorrenciaService.OcorrenciasAte(S.Proxima, 1, iso);
            if (n < 1)
            {
                recusa = $"Até {DataDoDominio.ParaTela(iso)} não cabe nenhuma vez: a próxima seria em {Proxima}. Nada foi gravado.";
                return 0;
            }

            if (n > TetoDeMeses)
            {
                recusa = $"Até {DataDoDominio.ParaTela(iso)} passa de {TetoDeMeses} meses: escolha uma data mais perto. Nada foi gravado.";
                return 0;
            }

            return n;
        }

        if (!int.TryParse((_mesesTxt ?? "").Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var m) || m < 1 || m > TetoDeMeses)
        {
            recusa = "Repetir por quantos meses? Digite de 1 a " + TetoDeMeses + " (ou escolha «até dezembro» ou «sem fim»). Nada foi gravado.";
            return 0;   // 0 = inviável (não é «sem fim»)
        }

        return m;
    }

    /// <summary>O que vai acontecer: «por 12 meses, até 06/2027» ou «até dezembro de 2026 (10 meses)» ou «sem fim».</summary>
    public string RepeticaoFmt
    {
        get
        {
            var n = TotalEscolhido(out var recusa);
            if (recusa is not null)
            {
                // A inviabilidade tem dois rostos: meses digitados fora do limite e data do calendário que não serve.
                return _termino == TerminoAteData ? "a data ainda não serve" : "o número de meses ainda não serve";
            }

            if (n is null)
            {
                return "sem fim";
            }

            var ate = Primeira?.AddMonths(n.Value - 1);
            if (_termino == TerminoAteDezembro)
            {
                var ano = ate?.Year;

                return $"até dezembro de {ano} ({Plural.De(n.Value, "", TerminoPorMeses)})";
            }

            if (_termino == TerminoAteData && ate is { } fim)
            {
                return $"até {fim:dd}/{fim:MM}/{fim:yyyy} ({Plural.De(n.Value, "", TerminoPorMeses)})";
            }

            return "por " + Plural.De(n.Value, "", TerminoPorMeses) + (ate is not null ? $", até {ate:MM}/{ate:yyyy}" : "");
        }
    }

    /// <summary>O que o botão vai fazer.</summary>
    public string DicaDoCriar
        => "Cria a série mensal " + RepeticaoFmt + ", no dia típico e com o valor " + (S.ValorVaria ? "médio dos últimos meses (a baixa corrige para o valor real)" : "médio") + "; ela entra na lista e no saldo projetado";
}
