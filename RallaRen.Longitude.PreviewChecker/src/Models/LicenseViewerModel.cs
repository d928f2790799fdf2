/*
 * View model for the license window, holding a license code and its description. Each setter
 * raises PropertyChanged, and the command created in the constructor listens for LicenseCode so
 * that its enabled state follows the code.
 */
using System.Windows.Input;
using RallaRen.Longitude.PreviewChecker.Commands;

namespace RallaRen.Longitude.PreviewChecker.Models
{
    public class LicenseViewerModel : ModelBase
    {
        #region Fileds
        private string m_LicenseCode;
        private string m_LicenseDescription;
        #endregion

        #region Commands
        public ICommand GetLicenceDescriptionCommand { get; private set; }
        #endregion
        #region Properties
        public string LicenseCode
        {
            get { return m_LicenseCode; }
            set
            {
                m_LicenseCode = value;
                // Raised on every set, even when the value is unchanged, so the command re-checks
                // its state each time.
                OnPropertyChanged("LicenseCode");
            }
        }

        public string LicenseDescription
        {
            get { return m_LicenseDescription; }
            set
            {
                m_LicenseDescription = value;
                OnPropertyChanged("LicenseDescription");
            }
        }
        #endregion


        public LicenseViewerModel()
            : base()
        {
            GetLicenceDescriptionCommand = new CommandGetLicenseDescription(this);
        }

    }
}
