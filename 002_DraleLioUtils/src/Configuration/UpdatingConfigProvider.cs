using System;
using System.Linq;
using System.Collections.Generic;
using System.IO;

namespace DraleLio.Utils.Configuration {

  public class UpdateDownloadResult {
    public bool UpdateAvailable { get; set; } = false;
    public string TopTempDir { get; set; } = null;
    public string TempVersionedDir { get; set; } = null;
    public string CappCentralConfigPath { get; set; } = null;
    public CappCentralClientConfig CappCentralConfig { get; set; } = null;
    public string[] LogMessages { get; set; } = null;
    public Exception FailureException { get; set; } = null;
  }

  public class CappCentralClientConfig {
    public CappCentralEndpoint[] endpoints { get; set; }
    public string configKey { get; set; }
    public string configId { get; set; }
    public string appId { get; set; }
    public Dictionary<string,string> resourceIds { get; set; }
  }

  public class CappCentralEndpoint {
    public string host { get; set; }
    public int port { get; set; }
    public bool discovered { get; set; } = false;
  }

  public class GoodEndpointAndErrorReturn {
    public CappCentralEndpoint GoodEndpoint { get; set; } = null;
    public Exception RequestException { get; set; } = null;
  }

  /// <summary>
  /// Produces config objects from the config json file provided on construnction.
  /// </summary>
  /// <typeparam name="T">CAPP type specific model class to produce</typeparam>
  public class JsonFileConfigProvider<T> : IConfigProvider<T> {

    private string _filename;

    public JsonFileConfigProvider(string filename) {
      // After trimming, the name must be non-blank and must not start with a dot, so a bare
      // ".json" is rejected.
      if (string.IsNullOrWhiteSpace(filename) || filename.Trim().StartsWith(".")) { throw new ArgumentException("Filename is invalid"); }
      // The extension check ignores case, so "Settings.JSON" passes, but it runs on the untrimmed
      // name, so trailing spaces make it fail.
      if (!filename.ToLower().EndsWith(".json")) { throw new ArgumentException("Json file required"); }
      _filename = filename.Trim();
    }

    /// <summary>
    /// Tries a single object first, then takes the first item of a list. Every parse error is
    /// swallowed, and null is returned for reference types when both attempts fail.
    /// </summary>
    public T GetConfig() {
      // First try to get config assuming the file is structured around one config object
      try { return Config.GetConfigObjFromJsonFile<T>(_filename); } catch { }
      // Then try again assuming the file is structured around a collection of config objects
      try { var result = GetConfigs(); if (result != null && result.Count() > 0) { return result.First(); } } catch { }
      // If we couldn't build a configured object of the type we need, just return the default.
      return default(T);
    }

    /// <summary>
    /// Probes in the reverse order of GetConfig. A lone object comes back as a one-element array,
    /// and failure gives null, not an empty sequence.
    /// </summary>
    public IEnumerable<T> GetConfigs() {

      // Probe file to see if the contents are structured around a collection of config objects
      try { return Config.GetConfigArrayFromJsonFile<T>(_filename); } catch { }

      // Probe file to see if the contents are structured around one config object
      try { T cfg = Config.GetConfigObjFromJsonFile<T>(_filename); if (cfg != null) { return new[] { cfg }; } } catch { }

      // Return nothing if we can't output a populated result
      return null;
    }

    public void Subscribe(Action<T> OnConfigChange) {
      // Use a config change notification client to subscribe to change events related to this filename
      // (published under the lower-cased bare name)
      Config.GetChangeNotificationClient( (string val) => {
        var config = GetConfig();
        // A change that leaves the file unparsable does not reach the callback.
        if (config != null) { OnConfigChange(config); }
      }).SubscribeToTopic(Path.GetFileName(_filename).ToLower());
    }

    public void Subscribe(Action<IEnumerable<T>> OnConfigChange) {
      // Use a config change notification client to subscribe to change events related to this filename
      Config.GetChangeNotificationClient((string val) => {
        var configs = GetConfigs();
        if (configs != null) { OnConfigChange(configs); }
      }).SubscribeToTopic(Path.GetFileName(_filename).ToLower());
    }

  }

}
