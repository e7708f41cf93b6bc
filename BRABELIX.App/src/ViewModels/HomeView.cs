using System;
using System.Globalization;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BRABELIX.Data;
using BRABELIX.Import.Planilha;
using BRABELIX.App.Services;

namespace BRABELIX.App.ViewModels
{
    /// Uma pessoa da conta — escolhível como parte dona do que vem de fora,
    /// num pagamento de fatura no cartão.
    public sealed record PessoaDaConta(long Id, string Nome)
    {
        public override string ToString() => Nome;
    }

    /// <summary>
    /// Uma conta que o arquivo traz e que pode não estar no app — e o lugar onde se
    /// escolhe o que fazer com ela: tomar uma que já existe ou criar uma nova.
    /// </summary>
    public sealed class ContaDaFila : ObservableObject
    {
        /// <summary>
        /// Required at creation; the list owner uses it to match this row with the files and
        /// payments that ask for the account.
        /// </summary>
        public required string Chave { get; init; }
        public required string Tipo { get; init; }
        public long? InstituicaoId { get; init; }
        public string? NomeCurto { get; init; }
        public string? Instituicao { get; init; }
        public string? Agencia { get; init; }
        public string? Numero { get; init; }
        public string? ChaveDoArquivo { get; init; }
        /// A moeda em que as movimentações estão; sem moeda informada, BRL.
        public string Moeda { get; init; } = "BRL";

        /// A quem pertence esta conta — a origem dos lançamentos a confirmar.
        public long? ContaPelaOrigem { get; set; }

        /// Quantos arquivos pedem esta conta.
        public int Arquivos { get; set; }

        /// Quantos pagamentos de fatura pedem esta conta.
        public int Pagamentos { get; set; }

        /// De qual conta são os pagamentos.
        public string? ContaDosPagamentos { get; set; }

        /// Uma pessoa do cadastro sugerida como dona. Ponto de partida, nunca a
        /// decisão: a pessoa da conta é do usuário.
        public long? PessoaSugerida { get; set; }

        /// A conta do app que responde por ela, quando já existe. Nula, esta aqui é
        /// a que falta criar.
        private ContaDoApp? _encontrada;
        /// <summary>
        /// Setting this changes Falta, PedeOsDias and the text shown, which Notificar raises
        /// together.
        /// </summary>
        public ContaDoApp? Encontrada
        {
            get => _encontrada;
            set
            {
                // SetProperty returns false when the same account is set again, so the dependent
                // properties are raised only on a real change.
                if (SetProperty(ref _encontrada, value))
                    Notificar();
            }
        }

        /// Falta criar.
        public bool Falta => Encontrada is null;

        /// <summary>
        /// Only the exact lowercase "cartao" counts as a card; any other spelling is treated as an
        /// account.
        /// </summary>
        public bool EhCartao => Tipo == "cartao";

        /// <summary>O nome de partida: a instituição mais o tipo ou, sem instituição,
        /// só o tipo, com a inicial maiúscula.</summary>
        public string NomeSugerido =>
            !string.IsNullOrEmpty(Instituicao) ? $"{Instituicao} · {new ContaDoApp(0, "", Tipo, null).TipoLegivel}"
                : char.ToUpper(new ContaDoApp(0, "", Tipo, null).TipoLegivel[0], CultureInfo.GetCultureInfo("pt-BR"))
                  + new ContaDoApp(0, "", Tipo, null).TipoLegivel[1..];

        /// O rótulo da ação: "Criar a conta" ou "Criar o cartão".
        public string RotuloCriar => EhCartao ? "Criar o cartão" : "Criar a conta";

        /// Os dias do ciclo do cartão, como a pessoa os digita; em branco quando faltam.
        private string _diaFechamento = "";
        public string DiaDoFechamento
        {
            get => _diaFechamento;
            // A null from the binding becomes an empty string, so the day fields are never null
            // and blank means missing.
            set => SetProperty(ref _diaFechamento, value ?? "");
        }

        private string _diaVencimento = "";
        /// <summary>
        /// Same rule as the closing day: null is stored as an empty string.
        /// </summary>
        public string DiaDoVencimento
        {
            get => _diaVencimento;
            set => SetProperty(ref _diaVencimento, value ?? "");
        }

        /// Os dias só se pedem de um cartão que falta criar.
        public bool PedeOsDias => EhCartao && Falta;

        /// O comando de criar desta linha, posto por quem monta a lista.
        public IRelayCommand? CriarCommand { get; internal set; }

