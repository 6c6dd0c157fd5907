// Stand-in for Unity's Android bridge (AndroidJavaClass) and for the device side of the SDK's
// Java plug-in com.cyvanix.sdk.unity.ImageHelper: not their code. A Java class is looked up as
// the C# class of the same full name. The plug-in stand-in copies the image instead of shrinking
// it (no pixels are decoded here), then messages the GameObject as UnitySendMessage would.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;

namespace UnityEngine
{
    public class AndroidJavaClass : IDisposable
    {
        readonly Type type;

        public AndroidJavaClass(string className)
        {
            type = AppDomain.CurrentDomain.GetAssemblies().Select(assembly => assembly.GetType(className)).First(found => found != null);
        }

        public void CallStatic(string methodName, params object[] args)
        {
            type.GetMethod(methodName).Invoke(null, args);
        }

        public void Dispose() { }
    }
}

namespace com.cyvanix.sdk.unity
{
    public static class ImageHelper
    {
        public static void shrinkImage(string sourcePath, string shrinkedPath, string gameObjectName, int width, int height)
        {
            Task.Run(() =>
            {
                File.Copy(sourcePath, shrinkedPath, true);
                PlayerLoop.messages.Enqueue(new KeyValuePair<string, string[]>(gameObjectName, new[] { "OnAndroidShrinkDone", shrinkedPath }));
            });
        }
    }
}
