using System;
using System.Net.Http;
using System.Threading.Tasks;

namespace DraleLio.Utils.Networking
{
    public class HttpMessageClient
    {
        private readonly string _defaultUrl;
        private static readonly object _clientLock = new object();
        /// <summary>
        /// Static, so every instance shares a single client, along with its creation time and the
        /// closed flag.
        /// </summary>
        private static HttpClient _httpClient;
        private static DateTime _lastCreateDtUtc;

        private static bool _closed;

        public HttpMessageClient()
        {
        }

        public HttpMessageClient(string defaultUrl)
            : this()
        {
            _defaultUrl = defaultUrl;
        }

        /// <summary>
        /// Retries once with a new client after any failure; if a retry is not permitted, the
        /// original exception is rethrown.
        /// </summary>
        public async Task<string> PostAsync(string content, string url = null)
        {
            if (_closed)
                return await Task.FromResult("Post skipped because client is closed").ConfigureAwait(false);

            var httpClient = GetClient(false);

            HttpResponseMessage response;
            try
            {
                response = await httpClient.PostAsync(url ?? _defaultUrl, new StringContent(content))
                    .ConfigureAwait(false);
            }
            catch
            {
                httpClient = GetClient(true);
                if (httpClient == null)
                    throw;
                response = await httpClient.PostAsync(url ?? _defaultUrl, new StringContent(content))
                    .ConfigureAwait(false);
            }

            return await response.Content.ReadAsStringAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// Hands out the shared client, replacing it once it is over 60 minutes old. On a retry the
        /// client is discarded, but only if it is at least a minute old; within that minute, null
        /// is returned.
        /// </summary>
        private HttpClient GetClient(bool isRetry)
        {
            if (_closed)
                return null;
            
            var utcNow = DateTime.UtcNow;
            
            var timeSinceLastCreateMinutes = _httpClient != null
                ? (utcNow - _lastCreateDtUtc).TotalMinutes
                : 99999;
            
            var curClient = _httpClient;

            if (isRetry)
            {
                if (timeSinceLastCreateMinutes < 1)
                    return null;  // We need to wait for 1 minute to pass since our last client creation
                
                lock(_clientLock)
                {
                    // Only clear the field if no other thread has already swapped in a new client.
                    if (ReferenceEquals(curClient, _httpClient))
                        _httpClient = null;
                }

                try
                {
                    // Other posts may still be running on the old client; it is disposed only after
                    // they have had its 30 s timeout.
                    Task.Delay(TimeSpan.FromSeconds(60)).ContinueWith(t => curClient?.Dispose());
                }
                catch
                {
                    // ignore
                }
            }

            // Return current if it hasn't gone 1 hour
            if (_httpClient != null && timeSinceLastCreateMinutes <= 60)
                return _httpClient;

            // Prevent race condition by having the first thread assign the new client and the second client re-use it
            // If we have exceeded an hour, or an exception was thrown, then we're going to places a new client into 
            // _httpClient, and if we haven't already been assigned a new one since our curClient was set then we will
            // dispose of the _httpClient that we are now overwriting
            lock (_clientLock)
            {
                // The ReferenceEquals check lets only the first racing thread create a client; the
                // others reuse it.
                if (_httpClient == null || ReferenceEquals(curClient, _httpClient))
                {
                    _lastCreateDtUtc = utcNow;
                    _httpClient = new HttpClient
                    {
                        Timeout = TimeSpan.FromSeconds(30)
                    };
                }
            }

            try
            {
                // Requests still running on the old client are not cut off: it is disposed only
                // after they have had its 30 s timeout.
                Task.Delay(TimeSpan.FromSeconds(60)).ContinueWith(t => curClient?.Dispose());
            }
            catch
            {
                // ignore
            }

            return _httpClient;
        }

        public void Close()
        {
            // Closing is static and permanent: all instances then skip posts, and nothing in this
            // class reopens them.
            _closed = true;

            var curClient = _httpClient;
            _httpClient = null;

            try
            {
                curClient?.Dispose();
            }
            catch
            {
                // ignore
            }
        }
    }
}
