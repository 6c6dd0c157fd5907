using UnityEngine;
using UnityEngine.Experimental.Networking;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System;
using System.Linq;
using System.Threading;

namespace Cyvanix.AppSteroid.Util {
	public class ResourceManager : MonoBehaviour {
		public static int currentThreadCount = 0;
		private static readonly int maxThreadCount = 2;
		private static int textureTotalMemSizeKB;
		private static int textureMaxMemSizeMB = 300;
		public static bool IsQuitting = false;

		private static ResourceManager instance;
		public static ResourceManager Instance{
			get{
				return Create ();
			}
		}

		public delegate void TextureLoadedCallback(Texture2D texture, bool canLoadUrl);

		/** 通常のテクスチャ */
		private Dictionary<string, TextureDetails> textures = new Dictionary<string, TextureDetails> ();
		/** Resources内にあるテクスチャ */
		private Dictionary<string, TextureDetails> resourceTextures = new Dictionary<string, TextureDetails> ();
		/** マスク適用したテクスチャを保持 */
		private Dictionary<string, TextureDetails> maskedTextures = new Dictionary<string, TextureDetails> ();

		private List<string> loadingTextureUrls = new List<string> ();

		private List<string> shrinkingList = new List<string>();

		private int currentDownloadingCount = 0;
		private int maxDownloadingCount = 5;
		private List<string> downloadingList = new List<string> ();

		private object lockTextureDetail = new object ();

		public static ResourceManager Create()
		{
			if (IsQuitting)
			{
				return null;
			}

			if (instance != null)
			{
				return instance;
			}

			GameObject go = new GameObject("ResourceManager");
			instance = go.AddComponent<ResourceManager>();
			return instance;
		}

		private void Awake()
		{
			gameObject.hideFlags = HideFlags.HideAndDontSave;
		}

		private void OnEnable()
		{
			MemoryWarningReciever.OnReceiveMemoryWarning += OnReceiveMemoryWarning;
		}

		private void OnDisable()
		{
			MemoryWarningReciever.OnReceiveMemoryWarning -= OnReceiveMemoryWarning;
		}

		private void OnDestroy()
		{
			Release();
		}

		private void OnReceiveMemoryWarning()
		{
			if (FASConfig.Instance.logLevel <= FASConfig.LogLevels.Warning) {
				Debug.LogWarning ("OnReceiveMemoryWarning of texture");
			}
			if (!memoryWarningProcessed) {
				ReleaseOldTextures ();
			}
			Resources.UnloadUnusedAssets();
			System.GC.Collect();
		}

		public Texture2D LoadTextureFromResource(string path, bool autoRelease)
		{
			TextureDetails textureDetail;
			if (this.resourceTextures.ContainsKey(path))
			{
				textureDetail = this.resourceTextures[path];
				textureDetail.referenceCount++;
				textureDetail.lastAccessAt = System.DateTime.Now;
				return textureDetail.texture;
			}

			textureDetail = new TextureDetails();
			textureDetail.texture = Resources.Load(path, typeof(Texture2D)) as Texture2D;
			textureDetail.autoRelease = autoRelease;
			textureDetail.referenceCount++;

			textureDetail.lastAccessAt = System.DateTime.Now;
			textureDetail.memSizeKB = CalculateTextureSizeBytes(textureDetail.texture) / 1024;
			ResourceManager.textureTotalMemSizeKB += textureDetail.memSizeKB;
			this.resourceTextures.Add(path, textureDetail);
			return textureDetail.texture;
		}

		public void TextureFromCacheOrDownloadOrMemory(string url, bool autoRelease, System.Action<Texture2D> callback) {
			TextureFromCacheOrDownloadOrMemory (url, autoRelease, delegate(Texture2D tex, bool b) {
				callback(tex);
			});
		}

		public void TextureFromCacheOrDownloadOrMemory (string url, bool autoRelease, TextureLoadedCallback callback) {
			StartCoroutine (LoadTextureCoroutine(url, autoRelease, false, true, callback));
		}

