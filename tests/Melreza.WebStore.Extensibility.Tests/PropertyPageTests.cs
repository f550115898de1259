/*
 * Drives the property page through Windows Forms. The first test shows a PropertiesWindow and
 * pumps messages until the page has loaded. It then checks the seller list read from the services
 * and the timeout's formatting and key filtering, edits three settings, applies them, and reads
 * the project configuration. The second test round-trips extended-metadata XML through
 * UCExtendedMetadata: saved output must read back unchanged, and an empty value yields a default
 * document.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Melreza.WebStore.Extensibility.Project.PropertyPages;
using Microsoft.VisualStudio;
using VisualStudioHost;
using Xunit;

namespace Melreza.WebStore.Extensibility.Tests
{
    [Collection("Services")]
    public class PropertyPageTests
    {
        private readonly ServicesFixture _services;

        public PropertyPageTests(ServicesFixture services)
        {
            this._services = services;
        }

        [Fact]
        public void PageShowsTheSettingsAndAppliesEdits()
        {
            // With this context, awaits inside the page resume on this thread, where Pump runs the
            // messages.
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            HostedProject hosted = TestProject.Open("<ServicesPath>" + this._services.ServicesPath + "</ServicesPath><SellerId>" + TestProject.Acme.ToString("B") + "</SellerId><DeployTimeout>30000</DeployTimeout>");
            using (PropertiesWindow window = new PropertiesWindow(hosted.Project))
            {
                window.Show();
                ComboBox sellers = Find<ComboBox>(window, "cbxSellerId");
                TextBox deployTimeout = Find<TextBox>(window, "tbxDeployTimeout");
                // A filled timeout box is the sign that the page has finished loading.
                TestProject.Pump(() => deployTimeout.Text.Length > 0);

                // The combo's two items match the two sellers in the fixture's sellers file.
                Assert.Equal(2, sellers.Items.Count);
                Assert.Equal(TestProject.Acme, sellers.SelectedValue);
                // The box shows the value in N0 format of the current culture, for example
                // "30,000" under en-US.
                Assert.Equal(30000.ToString("N0"), deployTimeout.Text);
                Assert.Equal("SampleExtension", Find<TextBox>(window, "tbxName").Text);
                // S_FALSE means not dirty, so loading alone must not mark the page changed.
                Assert.Equal(VSConstants.S_FALSE, window.Page.IsPageDirty());

                deployTimeout.Text = "99999999999";
                deployTimeout.Text = "12a";
                // Setting Text directly keeps "12a", so filtering happens on key presses, not on
                // assignment.
                Assert.Equal("12a", deployTimeout.Text);
                KeyPressEventArgs backspace = new KeyPressEventArgs('\b'), letter = new KeyPressEventArgs('a');
                // OnKeyPress is protected, so reflection calls it to run the box's KeyPress
                // handling. A backspace keeps its KeyChar, while a letter has it cleared to '\0'.
                MethodInfo onKeyPress = typeof(Control).GetMethod("OnKeyPress", BindingFlags.NonPublic | BindingFlags.Instance);
                onKeyPress.Invoke(deployTimeout, new object[] { backspace });
                onKeyPress.Invoke(deployTimeout, new object[] { letter });
                Assert.Equal('\b', backspace.KeyChar);
                Assert.Equal('\0', letter.KeyChar);
                deployTimeout.Text = "12345";
                sellers.SelectedValue = TestProject.Globex;
                Find<CheckBox>(window, "cbxIsPlatformExtension").Checked = true;
                // Plain "12345" is shown reformatted as N0, for example "12,345".
                Assert.Equal(12345.ToString("N0"), deployTimeout.Text);
                // S_OK now reports the page as dirty after the three edits.
                Assert.Equal(VSConstants.S_OK, window.Page.IsPageDirty());
                window.ApplyAndClose();
            }

            // The configuration gets the plain number, not the formatted text. The seller is
            // stored in "B" format and the checkbox as "True".
            Assert.Equal("12345", hosted.Project.Configuration["DeployTimeout"]);
            Assert.Equal(TestProject.Globex.ToString("B"), hosted.Project.Configuration["SellerId"]);
            Assert.Equal("True", hosted.Project.Configuration["IsPlatformExtension"]);
        }

        [Fact]
        public async Task ExtendedMetadataRoundTrips()
        {
            string icon;
            using (UCExtendedMetadata control = new UCExtendedMetadata())
            using (Bitmap bitmap = new Bitmap(2, 2))
                icon = control.ImageToBase64(bitmap, ImageFormat.Png);
            string saved = await RoundTrip("<x:Package.ExtendedMetadata xmlns:x=\"http://schemas.melreza.org/Extensions/1.0/\"><x:Description>Sample</x:Description>"
                + "<x:Publisher>Melreza</x:Publisher><x:PublisherUri>http://publisher.example/</x:PublisherUri><x:HelpUri>help</x:HelpUri><x:Icon>" + icon + "</x:Icon></x:Package.ExtendedMetadata>");
            Assert.Contains("<x:Icon>", saved);
            Assert.Contains("<x:Description>Sample</x:Description>", saved);
            Assert.Contains("<x:Publisher>Melreza</x:Publisher>", saved);
            Assert.Contains("<x:PublisherUri>http://publisher.example/</x:PublisherUri>", saved);
            // The HelpUri value "help" comes back as a nil element, while the absolute
            // PublisherUri is kept.
            Assert.Contains("<x:HelpUri i:nil=\"true\" />", saved);
            // The saved form is stable: loading it and saving again gives the same string.
            Assert.Equal(saved, await RoundTrip(saved));

            // An empty value yields a document with an empty Description and a nil Icon, which is
            // stable too.
            string empty = await RoundTrip(string.Empty);
            Assert.Contains("<x:Description></x:Description>", empty);
            Assert.Contains("<x:Icon i:nil=\"true\" />", empty);
            Assert.Equal(empty, await RoundTrip(empty));
        }

        private static async Task<string> RoundTrip(string value)
        {
            // A new control for each call, so no state carries from one round trip to the next.
            // SetPropertyValue is awaited before reading the value back.
            using (UCExtendedMetadata control = new UCExtendedMetadata())
            {
                await control.SetPropertyValue(value);
                return control.GetPropertyValue();
            }
        }

        private static T Find<T>(Control root, string name) where T : Control
        {
            // Searches all nested children. Single throws unless exactly one control has the name.
            return (T)root.Controls.Find(name, true).Single();
        }
    }
}
