/*
 * Lets the user take or pick a photo, re-encode it as JPEG and upload it over FTP. Capturing and
 * picking share one path: the chosen image's bytes go into Global.bytes, ComprimirImagem turns
 * them into JPEG bytes in Global.ImagemComprensada, and EnviarFotoPorFtpAsync uploads those bytes.
 * The send button stays disabled until that chain has run, and the photo section stays hidden
 * until FreteButton shows it.
 */
using System;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Xamarin.Essentials;
using SkiaSharp;

namespace QuabeLio.Views.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class Camera : ContentPage
    {
        /// <summary>
        /// Holds the photo's read stream only from opening until its bytes are copied, after which
        /// it is disposed.
        /// </summary>
        Stream stream;

        public Camera()
        {
            InitializeComponent();

            VoltarButton.Clicked += VoltarButton_Clicked;
            enviarbtn.IsEnabled = false;

            fotosection.IsVisible = false;
            // The same Global.Agenda value also becomes part of the uploaded file name.
            FreteTxt.Text = "OS " + Global.Agenda.ToString();
        }

        void VoltarButton_Clicked(object sender, EventArgs e)
        {
            Application.Current.MainPage = new Principal();
        }

        async void CameraButton(object sender, EventArgs e)
        {
            try
            {
                // A null result means the user cancelled, so the page is left as it was.
                var result = await MediaPicker.CapturePhotoAsync();

                if (result == null)
                    return;

                stream = await result.OpenReadAsync();

                // A second, separate stream feeds the preview, because the first one is read to
                // its end and disposed below.
                var imagem = await result.OpenReadAsync();
                resultImage.Source = ImageSource.FromStream(() => imagem);

                // Reposiciona o fluxo de leitura para o início sem criar uma nova stream
                stream.Position = 0;

                // Agora converte `stream` para byte[]
                using (var ms = new MemoryStream())
                {
                    stream.CopyTo(ms);
                    stream.Dispose();
                    Global.bytes = ms.ToArray();

                    // Global.bytes must be assigned before this call, because ComprimirImagem
                    // decodes exactly those bytes.
                    ComprimirImagem(sender, e);

                    // Reached only if compression did not throw; on failure the catch shows the
                    // message and the button keeps its state.
                    enviarbtn.IsEnabled = true;
                }
            }
            catch (Exception ex)
            {
                await DisplayAlert("Erro", ex.Message, "OK");
            }
        }

        private async void Enviar(object sender, EventArgs e)
        {
            try
            {
                // Desativa o botão de enviar para evitar múltiplos cliques
                enviarbtn.IsEnabled = false;
                enviarbtn.Text = "Enviando...";

                // If no compressed bytes exist, this returns without uploading and the success
                // alert below still shows.
                await EnviarFotoPorFtpAsync();

                await DisplayAlert("Sucesso", "Foto enviada com sucesso!", "OK");

                resultImage.Source = null;

                bool continuar = await DisplayAlert("Confirmação", "Deseja enviar outra foto?", "Sim", "Não");

                // Both answers leave the button disabled; only a new capture or pick enables it
                // again, and "Sim" also restores its label.
                if (continuar)
                {
                    // O botão volta a ficar ativo com a nova foto
                    enviarbtn.IsEnabled = false;
                    enviarbtn.Text = "Enviar";
                }
                else
                {
                    enviarbtn.IsEnabled = false;
                    fotosection.IsVisible = false;
                }
            }
            catch (Exception ex)
            {
                await DisplayAlert("Erro", ex.Message, "OK");
                // After a failure the same compressed bytes remain in Global.ImagemComprensada, so
                // re-enabling allows a retry.
                enviarbtn.IsEnabled = true;
                enviarbtn.Text = "Enviar";
            }
        }

        void Voltar(object sender, EventArgs e)
        {
            Application.Current.MainPage = new Principal();
        }

        void FreteButton(object sender, EventArgs e)
        {
            fotosection.IsVisible = true;
        }

        public async Task EnviarFotoPorFtpAsync()
        {
            string ftpServer = "ftp://files.example/";
            string ftpUserName = "";
            string ftpPassword = "";
            // For example, with Global.Agenda equal to 123 the name ends in "_123.jpeg", prefixed
            // by the value from Sopa.Guido().
            string nomeArquivo = Sopa.Guido() + "_" + Global.Agenda.ToString() + ".jpeg";

            Uri ftpUri = new Uri(ftpServer + nomeArquivo);

            try
            {
                byte[] imagemBytes = Global.ImagemComprensada;
                // With nothing to upload the method returns quietly instead of throwing.
                if (imagemBytes == null || imagemBytes.Length == 0)
                {
                    return;
                }

                // Criando a requisição FTP
                FtpWebRequest request = (FtpWebRequest)WebRequest.Create(ftpUri);
                request.Method = WebRequestMethods.Ftp.UploadFile;
                request.Credentials = new NetworkCredential(ftpUserName, ftpPassword);

                using (Stream requestStream = await request.GetRequestStreamAsync())
                {
                    // All bytes are written and the request stream is closed before the response
                    // is requested, which completes the transfer.
                    await requestStream.WriteAsync(imagemBytes, 0, imagemBytes.Length);
                }

                using (WebResponse response = await request.GetResponseAsync())
                {
                    response.Close(); // Garante que a conexão será fechada corretamente
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Erro: {ex.Message}");
                // Rethrowing lets Enviar's catch show the alert and restore the button.
                throw;
            }
        }

        async void GaleriaButton(object sender, EventArgs e)
        {
            try
            {
                var result = await MediaPicker.PickPhotoAsync();

                if (result == null)
                    return;

                stream = await result.OpenReadAsync();

                var imagem = await result.OpenReadAsync();
                resultImage.Source = ImageSource.FromStream(() => imagem);

                // Reposiciona o fluxo de leitura para o início sem criar uma nova stream
                stream.Position = 0;

                // Agora converte `stream` para byte[]
                using (var ms = new MemoryStream())
                {
                    stream.CopyTo(ms);
                    stream.Dispose();
                    Global.bytes = ms.ToArray();

                    ComprimirImagem(sender, e);

                    enviarbtn.IsEnabled = true;
                }
            }
            catch (Exception ex)
            {
                await DisplayAlert("Erro", ex.Message, "OK");
            }
        }

        private void ComprimirImagem(object sender, EventArgs e)
        {
            // SKBitmap.Decode returns null for data it cannot read, so the Width access below then
            // throws into the caller's catch.
            using var originalBitmap = SKBitmap.Decode(Global.bytes);
            // The new bitmap has the same width and height as the original, so only the JPEG
            // re-encoding reduces the size.
            using var resizedBitmap = new SKBitmap(new SKImageInfo(originalBitmap.Width, originalBitmap.Height));

            using (var canvas = new SKCanvas(resizedBitmap))
            {
                canvas.DrawBitmap(originalBitmap, SKRect.Create(resizedBitmap.Info.Width, resizedBitmap.Info.Height));
            }

            // Quality 40 on SkiaSharp's 0–100 scale trades detail for a smaller upload.
            using (var image = resizedBitmap.Encode(SKEncodedImageFormat.Jpeg, 40))
            {
                Global.ImagemComprensada = image.ToArray();
            }
        }
    }
}
