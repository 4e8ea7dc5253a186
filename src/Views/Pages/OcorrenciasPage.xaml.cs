/*
 * Form page for recording an occurrence. Each time it appears, it fetches four lookup lists
 * (country, type, authority, cause) from a SOAP service as code/description pairs. It keeps each
 * list in a static dictionary keyed by code and shows the descriptions in a picker. On save, it
 * turns the chosen descriptions back into codes, tries to read the device location and posts a
 * create request. On success it offers a photo capture, then replaces the main page with the
 * occurrence list, loaded with the last seven days.
 */
using Xamarin.Forms;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Xamarin.Essentials;

namespace QuabeLio.Views.Pages
{
    public partial class OcorrenciasPage : ContentPage
    {
        public List<string> NomesMotoristas { get; set; } = new List<string>();
        /// <summary>
        /// Code-to-description maps, one per lookup list. They are static, so every instance shares
        /// them, and a load that returns rows replaces them. The ObterCodigo methods search them in
        /// reverse, from description to code.
        /// </summary>
        public static Dictionary<string, string> TiposDescricao { get; set; } = new Dictionary<string, string>();
        public static Dictionary<string, string> CausasDescricao { get; set; } = new Dictionary<string, string>();
        public static Dictionary<string, string> AutoridadesDescricao { get; set; } = new Dictionary<string, string>();
        public static Dictionary<string, string> PaisDescricao { get; set; } = new Dictionary<string, string>();
        /// <summary>
        /// Holds "latitude,longitude" or a fallback text. It is set only in OnSalvarClicked and
        /// keeps its last value when no new location is obtained.
        /// </summary>
        private string coordenadasGPS = "";

        public OcorrenciasPage()
        {
            InitializeComponent();
            // The date picker starts on the current date and time.
            dataOcorrenciaPicker.Date = DateTime.Now;
            
        }

        /// <summary>
        /// Each load is awaited in turn, so the pickers fill in the order country, type, authority,
        /// cause. Because this runs on every appearance, the lists are fetched again each time.
        /// </summary>
        protected override async void OnAppearing()
        {
            base.OnAppearing();
            await CarregarPais();
            await CarregarTipos();
            await CarregarAutoridades();
            await CarregarCausas();
        }

