using System;
using System.IO;
using Cyvanix.AppSteroid;
using Cyvanix.AppSteroid.Util;
using UnityEngine;
using Xunit;

namespace AppSteroid.Tests
{
    public class TextureTests
    {
        readonly ResourceManager manager = ResourceManager.Instance;

        /// <summary>A file:// URL of a new PNG image of that size.</summary>
        static string Png(int size)
        {
            // A GUID file name gives each image its own URL and therefore its own cache entry.
            string path = Path.Combine(Host.Folder, "images", Guid.NewGuid().ToString("N") + ".png");
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // EncodeToPNG of an unloaded Texture2D writes a transparent PNG whose header carries
            // the size, so a loaded copy reports that width and height.
            File.WriteAllBytes(path, new Texture2D(size, size).EncodeToPNG());
            return "file://" + path;
        }

        Texture2D Load(string url)
        {
            return Host.Wait<Texture2D>(done => manager.TextureFromCacheOrDownloadOrMemory(url, true, done));
        }

        [Fact]
        public void LoadTextureFromResource_LoadsEachPathOnce()
        {
            // Resources.folder is static and is pointed at the test folder; "icons/star" then
            // matches icons/star.png.
            Resources.folder = Path.Combine(Host.Folder, "Resources");
            Directory.CreateDirectory(Path.Combine(Resources.folder, "icons"));
            File.WriteAllBytes(Path.Combine(Resources.folder, "icons", "star.png"), new Texture2D(8, 4).EncodeToPNG());
            Texture2D star = manager.LoadTextureFromResource("icons/star", true);
            Assert.Equal((8, 4), (star.width, star.height));
            // The second load returns the same object whatever flag it passes.
            Assert.Same(star, manager.LoadTextureFromResource("icons/star", false));
            Assert.Null(manager.LoadTextureFromResource("icons/missing", true));
        }

        [Fact]
        public void TextureFromCacheOrDownloadOrMemory_DownloadsThenServesMemoryThenTheDiskCache()
        {
            string url = Png(8);
            Texture2D texture = Load(url);
            Assert.Equal(8, texture.width);
            Assert.True(File.Exists(ResourceManager.CachePathFromUrl(url)));
            Assert.Same(texture, Load(url));

            // After Release and the deletion of the source file, only the disk cache can supply
            // the image: a new object with the same width.
            manager.Release();
            File.Delete(new Uri(url).LocalPath);
            Texture2D cached = Load(url);
            Assert.NotSame(texture, cached);
            Assert.Equal(8, cached.width);
        }

        [Fact]
        public void TextureFromCacheOrDownloadOrMemory_EveryOverloadLoads()
        {
            // Adapts the two-value callback to Wait, handing on null when canLoadUrl is false so
            // that a failure shows up as a missing texture.
            ResourceManager.TextureLoadedCallback Loaded(Action<Texture2D> done)
            {
                return (texture, canLoadUrl) => done(canLoadUrl ? texture : null);
            }
            // Each of the five overloads loads its own new 2x2 image and must deliver a texture of
            // height 2.
            Texture2D[] textures =
            {
                Host.Wait<Texture2D>(done => manager.TextureFromCacheOrDownloadOrMemory(Png(2), false, Loaded(done))),
                Host.Wait<Texture2D>(done => manager.TextureFromCacheOrDownloadOrMemory(Png(2), true, false, true, done)),
                Host.Wait<Texture2D>(done => manager.TextureFromCacheOrDownloadOrMemory(Png(2), true, true, false, Loaded(done))),
                Host.Wait<Texture2D>(done => manager.TextureFromCacheOrDownloadOrMemory(Png(2), true, 1, 1, false, true, done)),
                Host.Wait<Texture2D>(done => manager.TextureFromCacheOrDownloadOrMemory(Png(2), true, 1, 1, false, true, Loaded(done))),
            };
            Assert.All(textures, texture => Assert.Equal(2, texture.height));
        }

