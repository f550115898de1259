/*
 * Turns a project configuration into an install request. Deploy reads the built assembly's path
 * and the flavor settings through the configuration's indexer and packs the assembly into an
 * in-memory package with CreatePackage. It then posts the package through a WebStore context and
 * blocks until the services answer, the timeout passes or the token is cancelled. Settings are
 * read as text and parsed leniently: a missing or unparsable IsPlatformExtension counts as false,
 * SellerId as no seller and DeployTimeout as no time limit. PingServicesPath only checks that
 * services answer at a given address.
 */
using Melreza.WebStore.Client;
using Melreza.WebStore.Client.Internals;
using System;
using System.IO;
using System.IO.Packaging;
using System.Reflection;
using System.Runtime.Serialization;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using ExtensionPackage = Melreza.WebStore.Extensions.Package;

namespace Melreza.WebStore.Extensibility
{
    /// <summary>
    /// Talks to the WebStore services of a Melreza project: pings them and deploys the project's extension package.
    /// </summary>
    public static class DeploymentHandler
    {
        public static async Task PingServicesPath(Uri servicesPath)
        {
            // The context is disposed once the awaited ping completes or throws; a failed ping
            // reaches the caller as that exception.
            using (WebStoreContext context = new WebStoreContext(new WebStoreContextSettings(servicesPath)))
            {
                // The cast views the context through its generic base type, which offers the
                // heartbeat client.
                await ((WebStoreContext<ICatalogServiceClient>)context).HeartBeatClient.PingAsync();
            }
        }

        /// <summary>
        /// Packs the project's built assembly and sends it to the services at ServicesPath, for the seller SellerId or
        /// as a platform extension, waiting at most DeployTimeout milliseconds.
        /// </summary>
        /// <returns>What the services installed.</returns>
        public static string Deploy(MelrezaProjectConfiguration configuration, Action<string> output, CancellationToken cancellationToken)
        {
            // TargetPath is not a flavor setting, so it comes from MSBuild, which gives an empty
            // string for an undefined property. That empty path fails File.Exists, so an unbuilt
            // project stops here before anything is sent.
            string targetPath = configuration["TargetPath"];
            if (!File.Exists(targetPath))
                throw new FileNotFoundException("The project's assembly is not built: " + targetPath, targetPath);
            bool isPlatformExtension = IsPlatformExtension(configuration);
            Guid sellerId;
            // A platform extension never sends a seller. For a seller extension, a SellerId such
            // as "abc" that does not parse also gives null, so the request goes out without a
            // seller.
            Guid? requestedSellerId = !isPlatformExtension && Guid.TryParse(configuration["SellerId"], out sellerId) ? sellerId : (Guid?)null;
            uint deployTimeout;
            // "5000" gives 5 seconds. An empty value or "-1" fails uint.TryParse and gives an
            // infinite wait, which only cancellation can end early.
            TimeSpan timeout = uint.TryParse(configuration["DeployTimeout"], out deployTimeout) ? TimeSpan.FromMilliseconds(deployTimeout) : Timeout.InfiniteTimeSpan;

            output("Packing " + targetPath);
            byte[] package = CreatePackage(configuration, targetPath);
            output(string.Format("Sending {0} to {1} {2}", configuration["AssemblyName"], configuration.ServicesPath,
                isPlatformExtension ? "as a platform extension" : "for the seller " + configuration["SellerId"]));
            using (WebStoreContext context = new WebStoreContext(new WebStoreContextSettings(configuration.ServicesPath)))
            {
                // A null seller id means no seller is passed, for a platform extension or an
                // unparsable SellerId.
                Task<string> installation = ((WebStoreContext<ICatalogServiceClient>)context).AdministrationClient.InstallExtensionAsync(package, requestedSellerId);
                // .Result blocks this thread until either task completes. If the delay wins,
                // cancellation is checked first, so a cancelled token gives
                // OperationCanceledException and an expired delay gives TimeoutException.
                if (Task.WhenAny(installation, Task.Delay(timeout, cancellationToken)).Result != installation)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    throw new TimeoutException("The services did not answer within " + timeout);
                }
                // GetAwaiter().GetResult() rethrows the installation's own exception rather than
                // wrapping it in an AggregateException.
                return installation.GetAwaiter().GetResult();
            }
        }