		public void TextureFromCacheOrDownloadOrMemory(string url, bool autoRelease, bool mipmap, bool readable, System.Action<Texture2D> callback) {
			TextureFromCacheOrDownloadOrMemory (url, autoRelease, mipmap, readable, delegate(Texture2D tex, bool b) {
				callback(tex);
			});
		}
		public void TextureFromCacheOrDownloadOrMemory (string url, bool autoRelease, bool mipmap, bool readable, TextureLoadedCallback callback) {
			StartCoroutine (LoadTextureCoroutine(url, autoRelease, mipmap, readable, callback));
		}

		public void TextureFromCacheOrDownloadOrMemory(string url, bool autoRelease, int width, int height, bool mipmap, bool readable, System.Action<Texture2D> callback) {
			TextureFromCacheOrDownloadOrMemory (url, autoRelease, width, height, mipmap, readable, delegate(Texture2D tex, bool b) {
				callback(tex);
			});
		}

		public void TextureFromCacheOrDownloadOrMemory(string url, bool autoRelease, int width, int height, bool mipmap, bool readable, TextureLoadedCallback callback) {
			if (Application.platform != RuntimePlatform.Android) {
				StartCoroutine (LoadTextureCoroutine(url, autoRelease, mipmap, readable, callback));
			} else {
				StartCoroutine(LoadShrinkedTexture(url, autoRelease, width, height, mipmap, readable, callback));
			}
		}

		public static string CachePathFromUrl(string url) {
			return ImageCache.CreateCachePath (FASUtility.UrlToHash (url));
		}