        [Fact]
        public void OnADevice_TheWidthAndHeightOverloadLoadsAShrinkedCopyOnAndroidOnly()
        {
            string url = Png(32);
            // On Android the width and height overload goes through ImageHelper.shrinkImage, whose
            // OnAndroidShrinkDone message is delivered while Host.Wait runs frames.
            Application.platform = RuntimePlatform.Android;
            try
            {
                Texture2D texture = Host.Wait<Texture2D>(done => manager.TextureFromCacheOrDownloadOrMemory(url, true, 16, 16, false, true, done));
                Assert.NotNull(texture);
                // The shrunk file is named by the URL's hash without its extension plus
                // "_r_16x16.png".
                string shrinked = Path.GetFileNameWithoutExtension(FASUtility.UrlToHash(url)) + "_r_16x16.png";
                Assert.True(ImageCache.IsExist(shrinked));
                Assert.Same(texture, Host.Wait<Texture2D>(done => manager.TextureFromCacheOrDownloadOrMemory(url, true, 16, 16, false, true, done)));
                Assert.True(texture.isReadable);

                Application.platform = RuntimePlatform.IPhonePlayer;
                // On iPhone the same request is expected to return the full 32-pixel image
                // unshrunk.
                Assert.Equal(32, Host.Wait<Texture2D>(done => manager.TextureFromCacheOrDownloadOrMemory(Png(32), true, 16, 16, false, true, done)).width);
            }
            finally
            {
                // The platform is static, so it is restored to the editor for the tests that
                // follow.
                Application.platform = RuntimePlatform.WindowsEditor;
            }
        }

        [Fact]
        public void FailedDownloads_GiveNullAndFalse()
        {
            // There are two kinds of failure: a file that does not exist, and an empty file that
            // is not a PNG.
            string missing = "file://" + Path.Combine(Host.Folder, "missing.png"), empty = Path.Combine(Host.Folder, "empty.png");
            File.WriteAllBytes(empty, new byte[0]);
            foreach (string url in new[] { missing, "file://" + empty })
            {
                bool? canLoadUrl = null;
                Assert.Null(Host.Wait<Texture2D>(done => manager.TextureFromCacheOrDownloadOrMemory(url, true, (texture, canLoad) => { canLoadUrl = canLoad; done(texture); })));
                // canLoadUrl is expected to stay true even though no texture came back.
                Assert.True(canLoadUrl);
            }
            Assert.False(Host.Wait<bool>(done => manager.DownloadTextureToCache(missing, done)));
        }

        [Fact]
        public void DownloadTextureToCache_SavesTheImage()
        {
            string url = Png(4);
            Assert.True(Host.Wait<bool>(done => manager.DownloadTextureToCache(url, done)));
            Assert.True(ImageCache.IsExist(FASUtility.UrlToHash(url)));
            // With the source deleted, the second call is still expected to report true, served
            // from the cached copy.
            File.Delete(new Uri(url).LocalPath);
            Assert.True(Host.Wait<bool>(done => manager.DownloadTextureToCache(url, done)));
        }

        [Fact]
        public void ReleaseTexture_DropsATextureOnceNoOneHoldsIt_ReleaseDropsAll()
        {
            string url = Png(4), other = Png(4);
            Texture2D texture = Load(url);
            // Two loads make two holders: one release leaves one, and the reload at the next step
            // makes two again, so two more releases are needed before the texture is dropped.
            Load(url);
            Texture2D kept = Load(other);
            manager.ReleaseTexture(url);
            Assert.Same(texture, Load(url));
            manager.ReleaseTexture(url);
            manager.ReleaseTexture(url);
            Assert.NotSame(texture, Load(url));
            Assert.Same(kept, Load(other));
            manager.Release();
            // Release drops even textures that are still held.
            Assert.NotSame(kept, Load(other));
        }

        [Fact]
        public void MemoryWarning_ReleasesTheOldestTextures_WhenRaisedOrPastTheMaximum()
        {
            // Frames run for just over two seconds, here and before the warning, so that any
            // Invoke or WaitForSeconds due by then has run.
            Host.RunFor(2.1);
            manager.Release();
            // The limit is static and is restored to 300 MB afterwards.
            ResourceManager.SetTextureMaximumMemSizeMB(2);
            try
            {
                string a = Png(512), b = Png(512), c = Png(512), held = Png(4);
                // Loaded with false, this texture is expected to survive every eviction below.
                Texture2D textureHeld = Host.Wait<Texture2D>(done => manager.TextureFromCacheOrDownloadOrMemory(held, false, done));
                Load(a);
                manager.ReleaseTexture(a);
                Texture2D textureB = Load(b);
                Load(c);
                // After a was released, loading c must push out a rather than b.
                Assert.Same(textureB, Load(b));
                Texture2D textureA = Load(a);
                // Loading a again must push out b, the oldest texture still in memory.
                Assert.NotSame(textureB, Load(b));
                Assert.Same(textureA, Load(a));
                Assert.Same(textureHeld, Load(held));

                Host.RunFor(2.1);
                // A memory warning is expected to drop a, even though a was loaded most recently.
                MemoryWarningReciever.ReceiveMemoryWarning();
                Assert.NotSame(textureA, Load(a));
            }
            finally
            {
                ResourceManager.SetTextureMaximumMemSizeMB(300);
            }
        }
    }
}
