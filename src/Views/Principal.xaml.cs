/*
 * Main flyout menu for a driver: building it calls GetMenuMot, which makes a blocking SOAP request
 * and stores the driver's day start and end, freight key, vehicle and whether the journey has run
 * past 16 hours in Global and in jornadaBloqueada. AplicarEstadoBotoes then enables the menu
 * buttons from that state, so it must run after GetMenuMot. The route button runs PegarCoordenadas
 * to fetch the route text, takes place ids and stopover flags from it with regexes, and geocodes
 * each id into Global.locationwp2 before opening RotaAte. Every other handler swaps
 * Application.Current.MainPage for another page.
 */
using QuabeLio.Views.Pages;
using System;
using Xamarin.Forms;
using System.Collections.Generic;
using System.Xml;
using System.Net;
using System.IO;
using System.Xml.Linq;
using System.Text.RegularExpressions;
using static System.Net.WebRequestMethods;
using Newtonsoft.Json.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Xamarin.Essentials;
using QuabeLio.Pages;

namespace QuabeLio.Views
{
    public partial class Principal : FlyoutPage
    {
        Uri uri;
        /// <summary>
        /// Set by PegarCoordenadas from the route text and read by Rotaate; null until a route call
        /// has succeeded.
        /// </summary>
        List<string> placeIds;

        /// <summary>
        /// Stopover flags from the same route text, paired with placeIds by index only when every
        /// stop carries both keys.
        /// </summary>
        List<String> stopover;
        /// <summary>
        /// Set by GetMenuMot and read by AplicarEstadoBotoes to lock the menu down to the
        /// end-of-day button.
        /// </summary>
        private bool jornadaBloqueada;

        public Principal()
        {
            InitializeComponent();
            GetMenuMot();
            AplicarEstadoBotoes();
            // Repeats GetMenuMot's normalisation because its catch path skips it, so the label
            // shows "-" rather than an empty or not-found value.
            if (Global.ChaveFrete == Sopa.NaoEncontrado || Global.ChaveFrete == "" || Global.ChaveFrete == null)
            {
                Global.ChaveFrete = "-";
            }

            if (string.IsNullOrEmpty(Global.Movel) || Global.Movel == Sopa.NaoEncontrado)
            {
                Global.Movel = "-";
            }
            movelLabel.Text = "Móvel: " + Global.Movel;
            matriculaLabel.Text = "Matrícula: " + Global.ChaveFrete;
        }

        private void AplicarEstadoBotoes()
        {
            // Equal start and end values mean no open day: after GetMenuMot both become "0" when
            // neither is returned, so "0" == "0" enables only the start button.
            if (Global.InicioDia == Global.FimDia)
            {
                inicio.IsEnabled = true;
                camera.IsEnabled = false;
                combustivel.IsEnabled = false;
                fim.IsEnabled = false;
                frete.IsEnabled = false;
            }
            else
            {
                inicio.IsEnabled = false;
                camera.IsEnabled = true;
                combustivel.IsEnabled = true;
                fim.IsEnabled = true;
                frete.IsEnabled = true;
            }
            // These five are enabled whether or not a day is open, and only the lock below
            // disables them.
            rotaate.IsEnabled = true;
            proximo.IsEnabled = true;
            historico.IsEnabled = true;
            ocorrencias.IsEnabled = true;
            documentos.IsEnabled = true;
            mensagemLabel.Text = string.Empty;

            // Runs last so it overrides both branches above; the end button stays enabled because
            // closing the day is the only way out of the lock.
            if (jornadaBloqueada)
            {
                inicio.IsEnabled = false;
                frete.IsEnabled = false;
                rotaate.IsEnabled = false;
                proximo.IsEnabled = false;
                camera.IsEnabled = false;
                combustivel.IsEnabled = false;
                historico.IsEnabled = false;
                ocorrencias.IsEnabled = false;
                documentos.IsEnabled = false;
                fim.IsEnabled = true;
                mensagemLabel.Text = "A sua jornada ultrapassou 16 horas. Registre o Fim do dia para continuar.";
            }
        }

