using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BRABELIX.App.Services;
using BRABELIX.Vocabulario;

namespace BRABELIX.App.ViewModels
{
    /// <summary>Uma linha da pergunta das origens. <c>Chave</c> é a chave estável que
    /// vai ao servidor; <c>Rotulo</c> é o que a pessoa lê.</summary>
    public sealed record OpcaoDeOrigem(string Chave, string Rotulo);

    /// <summary>
    /// As perguntas da primeira abertura, mostradas só em conta de teste: como a
    /// pessoa conheceu o app e, se o servidor oferecer, o pedido do passo a passo
    /// por e-mail. «Agora não» dispensa as duas. A origem escolhida é gravada na
    /// hora e enviada ao servidor em segundo plano; um envio que não chegou é
    /// retomado na abertura seguinte.
    /// </summary>
    public sealed class PerguntasDaPrimeiraAberturaViewModel : ViewModelBase
    {
        /// <summary>As seis origens oferecidas.</summary>
        public static readonly IReadOnlyList<OpcaoDeOrigem> Opcoes = new[]
        {
            new OpcaoDeOrigem("google", "Pesquisa no Google"),
            new OpcaoDeOrigem("youtube", "Vídeo no YouTube"),
            new OpcaoDeOrigem("indicacao", "Indicação de alguém"),
            new OpcaoDeOrigem("calculadora", "Calculadora do site"),
            new OpcaoDeOrigem("contador", "Meu contador"),
            new OpcaoDeOrigem("outro", "Outro"),
        };

        /// <summary>Tentativas de envio por abertura.</summary>
        public const int Tentativas = 3;

        /// <summary>Quanto espera na abertura seguinte antes de retomar um envio que não
        /// chegou.</summary>
        public static readonly TimeSpan EsperaNaAbertura = TimeSpan.FromSeconds(30);

        /// <summary>Quanto espera entre uma tentativa e a outra dentro de uma mesma
        /// abertura.</summary>
        public static readonly TimeSpan EsperaEntreTentativas = TimeSpan.FromSeconds(20);

        /// <summary>Versão do texto de aceite enviada junto do pedido do passo a passo.</summary>
        public const string VersaoDoAceite = "2026-11-05";
        public const string TituloDoEmail = "Quer receber por e-mail o passo a passo dos 30 dias?";
        public const string ExplicacaoDoEmail = "São cinco e-mails, nos dias 1, 3, 7, 14 e 25 do teste, cada um com um passo só: importar o primeiro extrato, ligar o Open Finance, a primeira apuração, o DARF do mês e a declaração. Sem propaganda.";
        /// <summary>
        /// This text is the consent that is shown. Changing it should go with a new VersaoDoAceite,
        /// which is sent with every request.
        /// </summary>
        public const string TextoDoAceite = "Aceito receber estes cinco e-mails do BRABELIX no endereço acima. O e-mail fica no servidor do BRABELIX só para esta sequência e é apagado quando ela termina, quando eu assinar ou quando eu sair pelo link no fim de qualquer um deles.";
        public const string Titulo = "Como você conheceu o BRABELIX?";
        public const string Explicacao = "É opcional e leva um clique. A resposta vai ao nosso servidor junto do seu período de teste, sem o seu nome e sem o seu e-mail, só para sabermos por onde as pessoas chegam.";

        private readonly NuvemConfigService _cfg;
        private readonly IClienteDaPrimeiraAbertura _cliente;
        private readonly Func<TimeSpan, Task> _esperar;
        private readonly Action<Action> _naTela;
        private bool _emailDisponivel;
        private bool _pediuAgora;
        private bool _aceito;
        private bool _enviando;

        public PerguntasDaPrimeiraAberturaViewModel(NuvemConfigService cfg,
            IClienteDaPrimeiraAbertura cliente)
            : this(cfg, cliente, null, null) { }

