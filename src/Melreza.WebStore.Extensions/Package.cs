#region Using directives

using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Packaging;
using System.Linq;
using System.Runtime.Serialization;
using System.Web;

#endregion

namespace Melreza.WebStore.Extensions
{
	/// <summary>
	/// Read-only view of an extension package opened with System.IO.Packaging; metadata and license
	/// are read during construction, and Dispose closes the package.
	/// </summary>
	public class Package : IDisposable
	{
		#region Private fields

		private System.IO.Packaging.Package _package;

		#endregion

		#region Public/internal construtors

		/// <summary>
		/// Initializes a new Package instance from a stream.
		/// </summary>
		/// <param name="stream">Stream</param>
		public Package(Stream stream)
		{
			// ToArray still returns the contents after the MemoryStream is disposed, so the
			// factory keeps working; each call yields a new copy.
			using (var ms = new MemoryStream())
			{
				stream.CopyTo(ms);
				this.PackageContentFactory = () => ms.ToArray();
			}
			Initialize();
		}

		/// <summary>
		/// Initialize a new Package instance from a byte array.
		/// </summary>
		/// <param name="content">Byte array</param>
		public Package(byte[] content)
		{
			this.PackageContentFactory = () => content;
			Initialize();
		}

		/// <summary>
		/// Initializes a new Package instance from a method creating a byte array.
		/// </summary>
		/// <param name="contentFactory">Content factory method</param>
		public Package(Func<byte[]> contentFactory)
		{
			// The factory runs during construction, so its exceptions propagate out of the
			// constructor.
			this.PackageContentFactory = contentFactory;
			Initialize();
		}

		#endregion

		#region Public properties

		/// <summary>
		/// The code of the extension.
		/// </summary>
		public string Code
		{
			get;
			private set;
		}

		/// <summary>
		/// The version of the extension.
		/// </summary>
		public Version Version
		{
			get;
			private set;
		}

		/// <summary>
		/// Description of the extension.
		/// </summary>
		public string Description
		{
			get;
			private set;
		}

		/// <summary>
		/// Publisher name of the extension.
		/// </summary>
		public string Publisher
		{
			get;
			private set;
		}

		/// <summary>
		/// Publisher URI of the extension.
		/// </summary>
		public Uri PublisherUri
		{
			get;
			private set;
		}

		/// <summary>
		/// URI for help on the extension.
		/// </summary>
		public Uri HelpUri
		{
			get;
			private set;
		}

		/// <summary>
		/// Icon of the extension in a byte array.
		/// </summary>
		public byte[] Icon
		{
			get;
			private set;
		}

		public string ExtensionLicenseKey
		{
			get;
			private set;
		}

		/// <summary>
		/// Scope of the extension.
		/// </summary>
		public PackageScope Scope
		{
			get;
			private set;
		}

		/// <summary>
		/// Each call runs the supplied factory again rather than returning cached bytes.
		/// </summary>
		internal Func<byte[]> PackageContentFactory
		{
			get;
			private set;
		}

		#endregion

		#region Public methods

		/// <summary>
		/// Gets the physical representations of the extension managed parts.
		/// </summary>
		public IEnumerable<PackagePart> GetAssemblyParts()
		{
			// Evaluated lazily, so the package must still be open while enumerating; GetPart
			// throws if a relationship targets a missing part.
			foreach (var relationShip in
				this._package.GetRelationships().Where(relationShip =>
					relationShip.RelationshipType == RelationshipTypes.PrimaryAssemblyRelationshipType ||
					relationShip.RelationshipType == RelationshipTypes.ResourceAssemblyRelationshipType ||
					relationShip.RelationshipType == RelationshipTypes.ReferenceAssemblyRelationshipType))
			{
				Uri fileUri = PackUriHelper.ResolvePartUri(new Uri("/", UriKind.Relative), relationShip.TargetUri);
				PackagePart filePart = this._package.GetPart(fileUri);
				yield return filePart;
			}
		}

		/// <summary>
		/// Gets the physical representation of the extension file.
		/// </summary>
		/// <param name="fileUri">URI of the file from the extension package root</param>
		public PackagePart GetFilePart(Uri fileUri)
		{
			// The URI is taken from the content folder: "images/a.png" resolves to the part
			// /content/images/a.png. A missing part gives null, not an exception.
			fileUri = PackUriHelper.ResolvePartUri(new Uri("/", UriKind.Relative),
				new Uri(VirtualPathUtility.AppendTrailingSlash("content") + fileUri.ToString(), UriKind.Relative));
			if (!this._package.PartExists(fileUri))
				return null;
			return this._package.GetPart(fileUri);
		}

