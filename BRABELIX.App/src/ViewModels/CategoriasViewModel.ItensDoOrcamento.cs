using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BRABELIX.App.Services;
using BRABELIX.Data.Services;

namespace BRABELIX.App.ViewModels
{
    /// <summary>Um item desta categoria que o extrato contém e que ainda não está no
    /// orçamento. <see cref="Bruto"/> guarda o valor bruto do extrato e
    /// <see cref="Proposto"/> o valor que o app propõe. O valor é TEXTO vinculado:
    /// quem escolhe se o item entra, e por quanto, é a pessoa na tela.</summary>
    public sealed class ItemDoMontarVM : ObservableObject
    {
        private bool _marcado;
        private string _valorDigitado;
        public ItemDoMontarVM(GastoDaCategoriaNaBase g, decimal bruto, decimal proposto,
            string origem, string nota, bool marcado)
        {
            G = g;
            Bruto = bruto;
            Proposto = proposto;
            Origem = origem;
            Nota = nota;
            _marcado = marcado;
            // The field starts as the proposed value in pt-BR with two decimals, so 1234.5 shows
            // as "1.234,50". Proposto keeps the number and this keeps the text the person edits.
            _valorDigitado = proposto.ToString("N2", Br);
        }

        public GastoDaCategoriaNaBase G { get; }
        /// <summary>Valor inteiro, como está no extrato.</summary>
        public decimal Bruto { get; }
        /// <summary>O valor que o app propõe.</summary>
        public decimal Proposto { get; }
        public string Categoria => G.Categoria;
        public string Origem { get; }
        public string Nota { get; }
        public bool TemNota => Nota.Length > 0;

        /// <summary>A marca decide se o item entra no orçamento.</summary>
        public bool Marcado { get => _marcado; set => SetProperty(ref _marcado, value); }

        /// <summary>Texto do campo de valor, em pt-BR. É o que a pessoa lê e corrige
        /// antes de registrar.</summary>
        public string ValorDigitado
        {
            get => _valorDigitado;
            // A null from the binding is stored as "", so readers of ValorDigitado never see null.
            set => SetProperty(ref _valorDigitado, value ?? "");
        }

        /// <summary>
        /// This is static, so it is initialised before any constructor runs, even though it is
        /// declared below the constructor that uses it.
        /// </summary>
        private static readonly CultureInfo Br = new("pt-BR");

        public string NomeDaMarca => "Incluir " + Categoria + " no orçamento";
        public string NomeDoValor => "Teto mensal de " + Categoria;
        public string NomeAcessivel => Categoria + ": " + Origem + (TemNota ? "; " + Nota : "");
    }

    /// <summary>Uma linha da pergunta «quais pessoas este orçamento mostra».</summary>
    public sealed record OpcaoDaVisao(string Rotulo, PessoaDoOrcamento Pessoa, bool Escolher);

    /// <summary>Uma pessoa marcável na pergunta «incluir estas pessoas na visão».</summary>
    public sealed class PessoaParaEscolherVM : ObservableObject
    {
        private bool _marcada;
        public PessoaParaEscolherVM(PessoaDoOrcamento p, bool marcada)
        {
            P = p;
            _marcada = marcada;
        }

        public PessoaDoOrcamento P { get; }
        public string Nome => P.Nome;
        public bool Marcada
        {
            get => _marcada;
            set => SetProperty(ref _marcada, value);
        }
        public string NomeDaMarca => "Incluir " + Nome + " na visão do orçamento";
    }

    /// <summary>Uma categoria com tetos sem pessoa, marcável para receber um dono.</summary>
    public sealed class CategoriaSemDonoVM : ObservableObject
    {
        private static readonly string[] MesCurto =
            { "jan", "fev", "mar", "abr", "mai", "jun", "jul", "ago", "set", "out", "nov", "dez" };
        /// <summary>
        /// The owner's callback is called on every real change of Marcada.
        /// </summary>
        private readonly System.Action _mudou;
        private bool _marcada;

        /// <summary>
        /// Expects "aaaa-MM" text: the month is read from index 5 and the year from the first four
        /// characters, so "2025-03" gives "mar/2025". A month outside 1..12 throws
        /// IndexOutOfRangeException, and a non-numeric month throws FormatException.
        /// </summary>
        private static string MesAno(string aaaaMm) =>
            MesCurto[int.Parse(aaaaMm.Substring(5), System.Globalization.CultureInfo.InvariantCulture) - 1]
            + "/" + aaaaMm.Substring(0, 4);
        public CategoriaSemDonoVM(CategoriaSemDono c, System.Action mudou)
        {
            C = c;
            _mudou = mudou;
        }

