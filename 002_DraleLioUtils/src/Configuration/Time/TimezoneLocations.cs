/*
 * Loads a CSV that maps location names to timezone IDs into static lookups shared by every
 * instance. Each row holds pipe-separated location names in column 0, a timezone ID in column 1,
 * and a Linux timezone ID in column 2. Lookups match on trimmed, lower-cased text.
 * InitializeFromTimezoneConfigFile has to run before the getters return anything.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using DraleLio.Utils.Files;

namespace DraleLio.Utils.Configuration.Time {
  public class TimezoneLocations {

    private static bool _initialized = false;
    private static List<string> _allLocations = new List<string>();
    private static Dictionary<string, string> _timezoneIdByLocation = new Dictionary<string, string>();
    private static Dictionary<string, List<string>> _locationsByTimezoneId = new Dictionary<string, List<string>>();
    
    //--- Instance Methods ---//

    public List<string> GetAllLocations() { return _allLocations; }
    /// <summary>
    /// Gives an empty list for blank or unknown IDs, otherwise the stored list itself, sorted
    /// ordinally by location.
    /// </summary>
    public List<string> GetLocationsForTimezone(string timezoneId) {
      if (string.IsNullOrWhiteSpace(timezoneId)) { return new List<string>(); }
      if (_locationsByTimezoneId.TryGetValue(timezoneId.Trim().ToLower(), out List<string> result)) { return result; }
      return new List<string>();
    }
    /// <summary>
    /// Gives null for a blank or unknown location.
    /// </summary>
    public string GetTimezoneForLocation(string location) {
      if (string.IsNullOrWhiteSpace(location)) { return null; }
      if (_timezoneIdByLocation.TryGetValue(location.Trim().ToLower(), out string result)) { return result; }
      return null;
    }

    public void InitializeFromTimezoneConfigFile(string path = null) {

      // The flag is set before the file is read, so any later call returns here even if the first
      // call found no file.
      if (_initialized) { return; }
      else { _initialized = true; }

      // When no path is passed, the named CSV is searched for under the config directory. A blank
      // result leaves every lookup empty.
      path = path ?? DraleLio.Utils.Files.FileOperations.FindFile("windows-timezoneid-by-location.csv", Config.ConfigDirectory);
      if (string.IsNullOrWhiteSpace(path)) { return; }

      // The split is on each newline character, so CRLF text yields an empty row between lines.
      // That row splits into one column and is skipped below.
      var rawRows = DraleLio.Utils.Files.FileOperations.MultiTrySlurpFile(path).Split(Environment.NewLine.ToArray());

      var tzIdByLocation = new Dictionary<string, string>(rawRows.Length * 2);
      var locationsByTz = new Dictionary<string, List<string>>(rawRows.Length);

      var isLinux = System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Linux);
      foreach(var r in rawRows) {
        var cols = r.Split(',');
        if (cols.Length < 2) { continue; } // Weird item, like a row has a header name misspelled
        // Row "A|B,X,Y" maps a and b to "X", or to "Y" on Linux. On Linux, a two-column row is
        // dropped.
        if (isLinux && cols.Length < 3) { continue; } // Don't have a value for it, thus not usable on Linux
        var tzValue = isLinux ? cols[2].Trim() : cols[1].Trim();
        foreach (var tzLocation in cols[0].Split('|')) {

          var zoneLocationInfo = tzLocation.Trim();

          // Add to list of all locations
          if (!string.IsNullOrEmpty(zoneLocationInfo)) { _allLocations.Add(zoneLocationInfo); }

          // Add to timezone/location tracking

          // Tracking by location
          tzIdByLocation[zoneLocationInfo.ToLower()] = tzValue;

          // Tracking by timezone
          if (!locationsByTz.TryGetValue(tzValue.ToLower(), out List<string> locs)) {
            locs = new List<string>(5);
            locationsByTz[tzValue.ToLower()] = locs;
          }
          locs.Add(zoneLocationInfo);

        }
      }

      // Order each value in _locationsByTimezoneId
      locationsByTz.Keys.ToList().ForEach(k => { locationsByTz[k] = locationsByTz[k].OrderBy(c => c).ToList(); });

      // The finished maps replace the static fields only once loading has completed.
      _timezoneIdByLocation = tzIdByLocation;
      _locationsByTimezoneId = locationsByTz;
      _allLocations = _allLocations.Distinct().OrderBy(c => c).ToList(); // Distinct on _allLocations incase windows-timezoneid-by-location.csv has 2 similarly named cities put in the file

    }

  }
}
