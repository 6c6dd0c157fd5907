namespace Cyvanix.AppSteroid {
	/// <summary>
	/// The SDK's settings, set by the game as in the inspector before FAS starts.
	/// </summary>
	public class FASConfig {
		/// <summary>What is logged: this level and the ones above it.</summary>
		public enum LogLevels {
			Debug,
			Warning,
			Error,
		}

		public static readonly FASConfig Instance = new FASConfig ();

		public string appId = string.Empty;
		public string environment = "development";
		public LogLevels logLevel = LogLevels.Error;
		/// <summary>The backend server's base URL; the stand-in in stubs/Server listens on 127.0.0.1.</summary>
		public string serverUrl = "http://127.0.0.1:5080/";
	}
}
