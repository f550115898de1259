/*
 * Edits an extension's optional metadata (description, publisher, publisher URI, help URI and
 * icon) as one property that holds XML. SetPropertyValue deserializes the XML into the cached
 * ExtendedMetadata and fills the controls. GetPropertyValue copies the controls back into that
 * object and serializes it. Edits reach the base class through OnComplexPropertyChanged: text
 * boxes report one second after the last keystroke or on losing focus, and icon picks report at
 * once.
 */
#region Using directives

using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;

using ExtendedMetadata = Melreza.WebStore.Extensions.Package.ExtendedMetadata;

using Microsoft.VisualStudio.Project;

using Melreza.WebStore.Extensibility.Properties;

#endregion

namespace Melreza.WebStore.Extensibility.Project.PropertyPages
{
	public class UCExtendedMetadata : UCComplexProperty
	{
		#region Private fields

		/// <summary>
		/// Holds the last loaded metadata or a fresh instance; GetPropertyValue overwrites all five
		/// of its fields from the controls before serializing.
		/// </summary>
		private ExtendedMetadata _extendedMetadata;

		/// <summary>
		/// Kept as a single instance: the designer and SetPropertyValue assign it to pbIcon, and
		/// GetPropertyValue treats exactly this reference as meaning no icon.
		/// </summary>
		private readonly Image _noExtensionIcon = Resources.NoExtension;

		private IContainer components;

		private System.Windows.Forms.Label lblDescription;
		private System.Windows.Forms.TextBox tbDescription;
		private System.Windows.Forms.Label lblPublisher;
		private System.Windows.Forms.TextBox tbPublisher;
		private System.Windows.Forms.Label lblPublisherUri;
		private System.Windows.Forms.TextBox tbPublisherUri;
		private System.Windows.Forms.PictureBox pbIcon;
		private System.Windows.Forms.Label lblIcon;
		private System.Windows.Forms.OpenFileDialog ofdIcon;
		private System.Windows.Forms.TextBox tbHelpUri;
		private System.Windows.Forms.Label lblHelpUri;
		private System.Windows.Forms.Button btChangeIcon;
		private System.Windows.Forms.PictureBox pbPublisherUriValidity;
		private System.Windows.Forms.PictureBox pbHelpUriValidity;

		#endregion

		#region Public/protected members

		public UCExtendedMetadata()
		{
			InitializeComponent();
		}

		public override void InitializeControls()
		{
			this.InitializeTextBox(tbDescription);
			this.InitializeTextBox(tbHelpUri);
			this.InitializeTextBox(tbPublisher);
			this.InitializeTextBox(tbPublisherUri);
			this.InitializeTextBoxUriValidation(tbHelpUri, pbHelpUriValidity);
			this.InitializeTextBoxUriValidation(tbPublisherUri, pbPublisherUriValidity);
		}

