// The phone: starts the app as a platform project does, shows each page when it becomes the
// current one, hands alerts to the user, draws the current screen as text and turns the user's
// commands into taps and typing.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using QuabeLio.Services;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using Xamarin.Forms.Maps;

namespace QuabeLio.Host
{
    public sealed class Alerta
    {
        internal AlertArguments Argumentos;
        public string Titulo => Argumentos.Title;
        public string Mensagem => Argumentos.Message;
        public string Aceitar => Argumentos.Accept;
        public string Cancelar => Argumentos.Cancel;

        public void Responder(bool aceitar) => Argumentos.SetResult(aceitar);

        public override string ToString() => $"{Titulo}: {Mensagem} [{(Aceitar == null ? "" : "s = " + Aceitar + ", n = ")}{Cancelar}]";
    }

    public sealed class Telefone
    {
        public FilaPrincipal Fila { get; } = new FilaPrincipal();
        public App App { get; private set; }
        public BlockingCollection<Alerta> Alertas { get; } = new BlockingCollection<Alerta>();
        public event Action<Alerta> AlertaRecebido;

        // What the last drawing numbered: the views the user can act on.
        readonly List<(object alvo, object item)> alvos = new List<(object, object)>();

        public Telefone()
        {
            Fila.Invocar(() =>
            {
                Device.PlatformServices = new ServicosPlataforma(Fila);
                Device.Info = new InfoDispositivo();
                Device.SetIdiom(TargetIdiom.Phone);
                DependencyService.Register<ISystemResourcesProvider, RecursosSistema>();
                DependencyService.Register<IDeviceIdentityProvider, IdentidadeDispositivo>();
                MessagingCenter.Subscribe<Page, AlertArguments>(this, Page.AlertSignalName, (pagina, argumentos) =>
                {
                    var alerta = new Alerta { Argumentos = argumentos };
                    Alertas.Add(alerta);
                    AlertaRecebido?.Invoke(alerta);
                });
            });
            Abrir();
        }

        // Launches the app, as the platform project does with LoadApplication(new App()).
        public void Abrir() => Fila.Invocar(() =>
        {
            var app = new App();
            App = app;
            // The page that MainPage replaces disappears, as a phone's does when its view goes.
            app.PropertyChanging += (s, e) =>
            {
                if (e.PropertyName == nameof(Application.MainPage))
                    app.MainPage?.SendDisappearing();
            };
            app.PropertyChanged += (s, e) =>
            {
                if (e.PropertyName == nameof(Application.MainPage))
                    Mostrar(app.MainPage);
            };
            Mostrar(app.MainPage);
            app.SendStart();
        });

        // A page becomes visible: it is now drawn by the platform, and it appears.
        void Mostrar(Page pagina)
        {
            Ativar(pagina);
            if (pagina is NavigationPage navegacao)
            {
                navegacao.Pushed += (s, e) => Trocar(navegacao, e.Page);
                navegacao.Popped += (s, e) => Trocar(navegacao, e.Page);
            }
            pagina.SendAppearing();
        }

        void Trocar(NavigationPage navegacao, Page anterior)
        {
            anterior.SendDisappearing();
            Ativar(navegacao.CurrentPage);
            navegacao.CurrentPage.SendAppearing();
        }

        static void Ativar(Page pagina)
        {
            // Only IsPlatformEnabled is set here; no native renderer is created, unlike on a
            // phone.
            pagina.IsPlatformEnabled = true;
            foreach (var filha in ((IElementController)pagina).LogicalChildren.OfType<Page>())
                Ativar(filha);
        }

        public static Page PaginaVisivel(Page pagina)
        {
            switch (pagina)
            {
                case FlyoutPage flyout:
                    return PaginaVisivel(flyout.IsPresented ? flyout.Flyout : flyout.Detail);
                case NavigationPage navegacao:
                    return PaginaVisivel(navegacao.CurrentPage);
                default:
                    return pagina;
            }
        }