        public CategoriaSemDono C { get; }
        public string Categoria => C.Categoria;
        /// <summary>
        /// When the first and last month match, one month is shown ("em mar/2025"). Otherwise it
        /// shows the range ("de jan/2025 a mar/2025"). Both months go through MesAno and must be in
        /// "aaaa-MM" form.
        /// </summary>
        public string Detalhe => C.PrimeiroMes == C.UltimoMes
            ? Plural.De(C.Tetos, "teto", "tetos") + " sem pessoa, em " + MesAno(C.PrimeiroMes)
            : Plural.De(C.Tetos, "teto", "tetos") + " sem pessoa, de " + MesAno(C.PrimeiroMes)
              + " a " + MesAno(C.UltimoMes);
        public bool Marcada
        {
            get => _marcada;
            // The callback runs only when the mark actually changes, so setting the same value
            // twice does not notify the owner.
            set { if (SetProperty(ref _marcada, value)) _mudou(); }
        }
        public string NomeDaMarca => "Dar dono aos tetos sem pessoa de " + Categoria;
        public string NomeAcessivel => Categoria + ": " + Detalhe;
    }

    /// <summary>Uma linha do extrato que poderia ser o pagamento de um
    /// compromisso perguntado — <c>Rotulo</c> é o texto da linha na tela;
    /// <c>Id</c>, a linha da base.</summary>
    public sealed record CandidatoDaLigacaoVM(long Id, string Rotulo)
    {
        public string NomeAcessivel => "Ligar o compromisso a esta linha do extrato: " + Rotulo;
    }

    /// <summary>
    /// A pergunta «este pagamento já está no extrato?». Mostra as linhas do extrato
    /// que o compromisso pode ter pago; a pessoa liga o compromisso a uma delas,
    /// pede para registrar o pagamento ou fecha a pergunta. O efeito de cada escolha
    /// fica com quem criou a pergunta.
    /// </summary>
    public sealed class PerguntaDaLigacaoVM : ObservableObject
    {
        private readonly System.Action<long, long> _ligar;
        private readonly System.Action<long> _naoEsta;
        private readonly System.Action _fechar;

        public PerguntaDaLigacaoVM(long previstoId, string descricao, string vencimentoIso,
            System.Collections.Generic.IReadOnlyList<CasamentoDeCompromisso.LinhaParaLigar> candidatos,
            System.Action<long, long> ligar, System.Action<long> naoEsta, System.Action fechar)
        {
            PrevistoId = previstoId;
            _ligar = ligar;
            _naoEsta = naoEsta;
            _fechar = fechar;
            // Candidates keep the order they were given in. The explanation text says "newest to
            // oldest", so the caller must pass them in that order.
            foreach (var c in candidatos)
                Candidatos.Add(new CandidatoDaLigacaoVM(c.Id, c.Rotulo));
            var venc = BRABELIX.Vocabulario.DataDoDominio.ParaTela(vencimentoIso);
            var desc = string.IsNullOrWhiteSpace(descricao) ? "compromisso" : descricao.Trim();
            // Exactly one candidate reads "um pagamento". Any other count, including zero, reads
            // "N pagamentos".
            Explicacao = "«" + desc + "» vence em " + venc + ", e o extrato da conta tem "
                + (candidatos.Count == 1
                    ? "um pagamento perto dessa data"
                    : candidatos.Count + " pagamentos perto dessa data") + " (do mais novo para o mais antigo). "
                + "Se um deles é este compromisso, clique em «Ligar a esta linha»: o compromisso fica com o valor "
                + "pago e nada novo é gravado. Se nenhum é, «Não está no extrato: registrar o pagamento» cria o "
                + "lançamento.";
            LigarCommand = new RelayCommand<long?>(id =>
            {
                // A null parameter from the view is ignored, so no link is made without a chosen
                // row.
                if (id is { } linha) _ligar(PrevistoId, linha);
            });
            NaoEstaCommand = new RelayCommand(() => _naoEsta(PrevistoId));
            FecharCommand = new RelayCommand(() => _fechar());
        }

        public long PrevistoId { get; }
        public string Titulo => "Este pagamento já está no extrato?";
        public string Explicacao { get; }
        public ObservableCollection<CandidatoDaLigacaoVM> Candidatos { get; } =
            new ObservableCollection<CandidatoDaLigacaoVM>();
        public RelayCommand<long?> LigarCommand { get; }
        public RelayCommand NaoEstaCommand { get; }
        public RelayCommand FecharCommand { get; }
    }
}