        /// <summary>Versão com a espera e com a despachada do retorno injetáveis, para
        /// o teste não esperar trinta segundos nem de verdade mexer em tela. Em uso de
        /// verdade a espera é um <c>Task.Delay</c> e a despachada é a tela
        /// (<c>Dispatcher.UIThread</c>).</summary>
        public PerguntasDaPrimeiraAberturaViewModel(NuvemConfigService cfg,
            IClienteDaPrimeiraAbertura cliente, Func<TimeSpan, Task> esperar,
            Action<Action> naTela = null)
        {
            _cfg = cfg;
            _cliente = cliente;
            // By default the wait is a real Task.Delay and the UI dispatch is Avalonia's UI-thread
            // Post.
            _esperar = esperar ?? (t => Task.Delay(t));
            _naTela = naTela ?? (a => global::Avalonia.Threading.Dispatcher.UIThread.Post(a));
            ResponderCommand = new RelayCommand<OpcaoDeOrigem>(Responder);
            AgoraNaoCommand = new RelayCommand(AgoraNao);
            PedirEmailCommand = new RelayCommand(PedirEmail, () => PodePedirEmail);

            // Uma origem declarada que o servidor ainda não confirmou é reenviada.
            if (Pendente) Envio = Task.Run(() => EnviarAsync(EsperaNaAbertura));
            // O pedido por e-mail só aparece se o servidor disser que o passo a passo está ligado.
            if (EmTeste && _cfg.Atual.SequenciaPedidaEm == null && !_cfg.Atual.PerguntasDispensadas)
                Consulta = Task.Run(async () =>
                {
                    bool ligado;
                    // Any failure of the query counts as "off", so the e-mail request just stays
                    // hidden.
                    try { ligado = await _cliente.PassoAPassoLigadoAsync().ConfigureAwait(false); }
                    catch { ligado = false; }
                    // The query ends off the UI thread, so the change goes through _naTela. It
                    // only ever turns the offer on, never off.
                    if (ligado) _naTela(() => EmailDisponivel = true);
                });
        }

        /// <summary>As seis origens, para a visão ligar.</summary>
        public IReadOnlyList<OpcaoDeOrigem> OpcoesNaTela => Opcoes;

        /// <summary>Escolheu uma origem: grava e, nesta mesma sessão, envia ao
        /// servidor.</summary>
        public RelayCommand<OpcaoDeOrigem> ResponderCommand { get; }

        /// <summary>Dispensa as perguntas de vez.</summary>
        public RelayCommand AgoraNaoCommand { get; }

        /// <summary>O envio da origem ao servidor, se houver um em andamento.</summary>
        public Task Envio { get; private set; }

        /// <summary>Conta de teste: sem licença.</summary>
        private bool EmTeste => _cfg.Atual.LicencaJwt == null;

        /// <summary>Há origem declarada que o servidor ainda não confirmou.</summary>
        private bool Pendente => _cfg.Atual.OrigemDeclarada != null && !_cfg.Atual.OrigemEnviada;

        /// <summary>A pergunta das origens: em teste, sem resposta ainda e não
        /// dispensada.</summary>
        public bool MostrarOrigem =>
            EmTeste && _cfg.Atual.OrigemDeclarada == null && !_cfg.Atual.PerguntasDispensadas;

        private string _agradecimento = "";
        private string _email = "";
        private string _resultadoDoEmail = "";

        /// <summary>O texto de agradecimento da origem que a pessoa anotou agora («Obrigado!
        /// Anotamos: …»).</summary>
        public string Agradecimento
        {
            get => _agradecimento;
            // Visivel depends on TemAgradecimento, so the tray visibility flags are raised again
            // along with it.
            private set { if (SetProperty(ref _agradecimento, value)) { OnPropertyChanged(nameof(TemAgradecimento)); Notificar(); } }
        }

        /// <summary>Se há texto de agradecimento a mostrar.</summary>
        public bool TemAgradecimento => Agradecimento.Length > 0;