		private IEnumerator LoadShrinkedTexture(string url, bool autoRelease, int width, int height, bool mipmap, bool readable, TextureLoadedCallback callback) {

			string shrinkedFileName = Path.GetFileNameWithoutExtension (FASUtility.UrlToHash (url)) + "_r_" + width.ToString () + "x" + height.ToString () + Path.GetExtension (url);

			string shrinkedFilePath = ImageCache.CreateCachePath (shrinkedFileName);

			while (loadingTextureUrls.Contains (shrinkedFilePath)) {
				yield return 1;
			}

			yield return 1;

			if(textures.ContainsKey(shrinkedFilePath)) {

				TextureDetails textureDetail = textures [shrinkedFilePath];
				textureDetail.referenceCount++;
				textureDetail.lastAccessAt = System.DateTime.Now;
				callback (textureDetail.texture, true);
				yield break;

			}

			loadingTextureUrls.Add (shrinkedFilePath);

			while (currentThreadCount >= maxThreadCount) {
				yield return 1;
			}
			currentThreadCount++;

			if (File.Exists (shrinkedFilePath)) {

				byte[] fileData = null;
				bool isLoad = true;

				new Thread (delegate() {
					fileData = File.ReadAllBytes(shrinkedFilePath);
					isLoad = false;
				}).Start ();

				while(isLoad) {
					yield return 1;
				}

				Texture2D texture = new Texture2D (4, 4);
				texture.Apply (mipmap, !readable);
				if (!texture.LoadImage (fileData)) {
					if (FASConfig.Instance.logLevel <= FASConfig.LogLevels.Error) {
						Debug.LogError ("texture.LoadImage Error");
					}
					File.Delete (shrinkedFilePath);

					StartCoroutine(LoadShrinkedTexture(url, autoRelease, width, height, mipmap, readable, callback));
					currentThreadCount--;
					loadingTextureUrls.Remove (shrinkedFilePath);
					yield return new WaitForSeconds(0.5f);
					yield break;
				}

				TextureDetails textureDetail = SetTextureDetails(texture, shrinkedFilePath, autoRelease);
				callback (textureDetail.texture, true);
				Resources.UnloadUnusedAssets ();
				loadingTextureUrls.Remove (shrinkedFilePath);

			} else {

				if (!ImageCache.IsExist (FASUtility.UrlToHash (url))) {

					UnityWebRequest www = UnityWebRequest.Get (url);

					yield return www.Send ();

					if (www.isError) {
						currentThreadCount--;
						loadingTextureUrls.Remove (shrinkedFilePath);
						if (FASConfig.Instance.logLevel <= FASConfig.LogLevels.Error) {
							Debug.LogError ("###### www.error : " + www.error);
						}
						if (www.error.IndexOf ("An SSL error") >= 0) {
							www.Dispose ();
							callback (null, false);
							yield break;
						}
						www.Dispose ();
						yield return new WaitForSeconds(0.5f);
						StartCoroutine(LoadShrinkedTexture(url, autoRelease, width, height, mipmap, readable, callback));
						yield break;
					}

					bool isSaving = true;
					bool saveFailed = false;
					string saveFilePath = ImageCache.CreateCachePath(FASUtility.UrlToHash(url));
					byte[] downloadedData = www.downloadHandler.data;
					Thread thread = new Thread(delegate(){
						try{
							File.WriteAllBytes(saveFilePath, downloadedData);
						}catch{
							saveFailed = true;
							if (FASConfig.Instance.logLevel <= FASConfig.LogLevels.Error) {
								Debug.LogError ("Chache saving error:" + saveFilePath);
							}
							Thread.Sleep(500);
						}finally{
							isSaving = false;
						}
					});
					thread.Start();

					while(isSaving) {
						yield return 1;
					}

					www.Dispose ();
					www = null;

					Resources.UnloadUnusedAssets();

					if (saveFailed) {
						currentThreadCount--;
						callback (null, true);
						loadingTextureUrls.Remove (shrinkedFilePath);
						yield break;
					}
				}

				string tempLoadPath = ImageCache.CreateCachePath(FASUtility.UrlToHash(url));

				bool isShrink = true;
				#if UNITY_ANDROID
				if(Application.platform == RuntimePlatform.Android) {
					AndroidJavaClass ajc = new AndroidJavaClass("com.cyvanix.sdk.unity.ImageHelper");

					ajc.CallStatic("shrinkImage", tempLoadPath, shrinkedFilePath, gameObject.name, width, height);

					ajc.Dispose();
					shrinkingList.Add(shrinkedFilePath);
					while(shrinkingList.Contains(shrinkedFilePath)) {
						yield return 1;
					}
					isShrink = false;
				}
				#endif

				while(isShrink) {
					yield return 1;
				}


				FileStream fileStream;

				bool isLocking = true;


				while (isLocking) {

					fileStream = null;

					try {
						
						fileStream = new FileStream (shrinkedFilePath, FileMode.Open, FileAccess.Read);
						isLocking = false;
					} catch {
						if (FASConfig.Instance.logLevel <= FASConfig.LogLevels.Error) {
							Debug.LogError ("File in use... exception.");
						}
					} finally {
						if(fileStream != null) {
							fileStream.Close();
						}
					}

					yield return 1;
				}

				byte[] fileData = null;
				bool isLoad = true;

				new Thread (delegate() {
					fileData = File.ReadAllBytes(shrinkedFilePath);
					isLoad = false;
				}).Start ();

				while(isLoad) {
					yield return 1;
				}

				Texture2D texture = new Texture2D (4, 4);
				texture.Apply (mipmap, !readable);
				if (!texture.LoadImage (fileData)) {
					Debug.LogError ("texture.LoadImage Error");
					File.Delete (shrinkedFilePath);
					currentThreadCount--;
					loadingTextureUrls.Remove (shrinkedFilePath);
					yield return new WaitForSeconds(0.5f);
					StartCoroutine(LoadShrinkedTexture(url, autoRelease, width, height, mipmap, readable, callback));
					yield break;
				}

				TextureDetails textureDetail = SetTextureDetails(texture, shrinkedFilePath, autoRelease);
				callback(textureDetail.texture, true);
				Resources.UnloadUnusedAssets ();

				loadingTextureUrls.Remove (shrinkedFilePath);
			}
			currentThreadCount--;
		}

		public void OnAndroidShrinkDone(string filePath) {
			if(shrinkingList.Contains(filePath)) {
				shrinkingList.Remove(filePath);
			}
		}

		public void DownloadTextureToCache(string url, System.Action<bool> callback) {
			StartCoroutine(DownloadTextureToCacheCoroutine(url, callback));
		}

