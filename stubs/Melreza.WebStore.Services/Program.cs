// Stand-in for the Melreza WebStore services (the maker's server, which we don't have), started by hand or by
// the tests (see README). It answers, on the loopback address only, the HTTP requests of the client library
// replacement in stubs/Melreza.WebStore.Client, and installs extension packages into its own process.
// Usage: mono Melreza.WebStore.Services.exe <port> <sellers file> <install folder>
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Packaging;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using System.Text;
using Melreza.WebStore.Services.Contract.Data.Administration;
using ExtensionPackage = Melreza.WebStore.Extensions.Package;

namespace Melreza.WebStore.Services
{
    public class Program
    {
        private readonly Seller[] _sellers;
        private readonly string _installFolder;

        private Program(Seller[] sellers, string installFolder)
        {
            this._sellers = sellers;
            this._installFolder = installFolder;
        }

        public static int Main(string[] args)
        {
            if (args.Length != 3)
            {
                Console.Error.WriteLine("Usage: mono Melreza.WebStore.Services.exe <port> <sellers file> <install folder>");
                return 2;
            }
            int port = int.Parse(args[0], CultureInfo.InvariantCulture);
            new Program(ReadSellers(args[1]), Path.GetFullPath(args[2])).Run(port);
            return 0;
        }

        private static Seller[] ReadSellers(string path)
        {
            return File.ReadAllLines(path)
                .Select(line => line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries))
                .Where(fields => fields.Length > 0)
                .Select(fields => new Seller { SellerId = Guid.Parse(fields[0]), Code = fields[1] })
                .ToArray();
        }

        private void Run(int port)
        {
            string prefix = string.Format(CultureInfo.InvariantCulture, "http://127.0.0.1:{0}/", port);
            var listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            Console.WriteLine("WebStore services stand-in listening on {0} ({1} sellers, installing into {2})", prefix, this._sellers.Length, this._installFolder);
            while (true)
            {
                // One request at a time: installations load assemblies into this process.
                this.Handle(listener.GetContext());
            }
        }

        private void Handle(HttpListenerContext context)
        {
            HttpListenerRequest request = context.Request;
            int status;
            try
            {
                status = this.Answer(request, context.Response);
            }
            catch (Exception e)
            {
                status = 500;
                try
                {
                    Respond(context.Response, status, "text/plain", Encoding.UTF8.GetBytes(e.Message));
                }
                catch (Exception)
                {
                    // The client went away or the answer was already sent: the server keeps running.
                }
            }
            Console.WriteLine("{0} {1} -> {2}", request.HttpMethod, request.Url.PathAndQuery, status);
        }

        private int Answer(HttpListenerRequest request, HttpListenerResponse response)
        {
            string path = request.Url.AbsolutePath.TrimEnd('/');
            bool isGet = request.HttpMethod == "GET";
            if (isGet && path.EndsWith("/heartbeat/ping", StringComparison.Ordinal))
            {
                return Respond(response, 200, "text/plain", new byte[0]);
            }
            if (isGet && path.EndsWith("/heartbeat/information", StringComparison.Ordinal))
            {
                var information = new FullTrustApplicationTierInformation
                {
                    IsFullTrust = true,
                    ExecutingProcessInformation = new ProcessInformation { ProcessId = Process.GetCurrentProcess().Id },
                };
                return Respond(response, 200, "application/xml", Serialize(typeof(ApplicationTierInformation), information));
            }
            if (isGet && path.EndsWith("/administration/sellers", StringComparison.Ordinal))
            {
                return Respond(response, 200, "application/xml", Serialize(typeof(Seller[]), this._sellers));
            }
            if (request.HttpMethod == "POST" && path.EndsWith("/administration/extensions", StringComparison.Ordinal))
            {
                string reply;
                int status = this.Install(ReadBody(request), request.QueryString["sellerId"], out reply);
                return Respond(response, status, "text/plain", Encoding.UTF8.GetBytes(reply));
            }
            return Respond(response, 404, "text/plain", Encoding.UTF8.GetBytes("Not found: " + request.Url.AbsolutePath));
        }

        private int Install(byte[] content, string sellerIdText, out string reply)
        {
            ExtensionPackage package;
            try
            {
                package = new ExtensionPackage(content);
            }
            catch (Exception e)
            {
                reply = e.Message;
                return 400;
            }
            using (package)
            {
                string scope = package.Scope.ToString();
                if (package.Scope == ExtensionPackage.PackageScope.Seller)
                {
                    Guid sellerId;
                    Seller seller = Guid.TryParse(sellerIdText, out sellerId) ? this._sellers.FirstOrDefault(s => s.SellerId == sellerId) : null;
                    if (seller == null)
                    {
                        reply = sellerIdText == null ? "Missing sellerId for the seller extension " + package.Code : "Unknown seller " + sellerIdText;
                        return 400;
                    }
                    scope += ", seller " + seller.Code;
                }
                Directory.CreateDirectory(this._installFolder);
                foreach (PackagePart part in package.GetAssemblyParts())
                {
                    this.InstallAssembly(part);
                }
                reply = string.Format(CultureInfo.InvariantCulture, "Installed {0} {1} ({2}): {3}", package.Code, package.Version, scope, package.Description);
            }
            Console.WriteLine(reply);
            return 200;
        }

        private void InstallAssembly(PackagePart part)
        {
            byte[] bytes;
            using (Stream stream = part.GetStream())
            using (var memory = new MemoryStream())
            {
                stream.CopyTo(memory);
                bytes = memory.ToArray();
            }
            string name;
            using (SHA1 sha1 = SHA1.Create())
            {
                name = string.Concat(sha1.ComputeHash(bytes).Select(b => b.ToString("x2", CultureInfo.InvariantCulture)));
            }
            string file = Path.Combine(this._installFolder, name + ".dll");
            if (!File.Exists(file))
            {
                File.WriteAllBytes(file, bytes);
            }
            Assembly.LoadFrom(file);
        }

        private static byte[] ReadBody(HttpListenerRequest request)
        {
            using (var memory = new MemoryStream())
            {
                request.InputStream.CopyTo(memory);
                return memory.ToArray();
            }
        }

        private static byte[] Serialize(Type type, object value)
        {
            using (var memory = new MemoryStream())
            {
                new DataContractSerializer(type).WriteObject(memory, value);
                return memory.ToArray();
            }
        }

        private static int Respond(HttpListenerResponse response, int status, string contentType, byte[] body)
        {
            response.StatusCode = status;
            response.ContentType = contentType;
            response.ContentLength64 = body.Length;
            response.OutputStream.Write(body, 0, body.Length);
            response.Close();
            return status;
        }
    }
}
