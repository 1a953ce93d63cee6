/*
 * Links a list of SWIDs to an ActivationToolForm created at construction from the application
 * settings, passing itself to the factory as the IApplicationSharedAction. The public Start
 * methods show the form where needed and forward the SWIDs and a language id to it. When
 * LicenseValidationResult receives a ValidationResult, the license XML files it lists are read
 * into License objects, with expired or unreadable ones dropped. The resulting list is raised
 * through eOnLicensesAvailable. Dispose closes and releases the form, after which the guarded
 * methods do nothing.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Xml;

using Pridelio.Shared;
using Pridelio.ActivationTool;
using Logger;
using Pridelio.Utility;

namespace Pridelio.Licensing
{
    public class LicenseHelper : IApplicationSharedAction, IDisposable
    {
        #region Members
        /// <summary>
        /// The SWIDs given at construction; they are forwarded to every activation-type process and
        /// returned by GetSWIDs.
        /// </summary>
        string[] _swids;
        /// <summary>
        /// Null after Dispose; the guarded methods check this and IsDisposed before touching the
        /// form.
        /// </summary>
        ActivationToolForm _licWin = null;
        #endregion Members

        #region Methods
        /// <summary>
        /// The form is created here from ConfigurationManager.AppSettings, so the app configuration
        /// must be readable at construction.
        /// </summary>
        public LicenseHelper(string[] swids)
        {
            _swids = swids;
            _licWin = ActivationToolForm.CreateActivationToolInstance(this, ConfigurationManager.AppSettings);
        }
        #endregion Methods

        #region Events
        /// <summary>
        /// Raised by LicenseValidationResult; when nothing subscribes, the license files are not
        /// parsed at all.
        /// </summary>
        public event LicensesAvailableHandler eOnLicensesAvailable;
        #endregion Events

        #region Public Functions
        /// <summary>
        /// Asks the form to refresh licenses; QueryLicenses does the same.
        /// </summary>
        public void StartUpdateLicenseFromInternet()
        {
            if (_licWin == null || _licWin.IsDisposed)
            {
                return;
            }

            _licWin.StartUpdateLicensesProcess();
        }

        #region Generic Validation
        /// <summary>
        /// Shows the form and hides it at once, leaving it hidden. Unlike
        /// StartGenericValidationProcess, it makes no validation call.
        /// </summary>
        public void StartGUIGenericValidationProcess()
        {
            if (_licWin == null || _licWin.IsDisposed)
            {
                return;
            }
            _licWin.Show();
            _licWin.Hide();
        }

        public void StartGenericValidationProcess()
        {
            if (_licWin == null || _licWin.IsDisposed)
            {
                return;
            }
            
            _licWin.PerformGenericValidation();
        }
        #endregion Generic Validation


        /// <summary>
        /// When the form is gone, this only returns; it does not stop the caller from continuing.
        /// </summary>
        private void UpdateUI()
        {
            if (_licWin == null || _licWin.IsDisposed)
            {
                return;
            }
            _licWin.Show();
            _licWin.BringToFront();
        }

        #region Activation Processes
        /// <summary>
        /// The parameterless overloads take the language id from the app setting keyed by
        /// Resources.KeyForTimeZone; if that key is missing, they pass null.
        /// </summary>
        public void StartActivationProcess()
        {
            StartActivationProcess(ConfigurationManager.AppSettings[Resources.KeyForTimeZone]);
        }

        public void StartActivationProcess(string LanguageID)
        {
            UpdateUI();
            _licWin.StartActivationProcess(_swids, LanguageID);
        }

        public void StartReActivationProcess()
        {
            StartReActivationProcess(ConfigurationManager.AppSettings[Resources.KeyForTimeZone]);
        }

        public void StartReActivationProcess(string LanguageID)
        {
            UpdateUI();
            _licWin.StartReactivationProcess(_swids, LanguageID);
        }

        public void StartCancellationProcess()
        {
            StartCancellationProcess(ConfigurationManager.AppSettings[Resources.KeyForTimeZone]);
        }

        public void StartCancellationProcess(string LanguageID)
        {
            UpdateUI();
            _licWin.StartCancellationProcess(_swids, LanguageID);
        }

        public void StartBindingProcess()
        {
            StartBindingProcess(ConfigurationManager.AppSettings[Resources.KeyForTimeZone]);
        }

        public void StartBindingProcess(string LanguageID)
        {
            UpdateUI();
            _licWin.StartBindingProcess(_swids, LanguageID);
        }

        public void StartUninstallationProcess()
        {
            StartUninstallationProcess(ConfigurationManager.AppSettings[Resources.KeyForTimeZone]);
        }

        public void StartUninstallationProcess(string LanguageID)
        {
            UpdateUI();
            _licWin.StartUninstallationProcess(_swids, LanguageID);
        }
        #endregion Activation Processes

        public void QueryLicenses()
        {
            if (_licWin == null || _licWin.IsDisposed)
            {
                return;
            }
            _licWin.StartUpdateLicensesProcess();
        }

        /// <summary>
        /// Builds the list handed to subscribers from the file paths in result.Licenses. Each file
        /// is parsed inside its own try, so a bad file costs only its license. An empty list is
        /// returned when Licenses is null.
        /// </summary>
        private List<License> UpdateLocalLicenseData(ValidationResult result)
        {
            License l;
            XmlDocument doc;
            XmlNode timeNode;
            XmlNode userNode;
            XmlNode productIdNode;
            XmlNode productNameNode;
            XmlNode licUserNameNode;
            string dateConvert;
            List<License> availableLicenseList = new List<License>();

            Logger.LoggerClient.Log.LogInformation("Pridelio.Licensing.LicenseHelper::UpdateLocalLicenseData", new string[] { "\t" + DateTime.Now.ToString() + "\r\n" });

            //print current culture for debugging purposes
            try
            {
                // A failure while logging the culture is logged in turn, and parsing continues.
                CultureInfo currentCulture = Thread.CurrentThread.CurrentCulture;

                Logger.LoggerClient.Log.LogInformation("Pridelio.Licensing.LicenseHelper::UpdateLocalLicenseData", new string[] { "\t" + currentCulture.ToString() + "\r\n" });
            }
            catch (Exception e)
            {
                Logger.LoggerClient.Log.LogError("Pridelio.Licensing.LicenseHelper::UpdateLocalLicenseData", new string[] { "\tFailed to print local time" });
                Logger.LoggerClient.Log.LogError("Pridelio.Licensing.LicenseHelper::UpdateLocalLicenseData", new string[] { "--> " + e.ToString() });
            }
            Logger.LoggerClient.Log.LogInformation("Pridelio.Licensing.LicenseHelper::UpdateLocalLicenseData", new string[] { "\t" + "Parsing Licenses" });

            // Dates are parsed with en-GB rather than the thread culture, so numeric day/month
            // text is read day first on any machine.
            CultureInfo culture = new CultureInfo(@"en-GB");
            if (result.Licenses == null)
            {
                Logger.LoggerClient.Log.LogInformation("Pridelio.Licensing.LicenseHelper::UpdateLocalLicenseData", new string[] { "\t" + "No licences found" });
                return availableLicenseList;
            }

            Logger.LoggerClient.Log.LogInformation("Pridelio.Licensing.LicenseHelper::UpdateLocalLicenseData", new string[] { "\t" + "Found Licences - " + result.Licenses.Count });
            foreach (string path in result.Licenses)
            {
                // Each path gets a fresh License, and only licenses that reach Add end up in the
                // list.
                l = new License();
                try
                {
                    #region Parse License
                    doc = new XmlDocument();
                    doc.Load(path);

                    XmlNode hashRootElement = doc.SelectSingleNode(@"/License/HashList");
                    if ((hashRootElement != null) && (hashRootElement.InnerText != string.Empty))
                    {
                        // Empty segments between '|' are dropped, so "a||b|" yields two hashes.
                        l.hashList = hashRootElement.InnerText.Split(new char[] { '|' }, StringSplitOptions.RemoveEmptyEntries);
                    }

                    XmlNode clientFeatures = doc.SelectSingleNode(@"/License/ClientFeatures");
                    if ((clientFeatures != null) && (clientFeatures.InnerText != string.Empty))
                    {
                        try
                        {
                            // A non-numeric value is ignored, and the field keeps 0.
                            l.pronounceClientFeature = int.Parse(clientFeatures.InnerText);
                        }
                        catch
                        {
                            //ignore exception
                        }
                    }

                    // Only the exact lowercase text "false" marks a license as not time-limited;
                    // any other text, including "False", takes the time-limited branch. A missing
                    // node makes InnerText throw, and the outer catch skips the license.
                    if (doc.SelectSingleNode(@"/License/ExpirationDate/IsTimeLimited").InnerText == @"false")
                    {
                        l.IsTimeLimited = false;
                    }
                    else
                    {
                        l.IsTimeLimited = true;

                        timeNode = doc.SelectSingleNode(@"/License/ExpirationDate/Date");

                        dateConvert = timeNode.InnerText;
                        // Replacing the 'T' separator with a space lets ISO-style date-time text
                        // parse under the en-GB culture.
                        dateConvert = dateConvert.Replace('T', ' ');
                        l.ExpirationDate = DateTime.Parse(dateConvert, culture);

                        Logger.LoggerClient.Log.LogInformation("Pridelio.Licensing.LicenseHelper::UpdateLocalLicenseData", new string[] { "\r\nLicense Expiration Date: " + l.ExpirationDate.ToString() + " orgData: " + dateConvert + "\r\n" });

                        // Adds one day of grace: a license is dropped only after a full day has
                        // passed since its expiration moment. The continue skips it with an
                        // information log, not an error.
                        if (l.ExpirationDate.AddDays(1.0) < DateTime.Now)
                        {
                            Logger.LoggerClient.Log.LogInformation("Pridelio.Licensing.LicenseHelper::UpdateLocalLicenseData", new string[] { "Expired... Did not add to license list - Expiration Date: " + l.ExpirationDate.ToString() + " orgData: " + dateConvert + "\r\n" });
                            continue;
                        }
                    }

                    userNode = doc.SelectSingleNode(@"/License/MaximumAvailableUsers");
                    // Exactly 999 marks the license as not user-limited; any other count, 0
                    // included, makes it user-limited. Non-numeric text throws, and the license is
                    // skipped.
                    l.AllowedUsers = Convert.ToInt32(userNode.InnerText, 10);
                    if (l.AllowedUsers == 999)
                    {
                        l.IsUserLimited = false;
                    }
                    else
                    {
                        l.IsUserLimited = true;
                    }

                    // These nodes are mandatory: if one is missing, InnerText throws and the catch
                    // below skips the license.
                    productIdNode = doc.SelectSingleNode(@"/License/AssociatedProducts/PrimaryProductSWID");
                    l.ProductId = productIdNode.InnerText;

                    XmlNode productCodeNode = doc.SelectSingleNode(@"/License/AssociatedProducts/PrimaryProductCode");
                    l.ProductCode = productCodeNode.InnerText;
                    productNameNode = doc.SelectSingleNode(@"/License/LicenseName"); //license name
                    l.LicenseName = productNameNode.InnerText;
                    licUserNameNode = doc.SelectSingleNode(@"License/AssociatedLicensee/LegalName"); //customer name/organization
                    l.LicenseUser = licUserNameNode.InnerText;
                    #endregion Parse License

                    FileInfo info = new FileInfo(path);
                    // The installation id is the file name without its extension: "12.xml" gives
                    // 12. A non-numeric name throws and skips the license, and Replace removes
                    // every occurrence of the extension text.
                    l.InstallationId = int.Parse(info.Name.Replace(info.Extension, string.Empty));

                    Logger.LoggerClient.Log.LogInformation("Pridelio.Licensing.LicenseHelper::UpdateLocalLicenseData", new string[] { "\tLicense found: " + l.ProductId });

                    availableLicenseList.Add(l);
                }
                catch (Exception e)
                {
                    // Every parse failure, not only a missing file, is logged under this message,
                    // and the loop moves on to the next path.
                    Logger.LoggerClient.Log.LogError("Pridelio.Licensing.LicenseHelper::UpdateLocalLicenseData", new string[] { @"Could not find license" });
                    Logger.LoggerClient.Log.LogError("Pridelio.Licensing.LicenseHelper::UpdateLocalLicenseData", new string[] { "--> " + e.ToString() });
                }
            }
            return availableLicenseList;
        }

        /// <summary>
        /// Parses nothing when no one subscribes. Otherwise it raises the event synchronously with
        /// the raw result and the parsed list.
        /// </summary>
        public void LicenseValidationResult(ValidationResult result)
        {
            if (this.eOnLicensesAvailable == null)
            {
                return;
            }
            
            this.eOnLicensesAvailable(result, this.UpdateLocalLicenseData(result));
        }

        public string[] GetSWIDs()
        {
            // Returns the array held by this instance, so changes made through it affect later
            // processes.
            return this._swids;
        }

        public void Dispose()
        {
            // A second call finds _licWin null and returns; the form is closed before it is
            // disposed.
            if (this._licWin == null || this._licWin.IsDisposed)
            {
                return;
            }
            this._licWin.Close();
            this._licWin.Dispose();
            this._licWin = null;
        }
        #endregion Public Functions

        #region Delegates and Handlers
        /// <summary>
        /// availableLicenses holds only the parsed, unexpired licenses, and may be empty.
        /// </summary>
        public delegate void LicensesAvailableHandler(ValidationResult result, List<License> availableLicenses);
        #endregion Delegates and Handlers
    }
}