        public void GetMenuMot()
        {
            // Each call gets a new ComId from Sopa.Guido() and asks for the GetMotorMenu action
            // for the current session, company and user.
            XmlDocument soapEnvelopeXml = Sopa.CreateSoapEnvelope(Sopa.Envelope($@"<Mob xmlns='http://api.seltetix.net/'><Session>{Global.Sessao}</Session><job><xml ComId='{Sopa.Guido()}'><Action>Trans.GetMotorMenu</Action><Empresa>{Global.Empresa}</Empresa><Userid>{Global.Utilizador}</Userid></xml></job></Mob>"));
            HttpWebRequest webRequest = Sopa.CreateWebRequestPOST(Global.url, "http://api.seltetix.net/Mob");
            Sopa.InsertSoapEnvelopeIntoWebRequest(soapEnvelopeXml, webRequest);
            // WaitOne blocks the calling thread until the response is ready; from the constructor,
            // the page is not built until then.
            IAsyncResult asyncResult = webRequest.BeginGetResponse(null, null);
            asyncResult.AsyncWaitHandle.WaitOne();
            try
            {
                string xmlResponse;
                // EndGetResponse sits inside the try so HTTP and network errors reach the catch,
                // which still closes the request.
                using (StreamReader reader = new StreamReader(webRequest.EndGetResponse(asyncResult).GetResponseStream()))
                {
                    xmlResponse = reader.ReadToEnd();
                }
                // Parse o XML
                XDocument.Parse(xmlResponse);
                Global.InicioDia = Sopa.ExtrairValor(xmlResponse, "<Inicio>(.*?)</Inicio>");
                Global.FimDia = Sopa.ExtrairValor(xmlResponse, "<Fim>(.*?)</Fim>");
                Global.ChaveFrete = Sopa.ExtrairValor(xmlResponse, "<Chave>(.*?)</Chave>");
                Global.InicioDiaOntem = Sopa.ExtrairValor(xmlResponse, "<Inicio_Ontem>(.*?)</Inicio_Ontem>");
                Global.FimDiaOntem = Sopa.ExtrairValor(xmlResponse, "<Fim_Ontem>(.*?)</Fim_Ontem>");
                Global.Movel = Sopa.ExtrairValor(xmlResponse, "<Movel>(.*?)</Movel>");
                var dataInicio = Sopa.ExtrairValor(xmlResponse, "<DataHoraInicio>(.*?)</DataHoraInicio>");
                // Reset first, so a missing, not-found or unparsable DataHoraInicio leaves the
                // menu unlocked.
                jornadaBloqueada = false;
                if (!string.IsNullOrWhiteSpace(dataInicio) &&
                    dataInicio != Sopa.NaoEncontrado &&
                    DateTime.TryParse(dataInicio, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out DateTime inicio))
                {
                    // The start is read as UTC and compared with UtcNow: a start of 06:00 UTC
                    // locks the menu from 22:00 UTC onward.
                    jornadaBloqueada = DateTime.UtcNow >= inicio.AddHours(16);
                }
                Sopa.FecharSoap(webRequest);
                if (Global.ChaveFrete == Sopa.NaoEncontrado || Global.ChaveFrete == "" || Global.ChaveFrete == null)
                {
                    Global.ChaveFrete = "-";
                }
                // "0" defaults let AplicarEstadoBotoes treat a missing start and a missing end as
                // equal, meaning no open day.
                if (Global.InicioDia == Sopa.NaoEncontrado || Global.InicioDia == "" || Global.InicioDia == null)
                {
                    Global.InicioDia = "0";
                }
                if (Global.FimDia == Sopa.NaoEncontrado || Global.FimDia == "" || Global.FimDia == null)
                {
                    Global.FimDia = "0";
                }
            }
            catch (Exception e)
            {
                Sopa.FecharSoap(webRequest);
                DisplayAlert("Erro Motorista: ", e.ToString(), "Ok");
            }
        }
        /// <summary>
        /// Geocodes one place id and appends the first result's coordinates to Global.locationwp2;
        /// on any error it shows an alert and adds nothing, so that list can end up shorter than
        /// placeIds.
        /// </summary>
        public async Task GetLocationFromPlaceId(string placeId)
        {
            string apiKey = "YOUR_GOOGLE_MAPS_API_KEY";
            try
            {
                using HttpClient client = new HttpClient();
                string requestUrl = $"https://maps.googleapis.com/maps/api/geocode/json?place_id={placeId}&key={apiKey}";

                using HttpResponseMessage response = await client.GetAsync(requestUrl);
                // Non-success status codes throw here and go to the alert instead of being parsed.
                response.EnsureSuccessStatusCode();

                string content = await response.Content.ReadAsStringAsync();
                var json = JObject.Parse(content);

                // Only the first geocode result is used. An empty results array throws and reaches
                // the catch.
                double latitude = (double)json["results"][0]["geometry"]["location"]["lat"];
                double longitude = (double)json["results"][0]["geometry"]["location"]["lng"];
                Global.locationwp2.Add(new Xamarin.Essentials.Location { Latitude = latitude, Longitude = longitude });
            }
            catch (Exception e)
            {
                await DisplayAlert("Erro Localização : ", e.ToString(), "Ok");
            }
        }
        public async Task PegarCoordenadas()
        {
            // Asks for the intermediate route of the freight key GetMenuMot stored, which is "-"
            // when none was found.
            XmlDocument soapEnvelopeXml = Sopa.CreateSoapEnvelope(Sopa.Envelope($@"<Mob xmlns='http://api.seltetix.net/'><Session>{Global.Sessao}</Session><job><xml ComId='{Sopa.Guido()}'><Action>Trans.GetIntermediateRoute</Action><Empresa>{Global.Empresa}</Empresa><Sessao>{Global.Sessao}</Sessao><Chave>{Global.ChaveFrete}</Chave><UserID>{Global.Utilizador}</UserID></xml></job></Mob>"));
            HttpWebRequest webRequest = Sopa.CreateWebRequestPOST(Global.url, "http://api.seltetix.net/Mob");
            Sopa.InsertSoapEnvelopeIntoWebRequest(soapEnvelopeXml, webRequest);
            // The request starts before the try, but it is awaited inside, so its failures reach
            // the catch.
            Task<WebResponse> resposta = webRequest.GetResponseAsync();
            try
            {
                string xmlResponse;
                using (StreamReader reader = new StreamReader((await resposta).GetResponseStream()))
                {
                    xmlResponse = await reader.ReadToEndAsync();
                }
                // Parse o XML
                XDocument.Parse(xmlResponse);

                // The four coordinates and the raw route text are kept as strings in Global,
                // unparsed.
                Global.x = Sopa.ExtrairValor(xmlResponse, "<X>(.*?)</X>");
                Global.y = Sopa.ExtrairValor(xmlResponse, "<Y>(.*?)</Y>");
                Global.x_ = Sopa.ExtrairValor(xmlResponse, "<X_>(.*?)</X_>");
                Global.y_ = Sopa.ExtrairValor(xmlResponse, "<Y_>(.*?)</Y_>");
                Global.wp = Sopa.ExtrairValor(xmlResponse, "<Rota>(.*?)</Rota>");
                if (Global.wp != null || Global.wp != Sopa.NaoEncontrado|| Global.wp != "[]")
                {
                    placeIds = ExtractPlaceIds(Global.wp);
                }
                if (Global.wp != null || Global.wp != Sopa.NaoEncontrado || Global.wp != "[]")
                {
                    stopover = ExtractStopover(Global.wp);
                }
 
                // Reached only after both extractions, so on failure Global keeps its previous
                // lists.
                Global.placeIds = placeIds;
                Global.stopover = stopover;
                Sopa.FecharSoap(webRequest);
            }
            catch (Exception e)
            {
                Sopa.FecharSoap(webRequest);
                await DisplayAlert("Erro Coordenadas : ", e.ToString(), "Ok");
            }
        }
        /// <summary>
        /// Collects every quoted placeId value in order: for `placeId: "abc", stopover: true` it
        /// returns ["abc"]; text with no match gives an empty list.
        /// </summary>
        private static List<string> ExtractPlaceIds(string inputString)
        {
            List<string> placeIds = new List<string>();
            // The lazy group stops at the first closing quote, and \s* accepts any spacing after
            // the colon.
            Regex regex = new Regex(@"placeId:\s*""(.*?)""");
            foreach (Match match in regex.Matches(inputString))
            {
                string placeId = match.Groups[1].Value;
                placeIds.Add(placeId);
            }

            return placeIds;
        }
        private static List<string> ExtractStopover(string inputString)
        {
            List<string> stopover = new List<string>();
            // \w+ takes the bare word after the colon, so `stopover: false` adds "false"; quoted
            // values do not match.
            Regex regex = new Regex(@"stopover:\s*(\w+)");
            foreach (Match match in regex.Matches(inputString))
            {
                string stopoverValue = match.Groups[1].Value;
                stopover.Add(stopoverValue);
            }

            return stopover;
        }

