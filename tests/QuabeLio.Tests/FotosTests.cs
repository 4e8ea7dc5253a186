/*
 * Exercises photo capture and FTP upload. Foto writes a small PNG and points QUABELIO_FOTO at it
 * so the camera returns it, and Ambiente.IniciarFtp runs the local FTP server whose folder the
 * tests inspect. The tests cover the freight camera flow with an unresponsive server, and the
 * incident photo screen with its missing-file and server-down errors.
 */
using System;
using System.IO;
using System.Linq;
using SkiaSharp;
using Xunit;

namespace QuabeLio.Tests
{
    public class FotosTests
    {
        // An image file, as the device stand-in's camera hands it over.
        static string Foto()
        {
            string caminho = Path.Combine(Ambiente.Dados, "foto.png");
            // A 64×48 solid fill is enough to check later that the uploaded file keeps these
            // dimensions after compression.
            using (var imagem = new SKBitmap(64, 48))
            {
                imagem.Erase(SKColors.OrangeRed);
                File.WriteAllBytes(caminho, imagem.Encode(SKEncodedImageFormat.Png, 100).ToArray());
            }
            Environment.SetEnvironmentVariable("QUABELIO_FOTO", caminho);
            return caminho;
        }

        [Fact]
        public void CameraComprimeEEnviaAFotoDoFrete()
        {
            Ambiente.IniciarFtp();
            var telefone = Ambiente.EntrarComDiaAberto();
            telefone.TocarOk("<Frete>");
            telefone.EsperarEcra("OS 40512");
            telefone.TocarOk("<Voltar>");
            telefone.TocarOk("<Câmera>");
            telefone.EsperarEcra("OS 40512");
            telefone.TocarOk("<OK>");
            telefone.EsperarEcra("<Enviar> (desativado)");
            Foto();
            telefone.TocarOk("<Foto>");
            // Waiting on "<Enviar>\n" matches the button only when no " (desativado)" follows it,
            // that is, once it is enabled.
            Assert.Contains("(imagem: foto)", telefone.EsperarEcra("<Enviar>\n"));

            telefone.TocarOk("<Enviar>");
            telefone.ResponderAlerta("Foto enviada com sucesso!");
            telefone.ResponderAlerta("Deseja enviar outra foto?", true);
            // Another photo, yes: Enviar waits for it.
            Assert.Contains("<Enviar> (desativado)", telefone.EsperarEcra("<Galeria>"));
            telefone.TocarOk("<Galeria>");
            telefone.EsperarEcra("<Enviar>\n");

            // A server that doesn't answer: the screen still does; then the connection drops, and
            // the driver is told, with Enviar back to try again.
            Ambiente.PararFtp();
            // PararFtp frees port 21 so the silent listener can bind it; the tap must return
            // within 10 seconds showing the sending state, and once the listener stops, an alert
            // titled Erro is expected.
            Ambiente.ServidorMudo(21, _ => Assert.Contains("<Enviando...> (desativado)", telefone.TocarSemBloquear("<Enviar>")));
            var erro = telefone.EsperarAlerta();
            Assert.Equal("Erro", erro.Titulo);
            erro.Responder(false);
            Ambiente.IniciarFtp();

            telefone.TocarOk("<Enviar>");
            telefone.ResponderAlerta("Foto enviada com sucesso!");
            telefone.ResponderAlerta("Deseja enviar outra foto?", false);
            var ecra = telefone.EsperarEcra("OS 40512");
            Assert.DoesNotContain("<Enviar>", ecra);
            Assert.DoesNotContain("<Galeria>", ecra);

            // The first photo and the gallery one are both named after order 40512; the count of
            // two means the failed attempt left no file.
            var enviadas = Directory.GetFiles(Ambiente.Ftp, "*_40512.jpeg");
            Assert.Equal(2, enviadas.Length);
            byte[] jpeg = File.ReadAllBytes(enviadas[0]);
            // 0xFF 0xD8 is the JPEG start-of-image marker, so the PNG was re-encoded; decoding
            // confirms the 64×48 size survived.
            Assert.Equal(new byte[] { 0xFF, 0xD8 }, jpeg.Take(2));
            using (var enviada = SKBitmap.Decode(jpeg))
                Assert.Equal((64, 48), (enviada.Width, enviada.Height));
        }

        // The photos of incident 301, opened from the list, with a photo taken.
        static Host.Telefone FotoTiradaNaOcorrencia301()
        {
            var telefone = Ambiente.Entrar();
            telefone.TocarOk("<Ocorrências>");
            telefone.EsperarEcra("Nr: 301");
            telefone.TocarOk("<Fotos>");
            telefone.EsperarEcra("Fotos da ocorrência");
            Foto();
            telefone.TocarOk("<Tirar Foto>");
            telefone.ResponderAlerta("Foto capturada e salva localmente!");
            return telefone;
        }

        [Fact]
        public void FotoDaOcorrenciaVaiParaASuaPasta()
        {
            Ambiente.IniciarFtp();
            var telefone = FotoTiradaNaOcorrencia301();
            // The preview shows a foto_ file under the cache directory, and the upload lands in a
            // subfolder named after incident 301.
            Assert.Contains("(imagem: " + Xamarin.Essentials.FileSystem.CacheDirectory + "/foto_", telefone.EsperarEcra("<Enviar Foto>\n"));

            telefone.TocarOk("<Enviar Foto>");
            telefone.ResponderAlerta("Foto enviada para o servidor com sucesso!");
            Assert.Single(Directory.GetFiles(Path.Combine(Ambiente.Ftp, "301"), "foto_*.jpg"));

            telefone.TocarOk("<Fechar>");
            telefone.EsperarEcra("Nr: 301");
        }

        [Fact]
        public void EnviarFotoSemFotoOuSemServidorAvisa()
        {
            var telefone = FotoTiradaNaOcorrencia301();
            var linha = telefone.EsperarEcra("<Enviar Foto>\n").Split('\n').First(l => l.Contains("(imagem: "));
            // The path is cut after "(imagem: ", nine characters, up to the closing parenthesis;
            // deleting that file leaves Enviar Foto nothing to send.
            File.Delete(linha.Substring(linha.IndexOf("(imagem: ") + 9).TrimEnd(')'));
            telefone.TocarOk("<Enviar Foto>");
            telefone.ResponderAlerta("Nenhuma foto disponível para enviar!");

            // A new photo, and the server gone.
            telefone.TocarOk("<Tirar Foto>");
            telefone.EsperarAlerta().Responder(false);
            // No FTP server is started in this test, and PararFtp stops any left running by
            // earlier ones, so the upload has nowhere to go.
            Ambiente.PararFtp();
            telefone.TocarOk("<Enviar Foto>");
            var alerta = telefone.EsperarAlerta();
            Assert.Equal("Erro FTP", alerta.Titulo);
            alerta.Responder(false);
        }
    }
}