		private IEnumerator DownloadTextureToCacheCoroutine(string url, System.Action<bool> callback) {

			while(downloadingList.Contains(url)) {
				yield return new WaitForSeconds(1.0f);
			}

			string fileName = FASUtility.UrlToHash (url);
			if (ImageCache.IsExist (fileName)) {
				callback (true);
				yield break;
			}

			downloadingList.Add (url);

			while (currentDownloadingCount > maxDownloadingCount) {
				yield return 1;
			}

			currentDownloadingCount++;

			WWW www = new WWW (url);
			yield return www;

			if (string.IsNullOrEmpty (www.error) && www.bytes.Length > 0) {
				ImageCache.Save (fileName, www.bytes);
				callback (true);
			} else {
				callback (false);
			}
			www.Dispose ();

			currentDownloadingCount--;
			downloadingList.Remove (url);
		}

		private IEnumerator LoadTextureCoroutine(string url, bool autoRelease, bool mipmap, bool readable, TextureLoadedCallback callback) {

			while(loadingTextureUrls.Contains(url)) {
				yield return 1;
			}

			if(textures.ContainsKey(url)) {

				TextureDetails textureDetail = textures [url];
				textureDetail.referenceCount++;
				textureDetail.lastAccessAt = System.DateTime.Now;
				callback (textureDetail.texture, true);
				yield break;

			}

			loadingTextureUrls.Add (url);


			string fileName = FASUtility.UrlToHash (url);
			bool isDownload = false;
			if (ImageCache.IsExist (fileName)) {
				Texture2D texture = new Texture2D (4, 4);
				texture.Apply (mipmap, !readable);

				string loadPath = ImageCache.GetFullPath(fileName);

				byte[] data = null;
				bool loaded = false;
				new Thread (delegate() {
					data = File.ReadAllBytes(loadPath);
					loaded = true;
				}).Start ();
				while (!loaded) {
					yield return 1;
				}

				texture.LoadImage (data);


				TextureDetails textureDetail = SetTextureDetails(texture, url, autoRelease);
				callback (textureDetail.texture, true);
				loadingTextureUrls.Remove (url);
				yield break;
			}else{
				isDownload = true;
			}

			WWW www = new WWW (url);
			yield return www;

			if (string.IsNullOrEmpty (www.error) && www.bytes.Length > 0) {
				Texture2D texture = new Texture2D (4, 4);
				texture.Apply (mipmap, !readable);
				www.LoadImageIntoTexture (texture);

				if (isDownload) {
					ImageCache.Save (fileName, www.bytes);
				}

				TextureDetails textureDetail = SetTextureDetails(texture, url, autoRelease);
				callback (textureDetail.texture, true);

			} else {
				if (www.error != null && www.error.IndexOf ("An SSL error") >= 0) {
					callback (null, false);
				} else {
					callback (null, true);
				}
			}

			www.Dispose ();
			loadingTextureUrls.Remove (url);

		}

		private TextureDetails SetTextureDetails(Texture2D texture, string url, bool autoRelease) {

			lock (lockTextureDetail) {

				if (textures.ContainsKey (url)) {

					TextureDetails textureDetail = textures [url];
					UnityEngine.Object.Destroy (texture);
					textureDetail.referenceCount++;
					textureDetail.lastAccessAt = System.DateTime.Now;
					return textureDetail;

				} else {
					TextureDetails textureDetail = new TextureDetails ();
					textureDetail.texture = texture;
					textureDetail.autoRelease = autoRelease;
					textureDetail.referenceCount++;
					textureDetail.lastAccessAt = System.DateTime.Now;
					textureDetail.memSizeKB = CalculateTextureSizeBytes (textureDetail.texture) / 1024;
					ResourceManager.textureTotalMemSizeKB += textureDetail.memSizeKB;

					if ((ResourceManager.textureTotalMemSizeKB / 1024) > textureMaxMemSizeMB) {
						OnReceiveMemoryWarning ();
						System.GC.Collect ();
						Resources.UnloadUnusedAssets ();
					}

					textures.Add (url, textureDetail);

					return textureDetail;
				}

			}
		}
			

