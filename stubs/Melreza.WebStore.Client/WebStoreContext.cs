// Replacement for the Melreza WebStore client library (the maker's, served by no registry): only the members
// that the extension calls. Each call is an HTTP request to the services path that the context was given;
// a failure reaches the caller as an exception.
using System;
using System.IO;
using System.Net.Http;
using System.Runtime.Serialization;
using System.Threading.Tasks;
using Melreza.WebStore.Services.Contract.Data.Administration;

namespace Melreza.WebStore.Client
{
    public class WebStoreContextSettings
    {
        public WebStoreContextSettings(Uri servicesPath)
        {
            this.ServicesPath = servicesPath;
        }

        public Uri ServicesPath { get; private set; }
    }

    /// <summary>The catalog client of a context; the extension only names it as the context's type argument.</summary>
    public interface ICatalogServiceClient
    {
    }

    public class WebStoreContext<TCatalogServiceClient> : IDisposable where TCatalogServiceClient : ICatalogServiceClient
    {
        private readonly ServicesConnection _connection;

        public WebStoreContext(WebStoreContextSettings settings)
        {
            this._connection = new ServicesConnection(settings.ServicesPath);
            this.HeartBeatClient = new HeartBeatClient(this._connection);
            this.AdministrationClient = new AdministrationClient(this._connection);
        }

        public HeartBeatClient HeartBeatClient { get; private set; }

        public AdministrationClient AdministrationClient { get; private set; }

        public void Dispose()
        {
            this._connection.Dispose();
        }
    }

    public class HeartBeatClient
    {
        private readonly ServicesConnection _connection;

        internal HeartBeatClient(ServicesConnection connection)
        {
            this._connection = connection;
        }

        public async Task PingAsync()
        {
            await this._connection.SendAsync(HttpMethod.Get, "heartbeat/ping", null).ConfigureAwait(false);
        }

        public ApplicationTierInformation GetInformation()
        {
            return this._connection.GetAsync<ApplicationTierInformation>("heartbeat/information").GetAwaiter().GetResult();
        }
    }

    public class AdministrationClient
    {
        private readonly ServicesConnection _connection;

        internal AdministrationClient(ServicesConnection connection)
        {
            this._connection = connection;
        }

        public Task<Seller[]> GetSellersAsync()
        {
            return this._connection.GetAsync<Seller[]>("administration/sellers");
        }

        /// <summary>Sends an extension package to install, for a seller or, without one, for the platform; returns what the services installed.</summary>
        public async Task<string> InstallExtensionAsync(byte[] package, Guid? sellerId)
        {
            string query = sellerId.HasValue ? "?sellerId=" + sellerId.Value.ToString("D") : string.Empty;
            HttpResponseMessage response = await this._connection.SendAsync(HttpMethod.Post, "administration/extensions" + query, new ByteArrayContent(package)).ConfigureAwait(false);
            return await response.Content.ReadAsStringAsync().ConfigureAwait(false);
        }
    }

    internal class ServicesConnection : IDisposable
    {
        private readonly HttpClient _httpClient = new HttpClient();
        private readonly string _servicesPath;

        public ServicesConnection(Uri servicesPath)
        {
            this._servicesPath = servicesPath.AbsoluteUri.TrimEnd('/') + "/";
        }

        public async Task<HttpResponseMessage> SendAsync(HttpMethod method, string relativePath, HttpContent content)
        {
            HttpResponseMessage response = await this._httpClient.SendAsync(new HttpRequestMessage(method, this._servicesPath + relativePath) { Content = content }).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                string reason = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                throw new HttpRequestException(string.Format("{0} {1}: {2} {3}", method, relativePath, (int)response.StatusCode, reason));
            }
            return response;
        }

        public async Task<T> GetAsync<T>(string relativePath)
        {
            HttpResponseMessage response = await this.SendAsync(HttpMethod.Get, relativePath, null).ConfigureAwait(false);
            using (Stream stream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
            {
                return (T)new DataContractSerializer(typeof(T)).ReadObject(stream);
            }
        }

        public void Dispose()
        {
            this._httpClient.Dispose();
        }
    }
}

namespace Melreza.WebStore.Client.Internals
{
    public class WebStoreContext : WebStoreContext<ICatalogServiceClient>, IDisposable
    {
        public WebStoreContext(WebStoreContextSettings settings)
            : base(settings)
        {
        }
    }
}