        /// <summary>
        /// These handlers replace the whole MainPage instead of pushing, so no back stack leads to
        /// this menu.
        /// </summary>
        void Inicio(object sender, EventArgs e)
        {
            Application.Current.MainPage = new Inicio();
        }
        void Combustivel(object sender, EventArgs e)
        {
            Application.Current.MainPage = new Combustivel();
        }
        void Fim(object sender, EventArgs e)
        {
            Application.Current.MainPage = new Fim();
        }
        void Camera(object sender, EventArgs e)
        {
            Application.Current.MainPage = new Camera();
        }
        void Frete(object sender, EventArgs e)
        {
            Application.Current.MainPage = new Frete();
        }
        void Historico(object sender, EventArgs e)
        {
            Application.Current.MainPage = new Historico();
        }
        void Mensagem(object sender, EventArgs e)
        {
            Application.Current.MainPage = new Mensagem();
        }

        void OnOcorrenciasClicked(object sender, EventArgs e)
        {
            Application.Current.MainPage = new OcorrenciasListaPage();
        }

        void DocumentosClicked(object sender, EventArgs e)
        {
            // Only documents are wrapped in a NavigationPage, giving DocumentosPage its own stack
            // to push onto.
            Application.Current.MainPage = new NavigationPage(new DocumentosPage());
        }