        // The current screen as text; each view that can be acted on gets a number.
        public string Ecra() => Fila.Invocar(() =>
        {
            alvos.Clear();
            var texto = new StringBuilder();
            var pagina = PaginaVisivel(App.MainPage);
            var nome = App.MainPage.GetType().Name + (pagina == App.MainPage ? "" : " > " + pagina.GetType().Name);
            texto.AppendLine($"===== {nome} =====");
            Desenhar(pagina, texto, 0);
            return texto.ToString();
        });

        void Numerar(StringBuilder texto, int nivel, object alvo, object item, string linha)
        {
            alvos.Add((alvo, item));
            texto.Append(' ', nivel * 2).AppendLine($"[{alvos.Count}] {linha}");
        }

        static string Texto(object valor) => valor?.ToString() ?? "";

        void Desenhar(Element elemento, StringBuilder texto, int nivel)
        {
            if (elemento is VisualElement visual && !visual.IsVisible)
                return;
            string margem = new string(' ', nivel * 2);
            bool toque = elemento is View vista && vista.GestureRecognizers.OfType<TapGestureRecognizer>().Any();
            switch (elemento)
            {
                case Button botao:
                    Numerar(texto, nivel, botao, null, $"<{botao.Text}>" + (botao.IsEnabled ? "" : " (desativado)"));
                    return;
                case Label rotulo:
                    var conteudo = rotulo.FormattedText != null ? rotulo.FormattedText.ToString() : rotulo.Text;
                    if (toque)
                        Numerar(texto, nivel, rotulo, null, $"{conteudo} (tocar)");
                    else if (!string.IsNullOrWhiteSpace(conteudo))
                        texto.AppendLine(margem + conteudo);
                    return;
                case Entry entrada:
                    Numerar(texto, nivel, entrada, null, $"{entrada.Placeholder}: " + (entrada.IsPassword ? new string('*', Texto(entrada.Text).Length) : Texto(entrada.Text)) + "_");
                    return;
                case Editor editor:
                    Numerar(texto, nivel, editor, null, $"{editor.Placeholder} (texto): {editor.Text}_");
                    return;
                case CheckBox caixa:
                    Numerar(texto, nivel, caixa, null, caixa.IsChecked ? "[x]" : "[ ]");
                    return;
                case Picker seletor:
                    var itens = seletor.Items.Select((t, i) => $"{i}={t}");
                    Numerar(texto, nivel, seletor, null, $"{seletor.Title} ({string.Join(", ", itens)}): {seletor.SelectedItem}");
                    return;
                case DatePicker data:
                    Numerar(texto, nivel, data, null, $"data: {data.Date:yyyy-MM-dd}");
                    return;
                case Image imagem:
                    var linha = $"(imagem: {(imagem.Source is FileImageSource ficheiro ? ficheiro.File : imagem.Source == null ? "nenhuma" : "foto")})";
                    if (toque)
                        Numerar(texto, nivel, imagem, null, linha + " (tocar)");
                    else
                        texto.AppendLine(margem + linha);
                    return;
                case WebView web:
                    texto.AppendLine(margem + $"(página web: {(web.Source as UrlWebViewSource)?.Url})");
                    return;
                case Map mapa:
                    texto.AppendLine(margem + $"(mapa {mapa.MapType})");
                    foreach (var pino in mapa.Pins)
                        texto.AppendLine(margem + $"  pino {pino.Label}: {pino.Position}");
                    foreach (var traco in mapa.MapElements.OfType<Xamarin.Forms.Maps.Polyline>())
                        texto.AppendLine(margem + $"  rota de {traco.Geopath.Count} pontos: {string.Join(" ; ", traco.Geopath)}");
                    if (mapa.VisibleRegion != null)
                        texto.AppendLine(margem + $"  região: centro {mapa.VisibleRegion.Center}, raio {mapa.VisibleRegion.Radius.Kilometers:0.#} km");
                    return;
                // A ListView (ItemsView<Cell>) draws none of its rows here, where a phone shows
                // them.
                case ItemsView<Cell> _:
                    return;
                case ItemsView lista:
                    DesenharLista(lista, texto, nivel);
                    return;
            }
            if (toque)
                Numerar(texto, nivel, elemento, null, "(tocar)");
            foreach (var filho in ((IElementController)elemento).LogicalChildren)
                Desenhar(filho, texto, toque ? nivel + 1 : nivel);
        }

