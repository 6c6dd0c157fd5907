// Stand-in for the Unity engine (not Unity's code): WWW and UnityWebRequest, with only the
// members that the project calls. Both download http:// and file:// URLs off the main thread.
using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;

namespace UnityEngine
{
    public class WWW : AsyncOperation, IDisposable
    {
        static readonly HttpClient http = new HttpClient();

        public string error { get; private set; }
        public byte[] bytes { get; private set; } = new byte[0];

        public WWW(string url)
        {
            Task.Run(() =>
            {
                try { bytes = Download(url); }
                catch (Exception e) { error = e.Message; }
                isDone = true;
            });
        }

        static byte[] Download(string url)
        {
            Uri uri = new Uri(url);
            return uri.IsFile ? File.ReadAllBytes(uri.LocalPath) : http.GetByteArrayAsync(uri).GetAwaiter().GetResult();
        }

        public void LoadImageIntoTexture(Texture2D texture) { texture.LoadImage(bytes); }

        public void Dispose() { }
    }
}

namespace UnityEngine.Experimental.Networking
{
    /// <summary>Sends through a WWW, the stand-in's one download.</summary>
    public class UnityWebRequest : IDisposable
    {
        string url;
        WWW www;

        public string error { get { return www.error; } }
        public bool isError { get { return error != null; } }
        public DownloadHandler downloadHandler { get { return new DownloadHandler { data = www.bytes }; } }

        public static UnityWebRequest Get(string uri) { return new UnityWebRequest { url = uri }; }

        public AsyncOperation Send()
        {
            www = new WWW(url);
            return www;
        }

        public void Dispose() { }
    }

    public class DownloadHandler
    {
        public byte[] data { get; internal set; }
    }
}
