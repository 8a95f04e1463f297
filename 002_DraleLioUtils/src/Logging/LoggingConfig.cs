/*
 * Holds logging settings and turns literal values or format strings into the final channel,
 * directory, file path and central log URL. Each Get method prefers the literal value and
 * otherwise formats its format string with the app name from Config. That name is lowercased
 * except for the directory on platforms other than Linux. The setters clamp numeric settings into
 * fixed ranges.
 */
using System;
using System.Runtime.InteropServices;
using DraleLio.Utils.Configuration;
using DraleLio.Utils.TypeExtensions;

namespace DraleLio.Utils.Logging
{
  public class LoggingConfig
  {
    internal const string DefaultChannelName = "default";
    private string _channel = LoggingConfig.DefaultChannelName;
    private const int DefaultMaxFileSizeInMb = 50;
    private const int DefaultDaysTilCompress = 30;
    private const int DefaultDaysTilDelete = 60;
    private int _maxFileSizeInMb = LoggingConfig.DefaultMaxFileSizeInMb;
    private int _daysTilCompress = LoggingConfig.DefaultDaysTilCompress;
    private int _daysTilDelete = LoggingConfig.DefaultDaysTilDelete;
    /// <summary>
    /// -1 means off; any value of 0 or below set through the property becomes -1.
    /// </summary>
    private int _killProcAfterDelaySeconds = -1;

    public LogLevel MaxLoggingLevel { get; set; } = LogLevel.Info;

    public string Channel
    {
      get => this._channel;
      // Trimmed and lowercased; when that chain gives null, the channel goes back to "default".
      set => this._channel = value.TryTrim().TryToLower() ?? LoggingConfig.DefaultChannelName;
    }

    public string ChannelFormat { get; set; }

    public string Directory { get; set; }

    public string DirectoryFormat { get; set; }

    public string FileName { get; set; }

    public string FileNameFormat { get; set; }

    public int MaxFileSizeInMb
    {
      get => this._maxFileSizeInMb;
      // Clamped to 1..10240 MB, so for example 0 becomes 1 and 20000 becomes 10240.
      set => this._maxFileSizeInMb = Math.Min(10 * 1024, Math.Max(value, 1));
    }

    public int DaysTilCompress
    {
      get => this._daysTilCompress;
      // Values below 1 become 1, as they do for DaysTilDelete.
      set => this._daysTilCompress = Math.Max(value, 1);
    }

    public int DaysTilDelete
    {
      get => this._daysTilDelete;
      set => this._daysTilDelete = Math.Max(value, 1);
    }

    public bool WriteToConsole { get; set; }

    public bool NewFilePerProcess { get; set; }

    public string CentralLogUrl { get; set; }

    public string CentralLogUrlFormat { get; set; }

    public bool Disabled { get; set; }

    public int KillProcAfterDelaySeconds
    {
      get => this._killProcAfterDelaySeconds;
      set => this._killProcAfterDelaySeconds = value <= 0 ? -1 : value;
    }

    /// <summary>
    /// ChannelFormat is used only when the channel is blank or still "default"; an explicit channel
    /// always wins over the format.
    /// </summary>
    public string GetChannel()
    {
      if (string.IsNullOrWhiteSpace(this._channel) && string.IsNullOrWhiteSpace(this.ChannelFormat))
        return LoggingConfig.DefaultChannelName;
      string channel = this._channel;
      if (!string.IsNullOrWhiteSpace(this.ChannelFormat) && (this._channel == LoggingConfig.DefaultChannelName || string.IsNullOrWhiteSpace(this._channel)))
        channel = StringExtensions.Fmt(this.ChannelFormat, Config.AppName?.ToLower());
      return channel;
    }

    public string GetDirectory()
    {
      if (string.IsNullOrWhiteSpace(this.Directory) && string.IsNullOrWhiteSpace(this.DirectoryFormat))
        return null;
      // Backslashes become forward slashes so the trailing-slash trim below covers both
      // separators: "C:\logs\" becomes "C:/logs".
      string directory = this.Directory?.Replace('\\', '/');
      if (string.IsNullOrWhiteSpace(directory) && !string.IsNullOrWhiteSpace(this.DirectoryFormat))
      {
        // The app name is lowercased on Linux and left as it is elsewhere.
        string appName = RuntimeInformation.IsOSPlatform(OSPlatform.Linux) ? Config.AppName?.ToLower() : Config.AppName;
        directory = StringExtensions.Fmt(this.DirectoryFormat, appName).Replace('\\', '/');
      }
      return directory.EndsWith("/") ? directory.Substring(0, directory.Length - 1) : directory;
    }

    public string GetFilePath()
    {
      string directory = this.GetDirectory();
      // A path needs both a directory and a file name (or their formats); without either there is
      // none.
      if (string.IsNullOrWhiteSpace(directory) || string.IsNullOrWhiteSpace(this.FileName) && string.IsNullOrWhiteSpace(this.FileNameFormat))
        return null;
      string path = this.FileName;
      if (string.IsNullOrWhiteSpace(path) && !string.IsNullOrWhiteSpace(this.FileNameFormat))
        path = StringExtensions.Fmt(this.FileNameFormat, Config.AppName?.ToLower());
      // Path.Combine joins the two parts; a rooted file name replaces the directory entirely.
      return System.IO.Path.Combine(directory, path);
    }

    public string GetCentralLogUrl()
    {
      if (string.IsNullOrWhiteSpace(this.CentralLogUrl) && string.IsNullOrWhiteSpace(this.CentralLogUrlFormat))
        return null;
      string centralLogUrl = this.CentralLogUrl;
      if (string.IsNullOrWhiteSpace(centralLogUrl) && !string.IsNullOrWhiteSpace(this.CentralLogUrlFormat))
      {
        // Missing names become "unknownapp" and "unknownentity", so the format is never filled
        // with null.
        string appName = Config.AppName?.ToLower() ?? "unknownapp";
        string entity = Config.Entity?.ToLower() ?? "unknownentity";
        centralLogUrl = StringExtensions.Fmt(this.CentralLogUrlFormat, appName, entity);
      }
      return centralLogUrl;
    }
  }
}