        /// <summary>Algo para mostrar: a pergunta das origens, o agradecimento, o pedido do
        /// passo a passo por e-mail ou o resultado dele. Com isso falso a bandeja não aparece.</summary>
        public bool Visivel => MostrarOrigem || TemAgradecimento || MostrarEmail || TemResultadoDoEmail;

        /// <summary>«Agora não» aparece enquanto houver alguma pergunta.</summary>
        public bool MostrarAgoraNao => MostrarOrigem || MostrarEmail;

        /// <summary>A divisória entre as duas perguntas, só enquanto as duas estão visíveis.</summary>
        public bool MostrarDivisoria => MostrarOrigem && MostrarEmail;

        /// <summary>A consulta ao servidor sobre o passo a passo estar ligado.</summary>
        public Task Consulta { get; private set; }

        /// <summary>O pedido do passo a passo, se houver um em andamento.</summary>
        public Task EnvioDoEmail { get; private set; }

        public RelayCommand PedirEmailCommand { get; }

        /// <summary>O servidor oferece o passo a passo por e-mail.</summary>
        public bool EmailDisponivel
        {
            get => _emailDisponivel;
            set { if (SetProperty(ref _emailDisponivel, value)) Notificar(); }
        }

        /// <summary>O pedido do passo a passo: em teste, oferecido, ainda não pedido e não
        /// dispensado.</summary>
        public bool MostrarEmail =>
            EmTeste && EmailDisponivel && !_pediuAgora && _cfg.Atual.SequenciaPedidaEm == null
            && !_cfg.Atual.PerguntasDispensadas;

        public string Email
        {
            get => _email;
            set { if (SetProperty(ref _email, value ?? "")) NotificarPedido(); }
        }

        public bool Aceito
        {
            get => _aceito;
            set { if (SetProperty(ref _aceito, value)) NotificarPedido(); }
        }

        public bool Enviando
        {
            get => _enviando;
            private set { if (SetProperty(ref _enviando, value)) NotificarPedido(); }
        }

        public bool PodePedirEmail => Aceito && !Enviando && EmailDaCasa.Validar(Email).Valido;

        /// <summary>Por que o pedido ainda não pode ser feito; vazio quando pode.</summary>
        public string MotivoDoEmail
        {
            get
            {
                if (Enviando) return "Enviando o pedido.";
                // Messages go in a fixed order: sending, empty e-mail, invalid e-mail, missing
                // consent. An empty return means PodePedirEmail can be true.
                if (Email.Trim().Length == 0) return "Digite o seu e-mail.";
                var validacao = EmailDaCasa.Validar(Email);
                if (!validacao.Valido) return validacao.Mensagem ?? "Confira o e-mail.";
                return Aceito ? "" : "Marque o aceite para receber.";
            }
        }

        public string ResultadoDoEmail
        {
            get => _resultadoDoEmail;
            private set { if (SetProperty(ref _resultadoDoEmail, value)) { OnPropertyChanged(nameof(TemResultadoDoEmail)); Notificar(); } }
        }

        public bool TemResultadoDoEmail => ResultadoDoEmail.Length > 0;

        /// <summary>
        /// Email, Aceito and Enviando all feed PodePedirEmail and MotivoDoEmail. Each change must
        /// refresh both and the command's CanExecute.
        /// </summary>
        private void NotificarPedido()
        {
            OnPropertyChanged(nameof(PodePedirEmail));
            OnPropertyChanged(nameof(MotivoDoEmail));
            PedirEmailCommand.NotifyCanExecuteChanged();
        }

        private void PedirEmail()
        {
            // This re-checks the same conditions as CanExecute, because Execute can be called
            // directly. It also prevents a second request while one is in flight.
            if (!PodePedirEmail || !MostrarEmail) return;
            Enviando = true;
            // Not awaited here. The task is kept in EnvioDoEmail so tests can await it, and
            // Enviando locks the button until it ends.
            EnvioDoEmail = PedirAsync(Email.Trim());
        }

