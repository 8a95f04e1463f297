namespace DraleLio.Utils.Configuration
{
    /// <summary>
    /// The message types of CappCentral requests (and of its config update notification); the
    /// REST path is chosen from the request type.
    /// </summary>
    public enum ConfigMessageType
    {
        GetConfigRequest = 1,
        GetAppRequest = 2,
        GetResourceRequest = 3,
        ConfigUpdateNotification = 4
    }

    public enum ConfigBodyType
    {
        GetConfigRequest = 1,
        GetConfigResponse = 2,
        GetAppRequest = 3,
        GetAppResponse = 4,
        GetResourceRequest = 5,
        GetResourceResponse = 6
    }
}