		/// <summary>
		/// Gets all the physical representations of the extension files.
		/// </summary>
		public IEnumerable<PackagePart> GetFileParts()
		{
			// Returns every part, including the metadata and license parts, not only content
			// files.
			return this._package.GetParts();
		}

		/// <summary>
		/// Gets all the physical representations of the extension file in the specified directory.
		/// </summary>
		/// <param name="directoryUri">URI of the directory from the extension package root</param>
		public IEnumerable<PackagePart> GetFileParts(Uri directoryUri)
		{
			directoryUri = PackUriHelper.ResolvePartUri(new Uri("/", UriKind.Relative),
				new Uri(VirtualPathUtility.AppendTrailingSlash("content") + directoryUri.ToString(), UriKind.Relative));
			// Plain string prefix match: "img" becomes /content/img and also matches
			// /content/img2/a.png.
			return this._package.GetParts().Where(
				packagePart => packagePart.Uri.ToString().StartsWith(directoryUri.ToString()));
		}

		/// <summary>
		/// Dispose the package.
		/// </summary>
		public void Dispose()
		{
			this._package.Close();
		}

		#endregion

		#region Private methods

		/// <summary>
		/// The metadata part must exist, since GetPart throws otherwise; a malformed version or
		/// icon also makes construction fail.
		/// </summary>
		private void Initialize()
		{
			// Link the package to the result of the content factory executed at this exact time
			// so factory can safely return a mutable byte array.
			var ms = new MemoryStream(this.PackageContentFactory());
			// The MemoryStream is not disposed here; the package reads from it until Close.
			this._package = System.IO.Packaging.Package.Open(ms);
			var metadataPart = this._package.GetPart(Uris.MetadataUri);
			var serializer = new DataContractSerializer(typeof(Metadata));
			using (var metadataStream = metadataPart.GetStream())
			{
				var metadata = (Metadata)serializer.ReadObject(metadataStream);
				this.Code = metadata.Core.Code;
				this.Scope = metadata.Core.Scope;
				this.Version = metadata.Core.Version;
				// Extended metadata is optional; without it these properties stay null.
				if (metadata.ExtendedMetadata != null)
				{
					this.Description = metadata.ExtendedMetadata.Description;
					this.Publisher = metadata.ExtendedMetadata.Publisher;
					this.PublisherUri = metadata.ExtendedMetadata.PublisherUri;
					this.HelpUri = metadata.ExtendedMetadata.HelpUri;
					// Whitespace-only text means no icon; invalid base64 throws FormatException.
					if (!string.IsNullOrWhiteSpace(metadata.ExtendedMetadata.Base64Icon))
						this.Icon = Convert.FromBase64String(metadata.ExtendedMetadata.Base64Icon.Trim());
				}
			}
			// The license part is optional; ExtensionLicenseKey stays null without it.
			if (this._package.PartExists(Uris.ExtensionLicenseUri))
			{
				var licenceKeyPart = this._package.GetPart(Uris.ExtensionLicenseUri);
				if (licenceKeyPart != null)
				{
					using (Stream licenceKeyStream = licenceKeyPart.GetStream())
					using (MemoryStream licenceKeyMemoryStream = new MemoryStream())
					{
						licenceKeyStream.CopyTo(licenceKeyMemoryStream);
						licenceKeyMemoryStream.Position = 0;
						// Decoded as UTF-16 little-endian; a byte order mark, if present, remains
						// as the first character.
						var licenceKeyString = System.Text.Encoding.Unicode.GetString(licenceKeyMemoryStream.ToArray());
						this.ExtensionLicenseKey = licenceKeyString;
					}
				}
			}
		}

		#endregion

		/// <summary>
		/// Part locations inside the package, all as absolute part URIs from the root.
		/// </summary>
		public class Uris
		{
			/// <summary>
			/// URI of the extension metadata in package.
			/// </summary>
			internal static readonly Uri MetadataUri =
				PackUriHelper.CreatePartUri(new Uri("metadata.xml", UriKind.Relative));

			internal static readonly Uri ExtensionLicenseUri =
				PackUriHelper.CreatePartUri(new Uri("license.magpkg.lic", UriKind.Relative));

			/// <summary>
			/// Method that returns the URI of a content file in package.
			/// </summary>
			internal static readonly Func<string, Uri> ContentUriBuilder = (string relativeFilePath) =>
				PackUriHelper.CreatePartUri(new Uri("content/" + relativeFilePath, UriKind.Relative));