        private async Task PedirAsync(string email)
        {
            bool pedido;
            string mensagem;
            try
            {
                (pedido, mensagem) = await _cliente.PedirPassoAPassoAsync(email, VersaoDoAceite);
            }
            catch
            {
                pedido = false;
                mensagem = "Não foi possível falar com o servidor agora. Tente de novo mais tarde; o pedido não foi feito.";
            }
            // The request is recorded only on success. On failure or an exception the offer stays
            // visible and can be retried.
            if (pedido)
            {
                _cfg.MarcarSequenciaPedida(DateTimeOffset.UtcNow);
                _pediuAgora = true;
            }
            // Enviando goes back to false in both outcomes, before the message is shown.
            Enviando = false;
            ResultadoDoEmail = mensagem;
        }

        /// <summary>
        /// These flags are computed from the config and local fields, not stored. Every change that
        /// affects them has to raise all five by hand.
        /// </summary>
        private void Notificar()
        {
            OnPropertyChanged(nameof(MostrarOrigem));
            OnPropertyChanged(nameof(Visivel));
            OnPropertyChanged(nameof(MostrarEmail));
            OnPropertyChanged(nameof(MostrarAgoraNao));
            OnPropertyChanged(nameof(MostrarDivisoria));
        }

        private void Responder(OpcaoDeOrigem o)
        {
            // Ignores null, keys that are not among the six Opcoes, and calls made when the
            // question is no longer shown (already answered or dismissed). This prevents a second
            // declaration.
            if (o == null || !MostrarOrigem || Opcoes.All(x => x.Chave != o.Chave)) return;
            // The answer is saved before the send starts. This lets EnviarAsync read it back, and
            // lets a failed send resume at the next launch.
            _cfg.DeclararOrigem(o.Chave);
            Agradecimento = "Obrigado! Anotamos: " + o.Rotulo + ".";
            // Right after answering there is no initial wait. The first attempt goes out at once.
            Envio = Task.Run(() => EnviarAsync(TimeSpan.Zero));
        }

        private void AgoraNao()
        {
            // Dismissing is saved in the config and hides both questions. Notificar is needed
            // because the config raises no notifications here.
            _cfg.DispensarPerguntas();
            Notificar();
        }

        /// <summary>No máximo <see cref="Tentativas"/> envios, até o servidor gravar ou
        /// recusar a origem; sem resposta, desiste até a próxima abertura.</summary>
        private async Task EnviarAsync(TimeSpan esperaInicial)
        {
            // Any exception, from the wait or the call, ends the task silently. The origin stays
            // pending and is resent at the next launch.
            try
            {
                if (esperaInicial > TimeSpan.Zero) await _esperar(esperaInicial).ConfigureAwait(false);
                // At most Tentativas (3) attempts with EsperaEntreTentativas (20 s) between them.
                // That adds at most 40 s of waiting in one launch, plus the time of the calls.
                for (int t = 0; t < Tentativas; t++)
                {
                    // Relê a resposta declarada a cada tentativa: já enviada, a tarefa termina.
                    string origem = _cfg.Atual.OrigemDeclarada;
                    // Re-reading the config on each attempt ends the loop if another send already
                    // marked the origin as delivered.
                    if (origem == null || _cfg.Atual.OrigemEnviada) return;
                    var r = await _cliente.EnviarOrigemAsync(_cfg.Atual.InstallId, origem)
                        .ConfigureAwait(false);
                    // A refusal is also marked as sent. Only the attempt count stops retrying
                    // after that, so a rejected key is not resent at every launch.
                    if (r == EnvioDaOrigem.Gravada || r == EnvioDaOrigem.Recusada)
                    {
                        _cfg.MarcarOrigemEnviada();
                        return;
                    }
                    // With no response the task gives up at once, without the remaining attempts.
                    // Only other results lead to another wait and retry.
                    if (r == EnvioDaOrigem.SemResposta) return;
                    await _esperar(EsperaEntreTentativas).ConfigureAwait(false);
                }
            }
            catch { /* o envio é retomado na próxima abertura. */ }
        }
    }
}
