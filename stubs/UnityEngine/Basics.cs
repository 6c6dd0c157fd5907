// Stand-in for the Unity engine (not Unity's code): logging, math, the application's platform
// and data folder, and the game's Resources folder, with only the members that the project calls.
using System;
using System.IO;

namespace UnityEngine
{
    public enum RuntimePlatform { OSXEditor = 0, WindowsEditor = 7, IPhonePlayer = 8, Android = 11 }

    public static class Application
    {
        /// <summary>An editor platform unless a host or test sets another.</summary>
        public static RuntimePlatform platform = RuntimePlatform.WindowsEditor;

        static string dataPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "UnityStandIn");

        /// <summary>A writable folder that lasts across runs; a host or test may point it elsewhere.</summary>
        public static string persistentDataPath
        {
            get { Directory.CreateDirectory(dataPath); return dataPath; }
            set { dataPath = value; }
        }
    }

    public static class Debug
    {
        public static void Log(object message) { Console.WriteLine(message); }
        public static void LogWarning(object message) { Console.WriteLine("Warning: " + message); }
        public static void LogError(object message) { Console.Error.WriteLine("Error: " + message); }
        public static void LogException(Exception exception) { Console.Error.WriteLine(exception); }
    }

    public static class Mathf
    {
        public static int CeilToInt(float f) { return (int)Math.Ceiling(f); }
        public static int Max(int a, int b) { return Math.Max(a, b); }
        public static int Min(int a, int b) { return Math.Min(a, b); }
    }

    public static class Resources
    {
        /// <summary>The game's Resources folder: a path such as "icons/star" names a file icons/star.* in it.</summary>
        public static string folder = Path.Combine(AppContext.BaseDirectory, "Resources");

        public static Object Load(string path, Type systemTypeInstance)
        {
            string directory = Path.Combine(folder, Path.GetDirectoryName(path));
            if (systemTypeInstance != typeof(Texture2D) || !Directory.Exists(directory)) return null;
            foreach (string file in Directory.GetFiles(directory, Path.GetFileName(path) + ".*"))
            {
                Texture2D texture = new Texture2D(2, 2);
                if (texture.LoadImage(File.ReadAllBytes(file))) return texture;
            }
            return null;
        }

        public static void UnloadUnusedAssets() { }
    }
}
