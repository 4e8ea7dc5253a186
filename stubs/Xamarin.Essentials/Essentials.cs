// Stand-in for the phone's device APIs (Xamarin.Essentials), which throw off a phone. Only the
// members the app calls. Settings come from environment variables, which the host can change
// while it runs:
//   QUABELIO_GPS   "latitude,longitude" of the device; unset, the GPS is off.
//   QUABELIO_FOTO  path of the image that the camera and the gallery hand over; unset, the user cancels.
//   QUABELIO_DADOS folder where Preferences and SecureStorage keep their values.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Xamarin.Essentials
{
    public class PermissionException : UnauthorizedAccessException
    {
        public PermissionException(string message) : base(message) { }
    }

    public class FeatureNotEnabledException : InvalidOperationException
    {
        public FeatureNotEnabledException(string message) : base(message) { }
    }

    public class FeatureNotSupportedException : NotSupportedException
    {
        public FeatureNotSupportedException(string message) : base(message) { }
    }

    public class Location
    {
        public Location() { }

        public Location(double latitude, double longitude)
        {
            Latitude = latitude;
            Longitude = longitude;
        }

        public double Latitude { get; set; }
        public double Longitude { get; set; }
    }

    public enum GeolocationAccuracy
    {
        Default,
        Lowest,
        Low,
        Medium,
        High,
        Best
    }

    public class GeolocationRequest
    {
        public GeolocationRequest(GeolocationAccuracy accuracy)
        {
            DesiredAccuracy = accuracy;
        }

        public GeolocationAccuracy DesiredAccuracy { get; set; }
    }

    public static class Geolocation
    {
        public static Task<Location> GetLastKnownLocationAsync() => Task.FromResult(LerPosicao());

        public static Task<Location> GetLocationAsync() => GetLocationAsync(new GeolocationRequest(GeolocationAccuracy.Default));

        /// <summary>
        /// The request's DesiredAccuracy is ignored here, whereas Xamarin.Essentials passes it to
        /// the platform's location provider. The position comes only from QUABELIO_GPS.
        /// </summary>
        public static Task<Location> GetLocationAsync(GeolocationRequest request)
        {
            var location = LerPosicao();
            if (location == null)
                throw new FeatureNotEnabledException("Location services are not enabled on device.");
            return Task.FromResult(location);
        }

        static Location LerPosicao()
        {
            var partes = (Environment.GetEnvironmentVariable("QUABELIO_GPS") ?? "").Split(',');
            if (partes.Length == 2 &&
                double.TryParse(partes[0].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var latitude) &&
                double.TryParse(partes[1].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var longitude))
                return new Location(latitude, longitude);
            return null;
        }
    }

    public class FileResult
    {
        public FileResult(string fullPath)
        {
            FullPath = fullPath;
        }

        public string FullPath { get; }
        public string FileName => Path.GetFileName(FullPath);

        public Task<Stream> OpenReadAsync() => Task.FromResult<Stream>(File.OpenRead(FullPath));
    }

    public static class MediaPicker
    {
        /// <summary>
        /// No camera is opened here: this gives the same QUABELIO_FOTO file as PickPhotoAsync, or
        /// null when that is unset. Xamarin.Essentials shows the device camera instead.
        /// </summary>
        public static Task<FileResult> CapturePhotoAsync() => PickPhotoAsync();

        public static Task<FileResult> PickPhotoAsync()
        {
            var caminho = Environment.GetEnvironmentVariable("QUABELIO_FOTO");
            return Task.FromResult(string.IsNullOrEmpty(caminho) ? null : new FileResult(caminho));
        }
    }

    public static class FileSystem
    {
        /// <summary>
        /// This is a fixed QuabeLio-cache folder under the system temp path, created on each read,
        /// not the app's own cache directory that Xamarin.Essentials returns.
        /// </summary>
        public static string CacheDirectory => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "QuabeLio-cache")).FullName;
    }

    public static class Preferences
    {
        static readonly Arquivo Arquivo = new Arquivo("preferencias.txt");

        public static string Get(string key, string defaultValue) => Arquivo.Ler(key) ?? defaultValue;

        public static void Set(string key, string value) => Arquivo.Gravar(key, value);
    }

    public static class SecureStorage
    {
        /// <summary>
        /// Values go as plain key=value lines in cofre.txt, beside the preferences file.
        /// Xamarin.Essentials instead keeps them in the iOS Keychain or in an Android
        /// KeyStore-encrypted store.
        /// </summary>
        static readonly Arquivo Arquivo = new Arquivo("cofre.txt");

        public static Task<string> GetAsync(string key) => Task.FromResult(Arquivo.Ler(key));

        public static Task SetAsync(string key, string value)
        {
            Arquivo.Gravar(key, value);
            return Task.CompletedTask;
        }
    }

    // Keeps key=value lines in one file of the data folder.
    sealed class Arquivo
    {
        readonly string nome;

        public Arquivo(string nome)
        {
            this.nome = nome;
        }

        string Caminho
        {
            get
            {
                var pasta = Environment.GetEnvironmentVariable("QUABELIO_DADOS");
                if (string.IsNullOrEmpty(pasta))
                    pasta = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "QuabeLio");
                return Path.Combine(Directory.CreateDirectory(pasta).FullName, nome);
            }
        }

        Dictionary<string, string> Todos()
        {
            var caminho = Caminho;
            return !File.Exists(caminho)
                ? new Dictionary<string, string>()
                : File.ReadAllLines(caminho).Select(l => l.Split(new[] { '=' }, 2)).Where(p => p.Length == 2).ToDictionary(p => p[0], p => p[1]);
        }

        public string Ler(string chave)
        {
            lock (this)
                return Todos().TryGetValue(chave, out var valor) ? valor : null;
        }

        public void Gravar(string chave, string valor)
        {
            lock (this)
            {
                var todos = Todos();
                todos[chave] = valor;
                File.WriteAllLines(Caminho, todos.Select(p => p.Key + "=" + p.Value));
            }
        }
    }

    public enum BrowserLaunchMode
    {
        SystemPreferred,
        External
    }

    // A phone opens these addresses in its browser or in the app that handles them; here they are printed.
    public static class Browser
    {
        public static Task OpenAsync(Uri uri, BrowserLaunchMode launchMode)
        {
            Console.WriteLine($"[navegador] {uri}");
            return Task.CompletedTask;
        }
    }

    public static class Launcher
    {
        public static Task OpenAsync(string uri)
        {
            Console.WriteLine($"[abrir] {uri}");
            return Task.CompletedTask;
        }
    }
}