        async void Rotaate(object sender, EventArgs e)
        {
            // Both lists are cleared so locations from an earlier route are not mixed into this
            // one; only locationwp2 is refilled below.
            Global.locationwp.Clear();
            Global.locationwp2.Clear();
            // Fills placeIds, which the loop below reads; they stay null when it failed, and its
            // alert tells so.
            await PegarCoordenadas();
            if (placeIds == null)
                return;
            // Each stop is looked up in the route's order, before the route opens.
            foreach (var id in placeIds)
            {
                await GetLocationFromPlaceId(id);
            }
            // Opens even when some geocodes failed, with whatever locations were added.
            Application.Current.MainPage = new RotaAte();
        }
        void Proximo(object sender, EventArgs e)
        {
            Application.Current.MainPage = new Proximo();
        }

        async void TermosDeUsoClicked(object sender, EventArgs e)
        {
            try
            {
                // The field is reassigned on each tap; SystemPreferred opens the page in an in-app
                // browser where the platform offers one.
                uri = new Uri("https://www.norsalia.com/Contrato.html");
                await Browser.OpenAsync(uri, BrowserLaunchMode.SystemPreferred);

            }
            catch (Exception ex)
            {
                await DisplayAlert("Erro : ", ex.Message, "Ok");
            }
        }

        void SairClicked(object sender, EventArgs e)
        {
            // Kill ends the process at once, with no page or application lifecycle callbacks.
            System.Diagnostics.Process.GetCurrentProcess().Kill();
        }
    }
}