        void DesenharLista(ItemsView lista, StringBuilder texto, int nivel)
        {
            var itens = lista.ItemsSource?.Cast<object>().ToList() ?? new List<object>();
            if (itens.Count == 0)
                texto.AppendLine(new string(' ', nivel * 2) + "(lista vazia)");
            bool selecionavel = lista is SelectableItemsView s && s.SelectionMode != SelectionMode.None;
            foreach (var item in itens)
            {
                var linha = lista.ItemTemplate?.CreateContent() as View ?? new Label { Text = Texto(item) };
                linha.BindingContext = item;
                if (selecionavel)
                {
                    Numerar(texto, nivel, lista, item, "(escolher)");
                    Desenhar(linha, texto, nivel + 1);
                }
                else
                {
                    Desenhar(linha, texto, nivel);
                }
                texto.AppendLine(new string(' ', nivel * 2) + "--");
            }
        }

        // Acts on view number n of the last drawing: a tap, or typing the value.
        public string Agir(int n, string valor) => Fila.Invocar(() =>
        {
            if (n < 1 || n > alvos.Count)
                return "Não há o número " + n;
            var (alvo, item) = alvos[n - 1];
            switch (alvo)
            {
                case Button botao:
                    if (!botao.IsEnabled)
                        return "O botão está desativado";
                    botao.SendClicked();
                    break;
                case InputView campo:
                    // The whole value is assigned at once, so TextChanged fires once with the full
                    // text, not once per key as it does when typing on a phone.
                    campo.Text = valor;
                    break;
                case CheckBox caixa:
                    caixa.IsChecked = !caixa.IsChecked;
                    break;
                case Picker seletor:
                    if (!int.TryParse(valor, out int indice))
                        indice = seletor.Items.IndexOf(valor);
                    seletor.SelectedIndex = indice;
                    break;
                case DatePicker data:
                    if (!DateTime.TryParse(valor, out var dia))
                        return "Data inválida: " + valor;
                    data.Date = dia;
                    break;
                case SelectableItemsView lista:
                    lista.SelectedItem = item;
                    break;
                case View vista:
                    foreach (var gesto in vista.GestureRecognizers.OfType<TapGestureRecognizer>().ToList())
                        gesto.SendTapped(vista);
                    break;
            }
            return null;
        });

        // Acts on the first numbered view whose line holds the text (a button's or a label's).
        public string Tocar(string texto, string valor = null)
        {
            var linhas = Ecra().Split('\n');
            var linha = linhas.FirstOrDefault(l => l.TrimStart().StartsWith("[") && l.Contains(texto));
            if (linha == null)
                return "Não está no ecrã: " + texto;
            int n = int.Parse(linha.TrimStart().Substring(1, linha.TrimStart().IndexOf(']') - 1));
            return Agir(n, valor);
        }

        public void Menu() => Fila.Invocar(() =>
        {
            if (App.MainPage is FlyoutPage flyout)
                flyout.IsPresented = !flyout.IsPresented;
        });

        // The screen, once the main thread has had nothing left to do for a moment.
        public string EcraEstavel()
        {
            for (int calmo = 0; calmo < 3;)
            {
                Thread.Sleep(100);
                calmo = Fila.Ocupada ? 0 : calmo + 1;
            }
            return Ecra();
        }
    }
}