        /// <summary>
        /// Builds a request envelope with the given action and the session, company and user from
        /// Global, posts it and reads the whole reply. Every "Empresa" element becomes one pair:
        /// the child named by codigoTag is the key and the child named by descricaoTag is the
        /// value. A missing child gives "". Any exception yields an empty list, which callers treat
        /// as "nothing to load".
        /// </summary>
        private async System.Threading.Tasks.Task<List<KeyValuePair<string, string>>> BuscarDadosGenericosAsync(string action, string codigoTag, string descricaoTag)
        {
            try
            {
                var soapEnvelope = Sopa.CreateSoapEnvelope(Sopa.Envelope($@"
                <Mob xmlns='http://api.service.example/'>
                    <Session>{Global.Sessao}</Session>
                    <job>
                        <xml ComId='{Sopa.Guido()}'>
                            <Action>{action}</Action>
                            <Empresa>{Global.Empresa}</Empresa>
                            <Sessao>{Global.Sessao}</Sessao>
                            <Utilizador>{Global.Utilizador}</Utilizador>
                        </xml>
                    </job>
                </Mob>"));
                var request = Sopa.CreateWebRequestPOST(Global.url, "http://api.service.example/Mob");
                Sopa.InsertSoapEnvelopeIntoWebRequest(soapEnvelope, request);
                using (var response = await request.GetResponseAsync())
                using (var rd = new System.IO.StreamReader(response.GetResponseStream()))
                {
                    var resultado = await rd.ReadToEndAsync();
                    var xdoc = XDocument.Parse(resultado);
                    // Pairs whose description is empty are dropped. For example, an element with
                    // Tipo "A" and Descricao "Acidente" gives ("A", "Acidente"), while one with no
                    // Descricao is discarded.
                    var dados = xdoc.Descendants("Empresa").Select(x => new KeyValuePair<string, string>(
                        x.Element(codigoTag)?.Value ?? "",
                        x.Element(descricaoTag)?.Value ?? "")).Where(kv => !string.IsNullOrEmpty(kv.Value)).ToList();
                    Sopa.FecharSoap(request);
                    return dados;
                }
            }
            catch (Exception) { return new List<KeyValuePair<string, string>>(); }
        }

        private async System.Threading.Tasks.Task CarregarPais()
        {
            var paises = await BuscarDadosGenericosAsync("ver.ocorrencia.pais", "Pais", "Descricao");
            // An empty result, from a failure or from no rows, leaves the previous dictionary and
            // picker contents unchanged.
            if (paises.Count > 0)
            {
                // Grouping by code and keeping the first pair stops ToDictionary from throwing on
                // repeated codes. For example, ("PT","Portugal") followed by ("PT","Portuguesa")
                // keeps only "Portugal".
                PaisDescricao = paises.GroupBy(p => p.Key).Select(g => g.First()).ToDictionary(k => k.Key, v => v.Value);
                // The picker is updated on the main thread. Its items are distinct descriptions,
                // because two codes may share one description. Index 0 preselects the first item.
                Device.BeginInvokeOnMainThread(() =>
                {
                    paisPicker.ItemsSource = PaisDescricao.Values.Distinct().ToList();
                    paisPicker.SelectedIndex = 0;
                });
            }
        }

        private async System.Threading.Tasks.Task CarregarTipos()
        {
            var tipos = await BuscarDadosGenericosAsync("ver.ocorrencia.tipo", "Tipo", "Descricao");
            if (tipos.Count > 0)
            {
                // Same deduplication as for countries: the first description seen for each type
                // code wins.
                TiposDescricao = tipos.GroupBy(t => t.Key).Select(g => g.First()).ToDictionary(k => k.Key, v => v.Value);
                Device.BeginInvokeOnMainThread(() =>
                {
                    tipoPicker.ItemsSource = TiposDescricao.Values.Distinct().ToList();
                    tipoPicker.SelectedIndex = 0;
                });
            }
        }

        private async System.Threading.Tasks.Task CarregarAutoridades()
        {
            var autoridades = await BuscarDadosGenericosAsync("ver.ocorrencia.autoridade", "Autoridade", "Descricao");
            if (autoridades.Count > 0)
            {
                // First description per authority code is kept.
                AutoridadesDescricao = autoridades.GroupBy(a => a.Key).Select(g => g.First()).ToDictionary(k => k.Key, v => v.Value);
                Device.BeginInvokeOnMainThread(() =>
                {
                    autoridadePicker.ItemsSource = AutoridadesDescricao.Values.Distinct().ToList();
                    autoridadePicker.SelectedIndex = 0;
                });
            }
        }

        private async System.Threading.Tasks.Task CarregarCausas()
        {
            var causas = await BuscarDadosGenericosAsync("ver.ocorrencia.causa", "Causa", "Descricao");
            if (causas.Count > 0)
            {
                // First description per cause code is kept.
                CausasDescricao = causas.GroupBy(c => c.Key).Select(g => g.First()).ToDictionary(k => k.Key, v => v.Value);
                Device.BeginInvokeOnMainThread(() =>
                {
                    causaPicker.ItemsSource = CausasDescricao.Values.Distinct().ToList();
                    causaPicker.SelectedIndex = 0;
                });
            }
        }

        /// <summary>
        /// Returns the code of the first entry whose description equals nome. When nothing matches,
        /// including a null nome, FirstOrDefault gives a default pair with a null Key, so "" is
        /// returned. If two codes share a description, whichever enumerates first is used.
        /// </summary>
        private string ObterCodigoTipo(string nome)
        {
            return TiposDescricao.FirstOrDefault(x => x.Value == nome).Key ?? "";
        }

        private string ObterCodigoCausa(string nome)
        {
            return CausasDescricao.FirstOrDefault(x => x.Value == nome).Key ?? "";
        }

        private string ObterCodigoAutoridade(string nome)
        {
            return AutoridadesDescricao.FirstOrDefault(x => x.Value == nome).Key ?? "";
        }

        private string ObterCodigoPais(string nome)
        {
            return PaisDescricao.FirstOrDefault(x => x.Value == nome).Key ?? "";
        }

        private void OnVoltarClicked(object sender, EventArgs e)
        {
            // Replaces the whole main page rather than navigating back.
            Application.Current.MainPage = new OcorrenciasListaPage();
        }

        private async void OnSalvarClicked(object sender, EventArgs e)
        {
            // The date is sent as year-month-day, for example 2-digit month and day as in
            // 2024-03-05.
            string dataOcorrencia = dataOcorrenciaPicker.Date.ToString("yyyy-MM-dd");
            // SelectedItem is null when nothing is chosen, which ends up as an empty code through
            // the lookup.
            string tipoOcorrencia = ObterCodigoTipo(tipoPicker.SelectedItem?.ToString());
            string causa = ObterCodigoCausa(causaPicker.SelectedItem?.ToString());
            string autoridade = ObterCodigoAutoridade(autoridadePicker.SelectedItem?.ToString());
            string chave = Global.Movel; 
            string pais = ObterCodigoPais(paisPicker.SelectedItem?.ToString());
            string descricao = descricaoEditor.Text;

            try
            {
                // The cached last known location is tried first. Only when it is null is a fresh
                // high-accuracy fix requested. If both come back null, coordenadasGPS keeps its
                // previous value.
                var location = await Geolocation.GetLastKnownLocationAsync();
                if (location == null)
                {
                    location = await Geolocation.GetLocationAsync(new GeolocationRequest(GeolocationAccuracy.High));
                }
                if (location != null)
                {
                    coordenadasGPS = $"{location.Latitude},{location.Longitude}";
                }
            }
            catch
            {
                // Any exception while reading the location, such as a denied permission, stores
                // this text instead.
                coordenadasGPS = "GPS não disponível";
            }

            // Saving goes ahead whatever the location step produced.
            var resultado = await SalvarOcorrenciaAsync(chave, pais, dataOcorrencia, tipoOcorrencia, autoridade, causa, descricao);

            if (resultado)
            {
                await DisplayAlert("Sucesso", "Ocorrência salva com sucesso!", "OK");

                // The two-button DisplayAlert returns true when the user taps "Sim".
                bool addPhoto = await DisplayAlert("Foto", "Deseja adicionar uma foto para esta ocorrência?", "Sim", "Não");
                if (addPhoto)
                {
                    try
                    {
                        // Returns null when the user cancels the camera, in which case nothing
                        // more happens.
                        var photo = await MediaPicker.CapturePhotoAsync();
                        if (photo != null)
                        {
                            var stream = await photo.OpenReadAsync();
                            await DisplayAlert("Foto", "Foto capturada com sucesso!", "OK");
                        }
                    }
                    catch (Exception ex)
                    {
                        await DisplayAlert("Erro", "Não foi possível abrir a câmera: " + ex.Message, "OK");
                    }
                }

                // The list page is made the main page first, then asked to load with "%" for its
                // first two arguments and a range from seven days ago to now.
                var listaOcorrencias = new OcorrenciasListaPage();
                Application.Current.MainPage = listaOcorrencias;
                listaOcorrencias.CarregarOcorrencias("%", "%", DateTime.Now.AddDays(-7), DateTime.Now);
            }
            else
            {
                await DisplayAlert("Erro", "Não foi possível salvar a ocorrência.", "OK");
            }
        }
        /// <summary>
        /// Sends a criar.ocorrencia request carrying the chosen codes and the session data from
        /// Global. Only the free-text description goes through SecurityElement.Escape, which turns
        /// &lt;, &gt;, &amp;, quotes and apostrophes into XML entities so typed text cannot break
        /// the envelope. Returns true when the reply's first Result element reads "OK", and false
        /// on any exception.
        /// </summary>
        private async System.Threading.Tasks.Task<bool> SalvarOcorrenciaAsync(string chave, string pais, string data, string tipo, string autoridade, string causa, string observacoes)
        {
            try
            {
                var soapEnvelope = Sopa.CreateSoapEnvelope(Sopa.Envelope($@"
                <Mob xmlns='http://api.service.example/'>
                    <Session>{Global.Sessao}</Session>
                    <job>
                        <xml ComId='{Sopa.Guido()}'>
                            <Action>criar.ocorrencia</Action>
                            <Empresa>{Global.Empresa}</Empresa>
                            <Sessao>{Global.Sessao}</Sessao>
                            <User>{Global.Utilizador}</User>
                            <Chave>{chave}</Chave>
                            <Pais>{pais}</Pais>
                            <Data_Ocorrencia>{data}</Data_Ocorrencia>
                            <Tipo>{tipo}</Tipo>
                            <Autoridade>{autoridade}</Autoridade>
                            <Causa>{causa}</Causa>
                            <Descricao>{System.Security.SecurityElement.Escape(observacoes)}</Descricao>
                        </xml>
                    </job>
                </Mob>"));

                var request = Sopa.CreateWebRequestPOST(Global.url, "http://api.service.example/Mob");
                Sopa.InsertSoapEnvelopeIntoWebRequest(soapEnvelope, request);

                using (var response = await request.GetResponseAsync())
                using (var rd = new System.IO.StreamReader(response.GetResponseStream()))
                {
                    var resultado = await rd.ReadToEndAsync();
                    var xdoc = XDocument.Parse(resultado);
                    var Result = xdoc.Descendants("Result").FirstOrDefault()?.Value ?? "OK";
                    Sopa.FecharSoap(request);
                    return Result == "OK";
                }
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
