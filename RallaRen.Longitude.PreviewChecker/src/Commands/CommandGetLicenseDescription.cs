/*
 * Command bound to a LicenseViewerModel that is enabled only while the model's LicenseCode has
 * non-blank text. It re-checks that whenever the model reports a LicenseCode change, and running
 * it resets the model's LicenseDescription.
 */
using System;
using RallaRen.Longitude.PreviewChecker.Models;
using System.ComponentModel;



namespace RallaRen.Longitude.PreviewChecker.Commands
{
    public class CommandGetLicenseDescription : CommandViewModelBase<LicenseViewerModel>
    {
        #region Constructors
        public CommandGetLicenseDescription(LicenseViewerModel viewModel)
            : base(viewModel)
        {
            CanExecuteCommand = CanExecuteBase();
            ViewModel.PropertyChanged += new PropertyChangedEventHandler(ViewModel_PropertyChanged);
        }
        private void ViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Property names are compared case-insensitively, and changes to any other property
            // leave the enabled state alone.
            if (string.Compare(e.PropertyName, "LicenseCode", true) == 0)
            {
                CanExecuteCommand = CanExecuteBase();
            }
        }
        #endregion

        #region Methods
        private bool CanExecuteBase()
        {
            // Null, empty and whitespace-only codes disable the command; "  " trims to length 0.
            return (ViewModel.LicenseCode != null) && (ViewModel.LicenseCode.Trim().Length > 0);
        }
        protected override void OnExecute(object parameter)
        {
            ViewModel.LicenseDescription = "";
        }

        #endregion
    }

}
