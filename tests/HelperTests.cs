using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Pridelio.Shared;
using Xunit;

namespace Pridelio.Licensing.Tests
{
    public class HelperTests
    {
        /// <summary>
        /// heard grows by one list for each eOnLicensesAvailable the helper raises. The order of
        /// the entries is the order of the events.
        /// </summary>
        static List<List<License>> Listen(LicenseHelper helper)
        {
            List<List<License>> heard = new List<List<License>>();
            helper.eOnLicensesAvailable += (result, licenses) => heard.Add(licenses);
            return heard;
        }

        [Fact]
        public void GenericValidationParsesTheValidatedFiles()
        {
            using (Host host = new Host())
            using (LicenseHelper helper = new LicenseHelper(new[] { ProductCodes.STUDY_1200 }))
            {
                // No expiry and 999 users are given. The asserts below expect such a licence to
                // come back as not user-limited.
                host.License(42, ProductCodes.STUDY_1200, 999);
                // A registered file that is not a licence; the single licence expected in heard[0]
                // shows it is dropped.
                host.File("43.xml", "not a licence");
                List<List<License>> heard = Listen(helper);

                helper.StartGenericValidationProcess();
                // GUI validation reports a second list, so heard holds two lists.
                helper.StartGUIGenericValidationProcess();

                Assert.Equal(2, heard.Count);
                License license = Assert.Single(heard[0]);
                Assert.Equal(42, license.InstallationId);
                Assert.False(license.IsUserLimited);
                // hashList has length 2 because Host writes "a|b". pronounceClientFeature is 3
                // from ClientFeatures. ProductCode is "P" followed by the SWID, as Host.License
                // writes it.
                Assert.Equal(new object[] { ProductCodes.STUDY_1200, "P" + ProductCodes.STUDY_1200, "Licence 42", "Licensee", 2, 3 },
                    new object[] { license.ProductId, license.ProductCode, license.LicenseName, license.LicenseUser, license.hashList.Length, license.pronounceClientFeature });
                Assert.Equal(42, Assert.Single(heard[1]).InstallationId);
            }
        }

        [Fact]
        public void UpdateFromTheInternetIsRefused()
        {
            using (Host host = new Host())
            using (LicenseHelper helper = new LicenseHelper(new[] { ProductCodes.STUDY_1200 }))
            {
                host.License(1, ProductCodes.STUDY_1200, 10);
                List<List<License>> heard = Listen(helper);

                // A validated licence file exists, yet both calls are expected to report an empty
                // list.
                helper.StartUpdateLicenseFromInternet();
                helper.QueryLicenses();

                Assert.Equal(2, heard.Count);
                Assert.All(heard, Assert.Empty);
            }
        }

        [Fact]
        public void ActivationProcessesShowTheWindowAndAreRefused()
        {
            using (new Host())
            {
                // The helper is not in a using block because it is disposed mid-test, before the
                // window's state is checked.
                LicenseHelper helper = new LicenseHelper(new[] { ProductCodes.STUDY_1200 });
                List<List<License>> heard = Listen(helper);

                helper.StartActivationProcess();
                // The activation window must be the only open form, and StartActivationProcess
                // must leave it shown.
                Form window = Assert.Single(Application.OpenForms.Cast<Form>());
                Assert.True(window.Visible);
                helper.StartReActivationProcess();
                helper.StartCancellationProcess();
                helper.StartBindingProcess();
                helper.StartUninstallationProcess();
                helper.Dispose();

                // "At least five" leaves room for the validation the window runs when it loads. No
                // file was written here, so that report is empty like the rest.
                Assert.True(heard.Count >= 5);
                Assert.All(heard, Assert.Empty);
                Assert.True(window.IsDisposed);
            }
        }
    }
}