        /// <summary>
        /// Builds the extension package that Melreza.WebStore.Extensions.Package reads: the metadata and the primary assembly.
        /// </summary>
        public static byte[] CreatePackage(MelrezaProjectConfiguration configuration, string assemblyPath)
        {
            // The version is read from the built file's assembly manifest. The scope follows the
            // same IsPlatformExtension parsing as Deploy.
            ExtensionPackage.Metadata metadata = new ExtensionPackage.Metadata
            {
                Core = new ExtensionPackage.CoreMetadata
                {
                    Code = configuration["AssemblyName"],
                    Scope = IsPlatformExtension(configuration) ? ExtensionPackage.PackageScope.Platform : ExtensionPackage.PackageScope.Seller,
                    Version = AssemblyName.GetAssemblyName(assemblyPath).Version
                },
                ExtendedMetadata = ReadExtendedMetadata(configuration["ExtendedMetadata"])
            };
            // ToArray is called only after the inner using has disposed the package, which writes
            // out the archive's final structures.
            using (MemoryStream stream = new MemoryStream())
            {
                using (Package package = Package.Open(stream, FileMode.Create))
                {
                    // The package-level relationships created for each part mark one part as
                    // metadata and the other as the primary assembly.
                    PackagePart metadataPart = package.CreatePart(ExtensionPackage.Uris.MetadataUri, "text/xml");
                    using (Stream metadataStream = metadataPart.GetStream())
                        new DataContractSerializer(typeof(ExtensionPackage.Metadata)).WriteObject(metadataStream, metadata);
                    package.CreateRelationship(metadataPart.Uri, TargetMode.Internal, ExtensionPackage.RelationshipTypes.MetadataRelationshipType);

                    // The part name uses only the file name, so C:\out\Shop.dll is stored as
                    // Shop.dll.
                    PackagePart assemblyPart = package.CreatePart(ExtensionPackage.Uris.AssemblyUriBuilder(Path.GetFileName(assemblyPath)), "application/octet-stream");
                    using (Stream assemblyStream = assemblyPart.GetStream())
                    {
                        // The whole assembly is read into memory and copied into the part.
                        byte[] assembly = File.ReadAllBytes(assemblyPath);
                        assemblyStream.Write(assembly, 0, assembly.Length);
                    }
                    package.CreateRelationship(assemblyPart.Uri, TargetMode.Internal, ExtensionPackage.RelationshipTypes.PrimaryAssemblyRelationshipType);
                }
                return stream.ToArray();
            }
        }

        private static bool IsPlatformExtension(MelrezaProjectConfiguration configuration)
        {
            bool isPlatformExtension;
            // bool.TryParse ignores case, so "True" and "false" are accepted, while "1" or "yes"
            // fail and count as a seller extension.
            return bool.TryParse(configuration["IsPlatformExtension"], out isPlatformExtension) && isPlatformExtension;
        }

        private static ExtensionPackage.ExtendedMetadata ReadExtendedMetadata(string extendedMetadata)
        {
            // An unset or empty setting gives a package without extended metadata.
            if (string.IsNullOrEmpty(extendedMetadata))
                return null;
            // The text must be one XML element; malformed text throws, and DeployCfg reports that
            // throw as a failed deployment.
            using (var reader = XElement.Parse(extendedMetadata).CreateReader())
                return (ExtensionPackage.ExtendedMetadata)new DataContractSerializer(typeof(ExtensionPackage.ExtendedMetadata)).ReadObject(reader);
        }
    }
}
