/*
 * Loads occurrences into a list. Each time the page appears, it posts a SOAP request built from
 * the global company, session and user, parses the reply, refills the bound collection and rebinds
 * the list view on the main thread. Row buttons read their Ocorrencia from the binding context and
 * open the witness or photo pages. ChamarSOAP builds the same envelope with extra parameters,
 * blocks until the reply arrives and returns null on any failure.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using System.Net;
using System.IO;
using System.Xml;
using System.Xml.Linq;

namespace QuabeLio.Views.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class OcorrenciasListaPage : ContentPage
    {
        /// <summary>
        /// Loads clear and refill this one instance instead of replacing it, so bindings to it stay
        /// valid.
        /// </summary>
        public ObservableCollection<Ocorrencia> Ocorrencias { get; set; } = new ObservableCollection<Ocorrencia>();

        public OcorrenciasListaPage()
        {
            InitializeComponent();
            // Binding to the page itself lets the XAML reach Ocorrencias.
            BindingContext = this;
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            // This runs on every appearance, so returning to the page reloads the list. The loader
            // is async void, so OnAppearing returns before the reply arrives.
            CarregarOcorrencias("%", "%", DateTime.Now, DateTime.Now);
        }

        XDocument ChamarSOAP(string action, Dictionary<string, string> parametros)
        {
            try
            {
                // Parameters are appended as child elements named by their key, so {"Numero":
                // "12"} adds <Numero>12</Numero> after Utilizador.
                string innerXml = $@"
                <Mob xmlns='http://api.soapservice.example/'>
                  <Session>{Global.Sessao}</Session>
                  <job>
                    <xml ComId='{Sopa.Guido()}'>
                      <Action>{action}</Action>
                      <Empresa>{Global.Empresa}</Empresa>
                      <Sessao>{Global.Sessao}</Sessao>
                      <Utilizador>{Global.Utilizador}</Utilizador>";

                foreach (var p in parametros)
                {
                    innerXml += $"<{p.Key}>{p.Value}</{p.Key}>\n";
                }

                innerXml += @"
                    </xml>
                  </job>
                </Mob>";

                XmlDocument soapEnvelopeXml = Sopa.CreateSoapEnvelope(Sopa.Envelope(innerXml));
                HttpWebRequest webRequest = Sopa.CreateWebRequestPOST(Global.url, "http://api.soapservice.example/Mob");
                Sopa.InsertSoapEnvelopeIntoWebRequest(soapEnvelopeXml, webRequest);

                // With no callback, WaitOne blocks the calling thread until the response is ready.
                // EndGetResponse then returns it or throws, and the catch turns that into null.
                var asyncResult = webRequest.BeginGetResponse(null, null);
                asyncResult.AsyncWaitHandle.WaitOne();

                string result;
                using (WebResponse webResponse = webRequest.EndGetResponse(asyncResult))
                using (var reader = new StreamReader(webResponse.GetResponseStream()))
                    result = reader.ReadToEnd();

                Sopa.FecharSoap(webRequest);
                return XDocument.Parse(result);
            }
            catch (Exception)
            {
                return null;
            }
        }

        public async void CarregarOcorrencias(string tipo, string estado, DateTime dataInicio, DateTime dataFim)
        {
            try
            {
                var soapEnvelopeXml = Sopa.CreateSoapEnvelope(Sopa.Envelope(@"
        <Mob xmlns='http://api.soapservice.example/'>
            <Session>" + Global.Sessao + @"</Session>
            <job>
                <xml ComId='" + Sopa.Guido() + @"'>
                    <Action>ver.ocorrencia.user</Action>
                    <Empresa>" + Global.Empresa + @"</Empresa>
                    <Sessao>" + Global.Sessao + @"</Sessao>
                    <Utilizador>" + Global.Utilizador + @"</Utilizador>
                </xml>
            </job>
        </Mob>"));

                var webRequest = Sopa.CreateWebRequestPOST(Global.url, "http://api.soapservice.example/Mob");
                Sopa.InsertSoapEnvelopeIntoWebRequest(soapEnvelopeXml, webRequest);

                string result;
                using (WebResponse webResponse = await webRequest.GetResponseAsync())
                using (var reader = new StreamReader(webResponse.GetResponseStream()))
                    result = await reader.ReadToEndAsync();

                // Parse throws on a reply that isn't XML, so the alert is shown and the list is
                // left untouched.
                var doc = XDocument.Parse(result);
                // Cleared once the answer is here, so that two loads under way don't both fill the list.
                Ocorrencias.Clear();

                // Each element whose local name is Ocorrencia, ignoring its namespace, gives one
                // row. Its siblings under the same parent supply Descricao, Observacoes and Data,
                // and a missing sibling becomes an empty string.
                foreach (var elemNum in doc.Descendants().Where(e => e.Name.LocalName == "Ocorrencia"))
                {
                    var parent = elemNum.Parent;
                    var numero = elemNum.Value;
                    var tipoName = parent.Elements().FirstOrDefault(x => x.Name.LocalName == "Descricao")?.Value ?? "";
                    var observ = parent.Elements().FirstOrDefault(x => x.Name.LocalName == "Observacoes")?.Value ?? "";

                    // A 250-character note is cut to its first 200 characters plus "...", giving
                    // 203.
                    if (observ.Length > 200)
                        observ = observ.Substring(0, 200) + "...";

                    var dataText = parent.Elements().FirstOrDefault(x => x.Name.LocalName == "Data")?.Value ?? "";
                    // The return value is ignored, so empty or unparsable text leaves dt at
                    // DateTime.MinValue.
                    DateTime.TryParse(dataText, out DateTime dt);

                    // int.Parse throws on a non-numeric number, which ends the loop and goes to
                    // the alert. Rows added before it stay in the collection.
                    Ocorrencias.Add(new Ocorrencia
                    {
                        Numero = int.Parse(numero),
                        Tipo = tipoName,
                        Observacoes = observ,
                        Data = dt
                    });
                }

                Device.BeginInvokeOnMainThread(() =>
                {
                    // Setting ItemsSource to null first makes the view rebind, even though the
                    // same collection is assigned again.
                    collectionOcorrencias.ItemsSource = null;
                    collectionOcorrencias.ItemsSource = Ocorrencias;
                });

                Sopa.FecharSoap(webRequest);
            }
            catch (Exception ex)
            {
                await DisplayAlert("Erro Ocorrências", ex.Message, "OK");
            }
        }

        private void OnVoltarClicked(object sender, EventArgs e)
        {
            // Replacing MainPage discards this page instead of stacking on top of it.
            Application.Current.MainPage = new Principal();
        }

        private void OnNovaOcorrenciaClicked(object sender, EventArgs e)
        {
            Application.Current.MainPage = new OcorrenciasPage();
        }

        // Navegar para página com testemunhos para a ocorrência selecionada
        private void OnTestemunhosClicked(object sender, EventArgs e)
        {
            var button = sender as Button;
            var ocorrencia = button?.BindingContext as Ocorrencia;

            // A button without an Ocorrencia binding context does nothing.
            if (ocorrencia != null)
            {
                Application.Current.MainPage = new TestemunhosPage(ocorrencia.Numero);
            }
        }

        // As fotos abrem dentro de uma NavigationPage com a lista por baixo, para que Fechar volte a ela.
        private async void OnFotosClicked(object sender, EventArgs e)
        {
            if ((sender as Button)?.BindingContext is Ocorrencia ocorrencia)
            {
                // Outside a NavigationPage, a new list page becomes the root, so it loads its own
                // list, and this instance is no longer shown.
                if (!(Parent is NavigationPage))
                {
                    Application.Current.MainPage = new NavigationPage(new OcorrenciasListaPage());
                }
                await Application.Current.MainPage.Navigation.PushAsync(new FotosPage(ocorrencia.Numero.ToString()));
            }
        }

        /// <summary>
        /// The loader fills only Numero, Tipo, Observacoes and Data. Selecionado, Nome and Estado
        /// keep their defaults.
        /// </summary>
        public class Ocorrencia
        {
            public bool Selecionado { get; set; }
            public int Numero { get; set; }
            public string Tipo { get; set; }         // vem do XML - campo <Descricao>
            public string Nome { get; set; }
            public DateTime Data { get; set; }       // vem do XML
            public string Estado { get; set; }
            public string Observacoes { get; set; }  // vem do XML
        }
    }
}
