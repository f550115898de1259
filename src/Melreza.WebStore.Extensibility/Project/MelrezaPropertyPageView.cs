/*
 * Provides the Windows Forms page for editing a project's services path, seller, assembly name,
 * deploy timeout, platform-extension flag and extended metadata. PropertyControlTable ties each
 * property name to its control. GetControlValue and SetControlValue convert values for the seller
 * combo and the timeout box, and pass every other control to the base class. The seller list is
 * filled by calling the services endpoint typed in the path box, so changing that path empties the
 * list until it is reloaded. The timeout is shown with current-culture digit grouping but returned
 * as plain invariant digits.
 */
using Melreza.WebStore.Client;
using Melreza.WebStore.Client.Internals;
using Melreza.WebStore.Extensibility.Project.PropertyPages;
using Melreza.WebStore.Extensibility.Properties;
using Melreza.WebStore.Services.Contract.Data.Administration;
using System;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.Linq.Expressions;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Melreza.WebStore.Extensibility.Project
{
    public class MelrezaPropertyPageView : PropertyPages.PageView
    {
        /// <summary>
        /// Built on first access to PropertyControlTable and then reused.
        /// </summary>
        private PropertyPages.PropertyControlTable _propertyControlTable;
        private IContainer components;
        private Label lblServicesPath;
        private Button btnTestServicePath;
        private TextBox tbxServicesPath;
        private PictureBox pbServicesPathValidity;
        private Label lblDeployTimeout;
        private TextBox tbxDeployTimeout;
        private Label lblSellerId;
        private Label lblIsPlatformExtension;
        private CheckBox cbxIsPlatformExtension;
        private Panel pnlSellerId;
        private UCExtendedMetadata ucExtendedMetadata;
        private TextBox tbxName;
        private Label lblName;
        private ComboBox cbxSellerId;
        private PictureBox pbReloadSellerStatus;
        private Button btnReloadSeller;
        private ToolTip toolTipName;
        private Panel pnlDeployTimeout;

        protected override PropertyPages.PropertyControlTable PropertyControlTable
        {
            get
            {
                // The controls must exist before they are added to the table. InitializeComponent
                // sets Name, so the Name check stops the designer code from running twice when
                // both this getter and the constructor reach it.
                if (this._propertyControlTable == null)
                {
                    this._propertyControlTable = new PropertyPages.PropertyControlTable();
                    if (string.IsNullOrEmpty(this.Name))
                        this.InitializeComponent();

                    this._propertyControlTable.Add("ServicesPath", this.tbxServicesPath);
                    this._propertyControlTable.Add("SellerId", this.cbxSellerId);
                    this._propertyControlTable.Add("AssemblyName", this.tbxName);
                    this._propertyControlTable.Add("DeployTimeout", this.tbxDeployTimeout);
                    this._propertyControlTable.Add("IsPlatformExtension", this.cbxIsPlatformExtension);
                    this._propertyControlTable.Add("ExtendedMetadata", this.ucExtendedMetadata);
                }
                return this._propertyControlTable;
            }
        }

        public MelrezaPropertyPageView(PropertyPages.IPageViewSite pageViewSite)
          : base(pageViewSite)
        {
            // Same guard as in PropertyControlTable: InitializeComponent sets Name, so it is
            // skipped if the getter has already built the controls.
            if (string.IsNullOrEmpty(this.Name))
                this.InitializeComponent();
        }

        private void PropertyPageView_Load(object sender, EventArgs e)
        {
            this.UpdatePanelsLayouts();
        }

        /// <summary>
        /// The path is only checked for being a well-formed absolute URI here. DisabledTick marks a
        /// path that looks valid but has not been tested. Any loaded sellers came from the previous
        /// endpoint, so the combo is emptied and disabled.
        /// </summary>
        private void tbxServicesPath_TextChanged(object sender, EventArgs e)
        {
            if (Uri.IsWellFormedUriString(this.tbxServicesPath.Text, UriKind.Absolute))
            {
                this.pbServicesPathValidity.Image = Resources.DisabledTick;
                this.btnReloadSeller.Enabled = true;
                this.btnTestServicePath.Enabled = true;
            }
            else
            {
                this.pbServicesPathValidity.Image = Resources.Cross;
                this.btnReloadSeller.Enabled = false;
                this.btnTestServicePath.Enabled = false;
            }

            this.cbxSellerId.DataSource = null;
            this.cbxSellerId.Enabled = false;
        }

        private async void pbServicesPathValidity_Click(object sender, EventArgs e)
        {
            await this.TestServicePathAsync();
        }

        private async void btnTestServicePath_Click(object sender, EventArgs e)
        {
            await this.TestServicePathAsync();
        }

        private async void pbReloadSellerStatus_Click(object sender, EventArgs e)
        {
            // A null SelectedValue, meaning there is no selection, gives a Guid? with no value,
            // and the list is then reloaded without reselecting anything.
            Guid? selectedSellerId = (Guid?)this.cbxSellerId.SelectedValue;
            if (selectedSellerId.HasValue)
            {
                try
                {
                    // Reloading clears DataSource and then restores the same seller. Detaching the
                    // handler keeps that from being reported as a property change. The finally
                    // block reattaches it even if the reload throws.
                    this.cbxSellerId.SelectedIndexChanged -= new EventHandler(this.cbxSellerId_SelectedIndexChanged);
                    await this.RefreshSellersAsync(selectedSellerId.Value);
                }
                finally
                {
                    this.cbxSellerId.SelectedIndexChanged += new EventHandler(this.cbxSellerId_SelectedIndexChanged);
                }
            }
            else
                await this.RefreshSellersAsync();
        }

        private async void btnReloadSeller_Click(object sender, EventArgs e)
        {
            // Same logic as pbReloadSellerStatus_Click: keep the current seller across the reload
            // without raising a property change.
            Guid? selectedSellerId = (Guid?)this.cbxSellerId.SelectedValue;
            if (selectedSellerId.HasValue)
            {
                try
                {
                    this.cbxSellerId.SelectedIndexChanged -= new EventHandler(this.cbxSellerId_SelectedIndexChanged);
                    await this.RefreshSellersAsync(selectedSellerId.Value);
                }
                finally
                {
                    this.cbxSellerId.SelectedIndexChanged += new EventHandler(this.cbxSellerId_SelectedIndexChanged);
                }
            }
            else
                await this.RefreshSellersAsync();
        }

        /// <summary>
        /// Only digits and backspace are allowed. Any other key has its KeyChar replaced with
        /// char.MinValue. Group separators are added by TextChanged, not typed by the user.
        /// </summary>
        private void tbxDeployTimeout_KeyPress(object sender, KeyPressEventArgs e)
        {
            if (!char.IsDigit(e.KeyChar) && e.KeyChar != '\b')
                e.KeyChar = char.MinValue;
        }

        /// <summary>
        /// Reformats the text with digit grouping and keeps the caret in place. Empty text, text
        /// above uint.MaxValue or other unparsable text is left as it is. Example in en-US: "123"
        /// with "4" typed after "1" becomes "1423" with the caret at 2. This is reformatted to
        /// "1,423", which is longer, and the character before index 2 changes from '4' to ','. The
        /// caret therefore moves to 3, which is still just after the '4'.
        /// </summary>
        private void tbxDeployTimeout_TextChanged(object sender, EventArgs e)
        {
            uint deployTimeout;
            if (!uint.TryParse(this.tbxDeployTimeout.Text, NumberStyles.AllowThousands, CultureInfo.CurrentCulture, out deployTimeout))
                return;
            int selectionStart = this.tbxDeployTimeout.SelectionStart;
            int textLength = this.tbxDeployTimeout.TextLength;
            char charBeforeSelection = this.tbxDeployTimeout.SelectionStart > 0 ? this.tbxDeployTimeout.Text[selectionStart - 1] : char.MinValue;
            this.tbxDeployTimeout.Text = deployTimeout.ToString("N0");
            // Setting Text from code resets Modified, so it is set again to keep this counted as a
            // user edit.
            this.tbxDeployTimeout.Modified = true;
            if (selectionStart == textLength)
                this.tbxDeployTimeout.SelectionStart = this.tbxDeployTimeout.TextLength;
            else if (textLength != this.tbxDeployTimeout.TextLength)
            {
                if ((this.tbxDeployTimeout.SelectionStart > 0 ? this.tbxDeployTimeout.Text[selectionStart - 1] : char.MinValue) != charBeforeSelection)
                {
                    if (textLength < this.tbxDeployTimeout.TextLength)
                        this.tbxDeployTimeout.SelectionStart = selectionStart + 1;
                    else
                        this.tbxDeployTimeout.SelectionStart = selectionStart - 1;
                }
            }
            else
                this.tbxDeployTimeout.SelectionStart = selectionStart;
        }

        private void cbxIsPlatformExtension_CheckedChanged(object sender, EventArgs e)
        {
            this.UpdatePanelsLayouts();
        }

        /// <summary>
        /// A platform extension has no seller, so the seller panel is hidden and the timeout panel
        /// takes its place. When the seller panel is shown, the timeout panel is pushed down by the
        /// vertical distance between the services-path box and the checkbox.
        /// </summary>
        private void UpdatePanelsLayouts()
        {
            this.pnlSellerId.Visible = !this.cbxIsPlatformExtension.Checked;
            this.pnlDeployTimeout.Top = this.pnlSellerId.Top;
            if (!this.pnlSellerId.Visible)
                return;
            this.pnlDeployTimeout.Top += this.cbxIsPlatformExtension.Top - this.tbxServicesPath.Top;
        }

        /// <summary>
        /// Reports the seller change to the base page. This handler is attached in
        /// InitializeControl and detached while the seller reload handlers run.
        /// </summary>
        private void cbxSellerId_SelectedIndexChanged(object sender, EventArgs e)
        {
            this.OnPropertyControlChanged(sender as Control);
        }

        /// <summary>
        /// A seller is returned in Guid "B" format, with braces, or as empty when nothing is
        /// selected. The timeout is parsed in the current culture and returned as invariant digits,
        /// so "12,345" becomes "12345". Unparsable timeout text gives an empty string.
        /// </summary>
        public override string GetControlValue(Control control)
        {
            if (control == this.cbxSellerId)
            {
                Guid? selectedSellerId = (Guid?)this.cbxSellerId.SelectedValue;
                return !selectedSellerId.HasValue ? string.Empty : selectedSellerId.Value.ToString("B");
            }
            if (control == this.tbxDeployTimeout)
            {
                uint result;
                return !uint.TryParse(this.tbxDeployTimeout.Text, NumberStyles.AllowThousands, CultureInfo.CurrentCulture, out result) ? string.Empty : result.ToString(CultureInfo.InvariantCulture);
            }
            return base.GetControlValue(control);
        }

        /// <summary>
        /// Setting the seller always reloads the list from the services path. A value that parses
        /// as a Guid, including the "B" form that GetControlValue produces, is then selected again.
        /// </summary>
        public override async Task SetControlValue(Control control, string value)
        {
            if (control == this.cbxSellerId)
            {
                this.cbxSellerId.DataSource = null;
                Guid result = Guid.Empty;
                if (Guid.TryParse(value, out result))
                    await this.RefreshSellersAsync(result);
                else
                    await this.RefreshSellersAsync();
            }
            else
                await base.SetControlValue(control, value);
        }

        /// <summary>
        /// The seller combo wires its own SelectedIndexChanged handler instead of the base wiring,
        /// so the reload handlers can detach and reattach it.
        /// </summary>
        protected override void InitializeControl(Control control)
        {
            if (control == this.cbxSellerId)
                this.cbxSellerId.SelectedIndexChanged += new EventHandler(this.cbxSellerId_SelectedIndexChanged);
            else
                base.InitializeControl(control);
        }

        /// <summary>
        /// The selection is set only after the list has been reloaded, because SelectedValue needs
        /// the bound data to match against.
        /// </summary>
        private async Task RefreshSellersAsync(Guid requestedSellerId)
        {
            await this.RefreshSellersAsync();
            this.cbxSellerId.SelectedValue = requestedSellerId;
        }

        /// <summary>
        /// Locks the path and reload controls and shows the loader. It pings the heartbeat client
        /// before asking for the sellers. If the path is empty or not a well-formed absolute URI,
        /// nothing is loaded and the status icon is left unchanged. Any exception from the calls
        /// turns the validity icon into a cross and is swallowed. The combo is enabled only after a
        /// successful load. The finally block unlocks the controls and restores the reload icon.
        /// </summary>
        private async Task RefreshSellersAsync()
        {
            try
            {
                this.btnReloadSeller.Enabled = false;
                this.btnTestServicePath.Enabled = false;
                this.pbReloadSellerStatus.Enabled = false;
                this.pbServicesPathValidity.Enabled = false;
                this.tbxServicesPath.Enabled = false;
                this.pbReloadSellerStatus.Image = Resources.Loader;
                this.Cursor = Cursors.WaitCursor;
                this.cbxSellerId.DataSource = null;
                this.cbxSellerId.Enabled = false;
                string value = this.tbxServicesPath.Text;
                if (!string.IsNullOrEmpty(value) && Uri.IsWellFormedUriString(value, UriKind.Absolute))
                {
                    Uri uri = new Uri(value);
                    Seller[] sellers;
                    using (WebStoreContext context = new WebStoreContext(new WebStoreContextSettings(uri)))
                    {
                        await ((WebStoreContext<ICatalogServiceClient>)context).HeartBeatClient.PingAsync();
                        sellers = await ((WebStoreContext<ICatalogServiceClient>)context).AdministrationClient.GetSellersAsync();
                        // The member names are taken from lambda expressions, so the combo is
                        // bound to "Code" for display and "SellerId" for value.
                        this.cbxSellerId.DisplayMember = (((Expression<Func<Seller, string>>)(s => s.Code)).Body as MemberExpression).Member.Name;
                        this.cbxSellerId.ValueMember = (((Expression<Func<Seller, Guid>>)(s => s.SellerId)).Body as MemberExpression).Member.Name;
                        this.cbxSellerId.DataSource = sellers;
                        this.cbxSellerId.Enabled = true;
                    }
                    this.pbServicesPathValidity.Image = Resources.Tick;
                }
            }
            catch
            {
                this.pbServicesPathValidity.Image = Resources.Cross;
            }
            finally
            {
                this.btnReloadSeller.Enabled = true;
                this.btnTestServicePath.Enabled = true;
                this.pbReloadSellerStatus.Enabled = true;
                this.pbServicesPathValidity.Enabled = true;
                this.tbxServicesPath.Enabled = true;
                this.pbReloadSellerStatus.Image = Resources.reload;
                this.Cursor = Cursors.Default;
            }
        }

        /// <summary>
        /// Runs when the validity icon or the test button is clicked. Malformed text makes new Uri
        /// throw, which lands in the catch block. If DeploymentHandler.PingServicesPath fails, the
        /// full exception text is shown and seller reloading is disabled. After a successful ping,
        /// the sellers are loaded. Failures during loading are caught inside RefreshSellersAsync,
        /// so they do not reach this catch block.
        /// </summary>
        private async Task TestServicePathAsync()
        {
            try
            {
                this.btnReloadSeller.Enabled = false;
                this.btnTestServicePath.Enabled = false;
                this.pbReloadSellerStatus.Enabled = false;
                this.pbServicesPathValidity.Enabled = false;
                this.tbxServicesPath.Enabled = false;
                this.pbServicesPathValidity.Image = Resources.Loader;
                this.Cursor = Cursors.WaitCursor;
                await DeploymentHandler.PingServicesPath(new Uri(this.tbxServicesPath.Text));
                this.pbServicesPathValidity.Image = Resources.Tick;
                await this.RefreshSellersAsync();
                this.btnTestServicePath.Enabled = true;
                this.pbReloadSellerStatus.Enabled = true;
            }
            catch (Exception ex)
            {
                this.btnReloadSeller.Enabled = false;
                this.pbReloadSellerStatus.Enabled = false;
                this.pbServicesPathValidity.Image = Resources.Cross;
                MessageBox.Show(ex.ToString(), "Invalid services path", MessageBoxButtons.OK, MessageBoxIcon.Hand);
            }
            finally
            {
                this.btnTestServicePath.Enabled = true;
                this.pbServicesPathValidity.Enabled = true;
                this.tbxServicesPath.Enabled = true;
                this.Cursor = Cursors.Default;
            }
        }

        /// <summary>
        /// components holds the tooltip created in InitializeComponent.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && this.components != null)
                this.components.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// Designer layout. Sizes, positions and texts come from the form's resources. This method
        /// sets Name, which both InitializeComponent guards check, and it wires every event handler
        /// used above.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager componentResourceManager = new System.ComponentModel.ComponentResourceManager(typeof(MelrezaPropertyPageView));
            this.lblServicesPath = new Label();
            this.btnTestServicePath = new Button();
            this.tbxServicesPath = new TextBox();
            this.pbServicesPathValidity = new PictureBox();
            this.lblDeployTimeout = new Label();
            this.tbxDeployTimeout = new TextBox();
            this.lblSellerId = new Label();
            this.lblIsPlatformExtension = new Label();
            this.cbxIsPlatformExtension = new CheckBox();
            this.pnlSellerId = new Panel();
            this.pbReloadSellerStatus = new PictureBox();
            this.btnReloadSeller = new Button();
            this.cbxSellerId = new ComboBox();
            this.ucExtendedMetadata = new UCExtendedMetadata();
            this.tbxName = new TextBox();
            this.lblName = new Label();
            this.toolTipName = new ToolTip(this.components);
            this.pnlDeployTimeout = new Panel();
            ((ISupportInitialize)this.pbServicesPathValidity).BeginInit();
            this.pnlSellerId.SuspendLayout();
            ((ISupportInitialize)this.pbReloadSellerStatus).BeginInit();
            this.pnlDeployTimeout.SuspendLayout();
            this.SuspendLayout();
            componentResourceManager.ApplyResources(this.lblServicesPath, "lblServicesPath");
            this.lblServicesPath.Name = "lblServicesPath";
            componentResourceManager.ApplyResources(this.btnTestServicePath, "btnTestServicePath");
            this.btnTestServicePath.Name = "btnTestServicePath";
            this.btnTestServicePath.UseVisualStyleBackColor = true;
            this.btnTestServicePath.Click += new EventHandler(this.btnTestServicePath_Click);
            componentResourceManager.ApplyResources(this.tbxServicesPath, "tbxServicesPath");
            this.tbxServicesPath.Name = "tbxServicesPath";
            this.tbxServicesPath.TextChanged += new EventHandler(this.tbxServicesPath_TextChanged);
            this.pbServicesPathValidity.Image = Resources.DisabledTick;
            componentResourceManager.ApplyResources(this.pbServicesPathValidity, "pbServicesPathValidity");
            this.pbServicesPathValidity.Name = "pbServicesPathValidity";
            this.pbServicesPathValidity.TabStop = false;
            this.pbServicesPathValidity.Click += new EventHandler(this.pbServicesPathValidity_Click);
            componentResourceManager.ApplyResources(this.lblDeployTimeout, "lblDeployTimeout");
            this.lblDeployTimeout.Name = "lblDeployTimeout";
            componentResourceManager.ApplyResources(this.tbxDeployTimeout, "tbxDeployTimeout");
            this.tbxDeployTimeout.Name = "tbxDeployTimeout";
            this.tbxDeployTimeout.TextChanged += new EventHandler(this.tbxDeployTimeout_TextChanged);
            this.tbxDeployTimeout.KeyPress += new KeyPressEventHandler(this.tbxDeployTimeout_KeyPress);
            componentResourceManager.ApplyResources(this.lblSellerId, "lblSellerId");
            this.lblSellerId.Name = "lblSellerId";
            componentResourceManager.ApplyResources(this.lblIsPlatformExtension, "lblIsPlatformExtension");
            this.lblIsPlatformExtension.Name = "lblIsPlatformExtension";
            componentResourceManager.ApplyResources(this.cbxIsPlatformExtension, "cbxIsPlatformExtension");
            this.cbxIsPlatformExtension.Name = "cbxIsPlatformExtension";
            this.cbxIsPlatformExtension.UseVisualStyleBackColor = true;
            this.cbxIsPlatformExtension.CheckedChanged += new EventHandler(this.cbxIsPlatformExtension_CheckedChanged);
            this.pnlSellerId.Controls.Add(this.pbReloadSellerStatus);
            this.pnlSellerId.Controls.Add(this.btnReloadSeller);
            this.pnlSellerId.Controls.Add(this.cbxSellerId);
            this.pnlSellerId.Controls.Add(this.lblSellerId);
            componentResourceManager.ApplyResources(this.pnlSellerId, "pnlSellerId");
            this.pnlSellerId.Name = "pnlSellerId";
            this.pbReloadSellerStatus.Image = Resources.reload;
            componentResourceManager.ApplyResources(this.pbReloadSellerStatus, "pbReloadSellerStatus");
            this.pbReloadSellerStatus.Name = "pbReloadSellerStatus";
            this.pbReloadSellerStatus.TabStop = false;
            this.pbReloadSellerStatus.Click += new EventHandler(this.pbReloadSellerStatus_Click);
            componentResourceManager.ApplyResources(this.btnReloadSeller, "btnReloadSeller");
            this.btnReloadSeller.Name = "btnReloadSeller";
            this.btnReloadSeller.UseVisualStyleBackColor = true;
            this.btnReloadSeller.Click += new EventHandler(this.btnReloadSeller_Click);
            this.cbxSellerId.FormattingEnabled = true;
            componentResourceManager.ApplyResources(this.cbxSellerId, "cbxSellerId");
            this.cbxSellerId.Name = "cbxSellerId";
            componentResourceManager.ApplyResources(this.ucExtendedMetadata, "ucExtendedMetadata");
            this.ucExtendedMetadata.Name = "ucExtendedMetadata";
            componentResourceManager.ApplyResources(this.tbxName, "tbxName");
            this.tbxName.Name = "tbxName";
            this.tbxName.ReadOnly = true;
            this.toolTipName.SetToolTip(this.tbxName, componentResourceManager.GetString("tbxName.ToolTip"));
            componentResourceManager.ApplyResources(this.lblName, "lblName");
            this.lblName.Name = "lblName";
            this.toolTipName.IsBalloon = true;
            this.toolTipName.ToolTipIcon = ToolTipIcon.Info;
            this.pnlDeployTimeout.Controls.Add(this.lblDeployTimeout);
            this.pnlDeployTimeout.Controls.Add(this.tbxDeployTimeout);
            componentResourceManager.ApplyResources(this.pnlDeployTimeout, "pnlDeployTimeout");
            this.pnlDeployTimeout.Name = "pnlDeployTimeout";
            componentResourceManager.ApplyResources(this, "$this");
            this.AutoScaleMode = AutoScaleMode.Font;
            this.Controls.Add(this.pnlDeployTimeout);
            this.Controls.Add(this.tbxName);
            this.Controls.Add(this.lblName);
            this.Controls.Add(this.ucExtendedMetadata);
            this.Controls.Add(this.pnlSellerId);
            this.Controls.Add(this.cbxIsPlatformExtension);
            this.Controls.Add(this.lblIsPlatformExtension);
            this.Controls.Add(this.lblServicesPath);
            this.Controls.Add(this.tbxServicesPath);
            this.Controls.Add(this.pbServicesPathValidity);
            this.Controls.Add(this.btnTestServicePath);
            this.Name = "MelrezaPropertyPageView";
            this.Load += new EventHandler(this.PropertyPageView_Load);
            ((ISupportInitialize)this.pbServicesPathValidity).EndInit();
            this.pnlSellerId.ResumeLayout(false);
            this.pnlSellerId.PerformLayout();
            ((ISupportInitialize)this.pbReloadSellerStatus).EndInit();
            this.pnlDeployTimeout.ResumeLayout(false);
            this.pnlDeployTimeout.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
