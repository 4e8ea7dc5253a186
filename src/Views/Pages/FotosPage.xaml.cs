/*
 * Captures a photo with the device camera, copies it into the app cache, shows a preview and, on a
 * separate button press, uploads the cached file over FTP into a folder named after the reference
 * given to the constructor. The cached path is the only state linking the two steps: capture sets
 * it and enables the send button, and sending reads it and disables the button again.
 */
using System;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace QuabeLio.Views.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class FotosPage : ContentPage
    {
        /// <summary>
        /// Used as the remote folder name in the upload URI.
        /// </summary>
        private string referencia;
        /// <summary>
        /// Null until a photo is captured; each new capture replaces it, so only the latest photo
        /// is sent.
        /// </summary>
        private string caminhoFotoLocal;

        public FotosPage(string referencia)
        {
            InitializeComponent();
            this.referencia = referencia;
        }

        // Abrir câmera e armazenar localmente
        private async void OnTirarFotoClicked(object sender, EventArgs e)
        {
            try
            {
                // Returns null when the user cancels, in which case nothing changes.
                var photo = await MediaPicker.CapturePhotoAsync();
                if (photo != null)
                {
                    // Armazena a foto localmente para envio posterior
                    caminhoFotoLocal = await SalvarFotoLocalAsync(photo);
                    previewImage.Source = ImageSource.FromFile(caminhoFotoLocal);
                    btnEnviar.IsEnabled = true; // habilita botão para enviar quando o user quiser
                    await DisplayAlert("Foto", "Foto capturada e salva localmente!", "OK");
                }
            }
            catch (Exception ex)
            {
                await DisplayAlert("Erro", $"Não foi possível abrir a câmera: {ex.Message}", "OK");
            }
        }

        // Enviar foto para o servidor remoto apenas quando chamado pelo botão
        private async void OnEnviarFotoClicked(object sender, EventArgs e)
        {
            // Also covers a cached file that was deleted after capture.
            if (string.IsNullOrEmpty(caminhoFotoLocal) || !File.Exists(caminhoFotoLocal))
            {
                await DisplayAlert("Erro", "Nenhuma foto disponível para enviar!", "OK");
                return;
            }

            try
            {
                // SalvarFotoAsync shows its own upload errors, so the catch below mainly sees
                // failures opening the local file.
                using (var stream = File.OpenRead(caminhoFotoLocal))
                {
                    await SalvarFotoAsync(referencia, stream);
                }

                // Desabilita o botão para evitar enviar a mesma foto novamente sem tirar nova
                btnEnviar.IsEnabled = false;
            }
            catch (Exception ex)
            {
                await DisplayAlert("Erro FTP", $"Não foi possível enviar a foto: {ex.Message}", "OK");
            }
        }

        private async void OnFecharClicked(object sender, EventArgs e)
        {
            await Navigation.PopAsync();
        }

        // Salvar foto localmente em cache
        private async Task<string> SalvarFotoLocalAsync(FileResult photo)
        {
            // Timestamp to the second, so two captures within the same second get the same name.
            var fileName = $"foto_{DateTime.Now:yyyyMMdd_HHmmss}.jpg";
            var caminhoLocal = Path.Combine(FileSystem.CacheDirectory, fileName);

            using (var stream = await photo.OpenReadAsync())
            using (var fileStream = File.OpenWrite(caminhoLocal))
            {
                await stream.CopyToAsync(fileStream);
            }

            return caminhoLocal;
        }

        private async Task SalvarFotoAsync(string referencia, Stream fotoStream)
        {
            try
            {
                // The name is generated again at upload time, so the remote name can differ from
                // the cached one.
                var fileName = $"foto_{DateTime.Now:yyyyMMdd_HHmmss}.jpg";
                var request = (FtpWebRequest)WebRequest.Create($"ftp://ftp.fotos.example/{referencia}/{fileName}");

                request.Method = WebRequestMethods.Ftp.UploadFile;
                request.Credentials = new NetworkCredential("usuario", "senha");

                // Rewinds in case the caller already read from the stream; a non-seekable stream
                // is sent from its current position.
                if (fotoStream.CanSeek)
                    fotoStream.Position = 0;

                using (var ftpStream = await request.GetRequestStreamAsync())
                {
                    await fotoStream.CopyToAsync(ftpStream);
                }

                await DisplayAlert("FTP", "Foto enviada para o servidor com sucesso!", "OK");
            }
            catch (Exception ex)
            {
                await DisplayAlert("Erro FTP", $"Não foi possível enviar a foto: {ex.Message}", "OK");
            }
        }
    }
}