			/// <summary>
			/// Method that returns the URI of an assembly file in package.
			/// </summary>
			internal static readonly Func<string, Uri> AssemblyUriBuilder = (string assemblyFileName) =>
				PackUriHelper.CreatePartUri(new Uri("content/assemblies/" + assemblyFileName, UriKind.Relative));

			/// <summary>
			/// Method that returns the URI of a resource assembly file in package.
			/// </summary>
			internal static readonly Func<System.Globalization.CultureInfo, string, Uri> ResourceAssemblyUriBuilder =
				(System.Globalization.CultureInfo culture, string assemblyFileName) =>
				culture == System.Globalization.CultureInfo.InvariantCulture ?
					PackUriHelper.CreatePartUri(new Uri($"content/assemblies/{assemblyFileName}", UriKind.Relative)) :
					PackUriHelper.CreatePartUri(new Uri($"content/assemblies/{culture.Name}/{assemblyFileName}", UriKind.Relative));
		}

		/// <summary>
		/// Relationship type identifiers; GetAssemblyParts filters on the three assembly types, so
		/// these strings must match those stored in packages.
		/// </summary>
		public class RelationshipTypes
		{
			internal static readonly string MetadataRelationshipType =
				"http://schemas.melreza.org/extension/2012/package/metadata";

			internal static readonly string ExtensionLicenseRelationshipType =
				"http://schemas.melreza.org/extension/2012/package/extensionLicense";

			internal static readonly string PrimaryAssemblyRelationshipType =
				"http://schemas.melreza.org/extension/2012/package/primaryAssembly";

			internal static readonly string ReferenceAssemblyRelationshipType =
				"http://schemas.melreza.org/extension/2012/package/referenceAssembly";

			internal static readonly string ResourceAssemblyRelationshipType =
				"http://schemas.melreza.org/extension/2012/package/resourceAssembly";

			internal static readonly string ContentRelationshipType =
				"http://schemas.melreza.org/extension/2012/package/content";
		}

		/// <summary>
		/// This namespace must match the one used in metadata.xml, or ReadObject fails.
		/// </summary>
		[DataContract(Namespace = "http://schemas.melreza.org/Extensions/1.0/")]
		public class Metadata
		{
			#region Public properties

			/// <summary>
			/// Core metadata of the extension.
			/// </summary>
			[DataMember]
			public CoreMetadata Core { get; set; }

			/// <summary>
			/// Extra/facultative metadata of the extension.
			/// </summary>
			[DataMember]
			public ExtendedMetadata ExtendedMetadata { get; set; }
			#endregion
		}

		[DataContract(Namespace = "http://schemas.melreza.org/Extensions/1.0/")]
		public class CoreMetadata
		{
			#region Public properties

			/// <summary>
			/// Code of the extension.
			/// </summary>
			[DataMember(Order = 1)]
			public string Code { get; set; }

			/// <summary>
			/// Scope of the extension.
			/// Used for security matters.
			/// </summary>
			[DataMember(Order = 2)]
			public PackageScope Scope { get; set; }

			[IgnoreDataMember]
			public Version Version { get; set; }

			[DataMember(Order = 3)]
			[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
			public string PlainVersion
			{
				get
				{
					// Version must be set before serializing, or this getter throws.
					return this.Version.ToString();
				}
				set
				{
					// Text that is not two to four dot-separated numbers throws here, which makes
					// loading fail.
					this.Version = new Version(value);
				}
			}
			#endregion
		}

		[DataContract(Namespace = "http://schemas.melreza.org/Extensions/1.0/")]
		public class ExtendedMetadata
		{
			#region Public properties

			[DataMember(Order = 0)]
			public string Description { get; set; }

			[DataMember(Order = 1)]
			public string Publisher { get; set; }

			[DataMember(Order = 2)]
			public Uri PublisherUri { get; set; }

			[DataMember(Order = 3)]
			public Uri HelpUri { get; set; }

			/// <summary>
			/// Written under the element name Icon; Order fixes element order, which
			/// DataContractSerializer expects when reading.
			/// </summary>
			[DataMember(Order = 4, Name = "Icon")]
			public string Base64Icon { get; set; }

			#endregion
		}

		/// <summary>
		/// Serialized by member name, Platform or Seller, so renaming a member breaks existing
		/// packages.
		/// </summary>
		[DataContract(Namespace = "http://schemas.melreza.org/Extensions/1.0/")]
		public enum PackageScope : byte
		{
			[EnumMember]
			Platform,
			[EnumMember]
			Seller
		}
	}
}
