using System;
using UnityEngine;

namespace Cyvanix.AppSteroid.Util {
	/// <summary>
	/// A texture that ResourceManager holds, with how many hold it and when it was last asked for.
	/// </summary>
	public class TextureDetails {
		public Texture2D texture;
		public bool autoRelease;
		public int referenceCount;
		public DateTime lastAccessAt;
		public int memSizeKB;
	}
}