		private void InitializeTextBox(System.Windows.Forms.TextBox textBox)
		{
			// One-shot debounce timer, created stopped. Its callback runs on a thread-pool thread,
			// so the work is marshalled to the UI thread and the disposal check is repeated there.
			Timer timer = new Timer((object o) =>
			{
				textBox.Invoke(new Action(() =>
				{
					if (this.Disposing || this.IsDisposed)
						return;
					this.TextBox_TextChanged(textBox, EventArgs.Empty);
				}));
			});
			textBox.LostFocus += (object sender, EventArgs e) =>
			{
				if (this.Disposing || this.IsDisposed)
					return;
				// Cancels the pending tick and reports at once instead of waiting.
				timer.Change(Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
				this.TextBox_TextChanged(textBox, EventArgs.Empty);
			};
			textBox.TextChanged += (object sender, EventArgs e) =>
			{
				if (this.Disposing || this.IsDisposed)
					return;
				// Each keystroke restarts the countdown; keys at 0.0 s, 0.4 s and 0.9 s give one
				// report near 1.9 s.
				timer.Change(TimeSpan.FromSeconds(1), Timeout.InfiniteTimeSpan);
			};
			this.Disposed += (object sender, EventArgs e) =>
			{
				timer.Change(Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
				timer.Dispose();
			};
		}

		private void InitializeTextBoxUriValidation(System.Windows.Forms.TextBox textBox, System.Windows.Forms.PictureBox pictureBox)
		{
			textBox.TextChanged += (object sender, EventArgs e) =>
			{
				// Empty text shows a disabled tick, a well-formed absolute URI shows a tick, and
				// anything else a cross; a host name without a scheme is relative, so it gets a
				// cross.
				if (string.IsNullOrEmpty(textBox.Text))
					pictureBox.Image = Resources.DisabledTick;
				else if (Uri.IsWellFormedUriString(textBox.Text, UriKind.Absolute))
					pictureBox.Image = Resources.Tick;
				else
					pictureBox.Image = Resources.Cross;
			};
		}

		/// <summary>
		/// Cancelling changes nothing; a picked file replaces the icon, which is later encoded as
		/// PNG.
		/// </summary>
		private void pbIcon_Click(object sender, EventArgs e)
		{
			if (this.ofdIcon.ShowDialog() != System.Windows.Forms.DialogResult.OK)
				return;
			this.pbIcon.Image = Image.FromFile(this.ofdIcon.FileName);
			this.OnComplexPropertyChanged();
		}

		private void btChangeIcon_Click(object sender, EventArgs e)
		{
			if (this.ofdIcon.ShowDialog() != System.Windows.Forms.DialogResult.OK)
				return;
			this.pbIcon.Image = Image.FromFile(this.ofdIcon.FileName);
			this.OnComplexPropertyChanged();
		}

		/// <summary>
		/// Reports only when Modified is set, which user edits set but code assigning Text does
		/// not, so SetPropertyValue raises nothing. Clearing it stops the timer tick and LostFocus
		/// from reporting one edit twice.
		/// </summary>
		private void TextBox_TextChanged(object sender, EventArgs e)
		{
			System.Windows.Forms.TextBox textBox = sender as System.Windows.Forms.TextBox;
			if (!textBox.Modified)
				return;
			this.OnComplexPropertyChanged();
			textBox.Modified = false;
		}

		public string ImageToBase64(Image image, System.Drawing.Imaging.ImageFormat format)
		{
			using (MemoryStream ms = new MemoryStream())
			{
				image.Save(ms, format);
				return Convert.ToBase64String(ms.ToArray());
			}
		}

		/// <summary>
		/// The stream stays open because an Image loaded from a stream needs that stream for the
		/// image's lifetime.
		/// </summary>
		public Image Base64ToImage(string base64String)
		{
			Byte[] bytes = Convert.FromBase64String(base64String);
			MemoryStream ms = new MemoryStream(bytes, 0, bytes.Length);
			ms.Write(bytes, 0, bytes.Length);
			return Image.FromStream(ms, true);
		}

		public override string GetPropertyValue()
		{
			if (this._extendedMetadata == null)
				this._extendedMetadata = new ExtendedMetadata();
			this._extendedMetadata.Description = this.tbDescription.Text;
			this._extendedMetadata.Publisher = this.tbPublisher.Text;
			Uri helpUri = null;
			// Text that is not a well-formed absolute URI, such as docs/help, is stored as null
			// rather than rejected.
			if (Uri.IsWellFormedUriString(this.tbHelpUri.Text, UriKind.Absolute))
				helpUri = new Uri(this.tbHelpUri.Text);
			this._extendedMetadata.HelpUri = helpUri;
			Uri publisherUri = null;
			if (Uri.IsWellFormedUriString(this.tbPublisherUri.Text, UriKind.Absolute))
				publisherUri = new Uri(this.tbPublisherUri.Text);
			this._extendedMetadata.PublisherUri = publisherUri;
			string icon = null;
			// Compared by reference: only the placeholder instance yields a null Base64Icon.
			if (this.pbIcon.Image != this._noExtensionIcon)
				icon = ImageToBase64(this.pbIcon.Image, System.Drawing.Imaging.ImageFormat.Png);
			this._extendedMetadata.Base64Icon = icon;
			return this.SerializeExtendedMetadata();
		}

		public override async Task SetPropertyValue(string propertyValue)
		{
			// Deserializing first makes _extendedMetadata non-null; empty input gives an empty
			// object, so the placeholder icon and blank boxes appear. Nothing is awaited.
			this.DeserializeExtendedMetadata(propertyValue);
			this.pbIcon.Image = _extendedMetadata.Base64Icon != null ?
				this.Base64ToImage(_extendedMetadata.Base64Icon) : this._noExtensionIcon;
			this.tbDescription.Text = _extendedMetadata.Description;
			this.tbHelpUri.Text = _extendedMetadata.HelpUri != null ?
				_extendedMetadata.HelpUri.ToString() : string.Empty;
			this.tbPublisher.Text = _extendedMetadata.Publisher;
			this.tbPublisherUri.Text = _extendedMetadata.PublisherUri != null ?
				_extendedMetadata.PublisherUri.ToString() : string.Empty;
		}

		#endregion

		#region Private methods

		private void DeserializeExtendedMetadata(string propertyValue)
		{
			if (!string.IsNullOrEmpty(propertyValue))
			{
				var serializer = new DataContractSerializer(typeof(ExtendedMetadata));
				using (var ms = new MemoryStream())
				{
					// Malformed XML throws here; the rewound copy feeds the serializer.
					XElement xElement = XElement.Parse(propertyValue);
					xElement.Save(ms);
					ms.Flush();
					ms.Seek(0, SeekOrigin.Begin);
					this._extendedMetadata = (ExtendedMetadata)serializer.ReadObject(ms);
				}
			}
			else
				_extendedMetadata = new ExtendedMetadata();
		}

		private string SerializeExtendedMetadata()
		{
			// Single() requires exactly one DataContractAttribute on ExtendedMetadata.
			var dataContractAttribute =
				(DataContractAttribute)typeof(ExtendedMetadata).GetCustomAttributes(
					typeof(DataContractAttribute), true).Single();
			var serializer = new DataContractSerializer(typeof(ExtendedMetadata));
			using (var ms = new MemoryStream())
			{
				var xmlWriterSettings = new XmlWriterSettings {
					Indent = true,
					OmitXmlDeclaration = true
				};
				using (XmlWriter xmlWriter = XmlWriter.Create(ms, xmlWriterSettings))
				{
					// The temporary root is dropped on reload: FirstNode returns only the metadata
					// element, which carries its own x namespace declaration.
					xmlWriter.WriteStartElement("root");

					xmlWriter.WriteAttributeString("xmlns", "x", null, dataContractAttribute.Namespace);
					serializer.WriteStartObject(xmlWriter, this._extendedMetadata);
					xmlWriter.WriteAttributeString("xmlns", "x", null,
						dataContractAttribute.Namespace);
					serializer.WriteObjectContent(xmlWriter, this._extendedMetadata);
					serializer.WriteEndObject(xmlWriter);

					xmlWriter.WriteEndElement();
				}
				ms.Flush();
				ms.Seek(0, SeekOrigin.Begin);
				XElement xElement = XElement.Load(ms);
				return xElement.FirstNode.ToString();
			}
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && (this.components != null))
				this.components.Dispose();
			base.Dispose(disposing);
		}

		private void InitializeComponent()
		{
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(UCExtendedMetadata));
            this.lblDescription = new System.Windows.Forms.Label();
            this.tbDescription = new System.Windows.Forms.TextBox();
            this.lblPublisher = new System.Windows.Forms.Label();
            this.tbPublisher = new System.Windows.Forms.TextBox();
            this.lblPublisherUri = new System.Windows.Forms.Label();
            this.tbPublisherUri = new System.Windows.Forms.TextBox();
            this.pbIcon = new System.Windows.Forms.PictureBox();
            this.lblIcon = new System.Windows.Forms.Label();
            this.ofdIcon = new System.Windows.Forms.OpenFileDialog();
            this.tbHelpUri = new System.Windows.Forms.TextBox();
            this.lblHelpUri = new System.Windows.Forms.Label();
            this.btChangeIcon = new System.Windows.Forms.Button();
            this.pbPublisherUriValidity = new System.Windows.Forms.PictureBox();
            this.pbHelpUriValidity = new System.Windows.Forms.PictureBox();
            ((System.ComponentModel.ISupportInitialize)(this.pbIcon)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.pbPublisherUriValidity)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.pbHelpUriValidity)).BeginInit();
            this.SuspendLayout();
            // 
            // lblDescription
            // 
            resources.ApplyResources(this.lblDescription, "lblDescription");
            this.lblDescription.Name = "lblDescription";
            // 
            // tbDescription
            // 
            resources.ApplyResources(this.tbDescription, "tbDescription");
            this.tbDescription.Name = "tbDescription";
            // 
            // lblPublisher
            // 
            resources.ApplyResources(this.lblPublisher, "lblPublisher");
            this.lblPublisher.Name = "lblPublisher";
            // 
            // tbPublisher
            // 
            resources.ApplyResources(this.tbPublisher, "tbPublisher");
            this.tbPublisher.Name = "tbPublisher";
            // 
            // lblPublisherUri
            // 
            resources.ApplyResources(this.lblPublisherUri, "lblPublisherUri");
            this.lblPublisherUri.Name = "lblPublisherUri";
            // 
            // tbPublisherUri
            // 
            resources.ApplyResources(this.tbPublisherUri, "tbPublisherUri");
            this.tbPublisherUri.Name = "tbPublisherUri";
            // 
            // pbIcon
            // 
            this.pbIcon.Image = this._noExtensionIcon;
            resources.ApplyResources(this.pbIcon, "pbIcon");
            this.pbIcon.Name = "pbIcon";
            this.pbIcon.TabStop = false;
            this.pbIcon.Click += new System.EventHandler(this.pbIcon_Click);
            // 
            // lblIcon
            // 
            resources.ApplyResources(this.lblIcon, "lblIcon");
            this.lblIcon.Name = "lblIcon";
            // 
            // ofdIcon
            // 
            resources.ApplyResources(this.ofdIcon, "ofdIcon");
            // 
            // tbHelpUri
            // 
            resources.ApplyResources(this.tbHelpUri, "tbHelpUri");
            this.tbHelpUri.Name = "tbHelpUri";
            // 
            // lblHelpUri
            // 
            resources.ApplyResources(this.lblHelpUri, "lblHelpUri");
            this.lblHelpUri.Name = "lblHelpUri";
            // 
            // btChangeIcon
            // 
            resources.ApplyResources(this.btChangeIcon, "btChangeIcon");
            this.btChangeIcon.Name = "btChangeIcon";
            this.btChangeIcon.UseVisualStyleBackColor = true;
            this.btChangeIcon.Click += new System.EventHandler(this.btChangeIcon_Click);
            // 
            // pbPublisherUriValidity
            // 
            this.pbPublisherUriValidity.Image = global::Melreza.WebStore.Extensibility.Properties.Resources.DisabledTick;
            resources.ApplyResources(this.pbPublisherUriValidity, "pbPublisherUriValidity");
            this.pbPublisherUriValidity.Name = "pbPublisherUriValidity";
            this.pbPublisherUriValidity.TabStop = false;
            // 
            // pbHelpUriValidity
            // 
            this.pbHelpUriValidity.Image = global::Melreza.WebStore.Extensibility.Properties.Resources.DisabledTick;
            resources.ApplyResources(this.pbHelpUriValidity, "pbHelpUriValidity");
            this.pbHelpUriValidity.Name = "pbHelpUriValidity";
            this.pbHelpUriValidity.TabStop = false;
            // 
            // $this
            // 
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.pbHelpUriValidity);
            this.Controls.Add(this.pbPublisherUriValidity);
            this.Controls.Add(this.btChangeIcon);
            this.Controls.Add(this.tbHelpUri);
            this.Controls.Add(this.lblHelpUri);
            this.Controls.Add(this.lblIcon);
            this.Controls.Add(this.pbIcon);
            this.Controls.Add(this.tbPublisherUri);
            this.Controls.Add(this.lblPublisherUri);
            this.Controls.Add(this.tbPublisher);
            this.Controls.Add(this.lblPublisher);
            this.Controls.Add(this.tbDescription);
            this.Controls.Add(this.lblDescription);
            this.Name = "UCExtendedMetadata";
            ((System.ComponentModel.ISupportInitialize)(this.pbIcon)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.pbPublisherUriValidity)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.pbHelpUriValidity)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

		}

		#endregion

	}
}