		private int CalculateTextureSizeBytes(Texture tTexture)
		{
			if (tTexture == null)
			{
				return 0;
			}

			int tWidth = tTexture.width;
			int tHeight = tTexture.height;
			if (tTexture is Texture2D)
			{
				Texture2D tTexture2D = tTexture as Texture2D;
				var bitsPerPixel = 32;
				var mipMapCount = tTexture2D.mipmapCount;
				var mipLevel = 1;
				var tSize = 0;
				while (mipLevel <= mipMapCount)
				{
					tSize += tWidth * tHeight * bitsPerPixel / 8;
					tWidth = tWidth / 2;
					tHeight = tHeight / 2;
					mipLevel++;
				}
				return tSize;
			}

			if (tTexture is Cubemap)
			{
				var bitsPerPixel = 32;
				return tWidth * tHeight * 6 * bitsPerPixel / 8;
			}

			return 0;
		}
			

		private void ReleaseOldTextures()
		{
			var sortedList = textures.ToList();
			sortedList.Sort ((KeyValuePair<string, TextureDetails> a, KeyValuePair<string, TextureDetails> b) => {
				return DateTime.Compare(a.Value.lastAccessAt, b.Value.lastAccessAt);
			}
			);

			for (var i = 0; i < Mathf.Min (sortedList.Count, 25); i++) {
				try {
					if (textures.Count == 0) {
						break;
					}

					TextureDetails textureDetails = textures [sortedList [i].Key];
					// Only textures loaded with autoRelease are released here; the others stay until ReleaseTexture.
					if (!textureDetails.autoRelease) {
						continue;
					}

					ResourceManager.textureTotalMemSizeKB = ResourceManager.textureTotalMemSizeKB - sortedList [i].Value.memSizeKB;
					if (FASConfig.Instance.logLevel <= FASConfig.LogLevels.Debug) {
						Debug.Log ("ReleaseOldTextures (" + textureDetails.texture.width + ", " + textureDetails.texture.height + ") size = " + ResourceManager.textureTotalMemSizeKB);
					}
					Destroy (textureDetails.texture);
					textureDetails.texture = null;
				} catch {
				}
			}

			var removeKeys = textures.Where (pair => pair.Value.texture == null).Select (pair => pair.Key).ToList ();
			foreach (string key in removeKeys) {
				textures.Remove (key);
			}
			memoryWarningProcessed = true;
			Invoke ("DownMemoryWarnigFlg", 2.0f);
		}

		private bool memoryWarningProcessed = false;
		private void DownMemoryWarnigFlg() {
			memoryWarningProcessed = false;
		}

		public static void SetTextureMaximumMemSizeMB(int size) {
			ResourceManager.textureMaxMemSizeMB = size;
		}

		public void ReleaseTexture(string url)
		{
			if(string.IsNullOrEmpty(url)) {
				return;
			}
			lock (lockTextureDetail) {
				if (this.textures.ContainsKey(url))
				{
					TextureDetails textureDetail = this.textures[url];
					textureDetail.referenceCount--;
					if (textureDetail.referenceCount < 1)
					{
						ResourceManager.textureTotalMemSizeKB -= textureDetail.memSizeKB;
						UnityEngine.Object.Destroy(textureDetail.texture);
						this.textures.Remove(url);
					}
				}
			}
			if(this.maskedTextures.ContainsKey(url)) {
				TextureDetails textureDetail = this.maskedTextures[url];
				textureDetail.referenceCount--;
				if (textureDetail.referenceCount < 1)
				{
					UnityEngine.Object.Destroy(textureDetail.texture);
					this.maskedTextures.Remove(url);
				}
			}
		}

		public void Release()
		{
			foreach(var item in textures)
			{
				UnityEngine.Object.Destroy(item.Value.texture);
			}
			this.textures.Clear();
			loadingTextureUrls.Clear ();
			ResourceManager.textureTotalMemSizeKB = 0;
		}

		private void OnApplicationQuit()
		{
			IsQuitting = true;
		}

	}
}
