// Stand-in for the maker's activation tool, a Windows Forms window. Generic validation reports the
// licence files in ValidatedLicenseFiles, which only a test's own call fills; the processes that
// would ask the maker's licence server (update, activation, reactivation, cancellation, binding,
// uninstallation) are refused: each reports a result with no licences.
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Windows.Forms;
using Pridelio.Shared;

namespace Pridelio.ActivationTool
{
    public class ActivationToolForm : Form
    {
        public static readonly List<string> ValidatedLicenseFiles = new List<string>();

        readonly IApplicationSharedAction _action;

        ActivationToolForm(IApplicationSharedAction action)
        {
            _action = action;
            Text = "Activation";
        }

        public static ActivationToolForm CreateActivationToolInstance(IApplicationSharedAction action, NameValueCollection settings)
        {
            return new ActivationToolForm(action);
        }

        /// <summary>The window validates the licence files when it first opens.</summary>
        protected override void OnLoad(System.EventArgs e)
        {
            base.OnLoad(e);
            PerformGenericValidation();
        }

        public void PerformGenericValidation()
        {
            _action.LicenseValidationResult(new ValidationResult { Licenses = new List<string>(ValidatedLicenseFiles) });
        }

        public void StartUpdateLicensesProcess()
        {
            Refuse();
        }

        public void StartActivationProcess(string[] swids, string languageId)
        {
            Refuse();
        }

        public void StartReactivationProcess(string[] swids, string languageId)
        {
            Refuse();
        }

        public void StartCancellationProcess(string[] swids, string languageId)
        {
            Refuse();
        }

        public void StartBindingProcess(string[] swids, string languageId)
        {
            Refuse();
        }

        public void StartUninstallationProcess(string[] swids, string languageId)
        {
            Refuse();
        }

        void Refuse()
        {
            _action.LicenseValidationResult(new ValidationResult { Licenses = new List<string>() });
        }
    }
}