        /// Tudo o que o arquivo diz desta conta: tipo, instituição, agência, número,
        /// quantos arquivos e quantos pagamentos de fatura a pedem.
        public string Texto => string.Join(" · ", new[] { new ContaDoApp(0, "", Tipo, null).TipoLegivel, Instituicao,
            Agencia is { Length: > 0 } && !EhCartao ? $"agência {Agencia}" : null,
            Numero is { Length: > 0 } ? EhCartao ? $"final {Numero}" : $"conta {Numero}" : null,
            (Arquivos > 0 ? $"{Plural.De(Arquivos, "arquivo", "arquivos")}" : null),
            (Pagamentos > 0 ? $"pedido por {Plural.De(Pagamentos, "pagamento de fatura", "pagamentos de fatura")}"
                + (ContaDosPagamentos is { } org ? $" de «{org}»" : "") : null) }
            .Where(x => !string.IsNullOrEmpty(x)));

        /// Se a conta já está no app, e com que nome.
        public string Situacao => Encontrada is { } c ? $"no BRABELIX: «{c.Nome}»"
            : "ainda não está no BRABELIX";

        /// O resumo do item, em prosa, para a leitura de tela.
        public string NomeAcessivel => Texto + " · " + Situacao;

        /// Ao achar a conta ou trocá-la, o que depende dela muda.
        private void Notificar()
        {
            OnPropertyChanged(nameof(Falta));
            OnPropertyChanged(nameof(PedeOsDias));
            OnPropertyChanged(nameof(Situacao));
            OnPropertyChanged(nameof(NomeAcessivel));
            OnPropertyChanged(nameof(Texto));
        }

        /// <summary>
        /// Lets the list owner raise the derived properties again after changing counts or names
        /// that are not observable on their own, such as Arquivos or Pagamentos.
        /// </summary>
        internal void Renotificar() => Notificar();
    }

    /// Um ativo, escolhível numa linha dos proventos da B3 da planilha.
    public sealed record OpcaoDeAtivo(long Id, string Ticker, string? Nome, bool Criar = false)
    {
        /// O ticker sozinho quando não há nome, e o parêntese que avisa que mirar
        /// aqui cria o ativo.
        public string Rotulo => Id == 0 ? "sem ativo (sem provento)"
            : Criar ? $"{Ticker} (criar pelo catálogo)"
            : string.IsNullOrWhiteSpace(Nome) ? Ticker : $"{Ticker} · {Nome}";

        /// <summary>
        /// Id 0 is the "no asset" choice that Rotulo checks for, so no real asset should use Id 0.
        /// </summary>
        public static readonly OpcaoDeAtivo SemAtivo = new(0, "", null);
        public override string ToString() => Rotulo;
    }

    /// <summary>
    /// Uma parte do rateio na linha da movimentação em tratamento: a pessoa do
    /// cadastro, com o checkbox e o valor de cada uma. Marcar e desmarcar redistribui.
    /// </summary>
    public sealed class ParteDaPessoa : ObservableObject
    {
        /// <summary>
        /// The owning row receives every check change and typed value, so it can redistribute or
        /// recheck the split.
        /// </summary>
        private readonly ItemOfxVM _linha;
        private bool _marcada;
        private string _valor = "";

        public ParteDaPessoa(ItemOfxVM linha, long pessoaId, string nome)
        { _linha = linha; PessoaId = pessoaId; Nome = nome; }

        public long PessoaId { get; }
        public string Nome { get; }

        public bool Marcada
        {
            get => _marcada;
            // Only a real change of the checkbox redistributes; setting the same value again
            // leaves the other parts' amounts alone.
            set { if (SetProperty(ref _marcada, value)) _linha.Redistribuir(); }
        }

        /// Digitar aqui não mexe nas outras: quem anda com as contas é o
        /// Redistribuir da linha, ao marcar.
        public string Valor
        {
            get => _valor;
            // Null becomes an empty string, and the row is told only when the text actually
            // changed.
            set { if (SetProperty(ref _valor, value ?? "")) _linha.NotificarDivisao(); }
        }

        /// <summary>Põe o valor sem passar pelo <see cref="ItemOfxVM.NotificarDivisao"/>,
        /// que andaria outra vez com as contas.</summary>
        internal void PorValor(string valor)
        { _valor = valor; OnPropertyChanged(nameof(Valor)); }

        /// O nome da parte para a leitura de tela.
        public string NomeAcessivel => "Parte de " + Nome;
    }
}
