/*
 * Always-enabled command that builds a fresh LicenseViewerModel with an empty LicenseCode. It runs
 * that model's description command only if the command reports it can, then opens a new license
 * window modally, bound to the model.
 */
using RallaRen.Longitude.PreviewChecker.Models;


namespace RallaRen.Longitude.PreviewChecker.Commands
{
    public class CommandOpenLicenseWindow : CommandViewModelBase<PreviewCheckerModel>
    {
        public CommandOpenLicenseWindow(PreviewCheckerModel viewModel)
            :base(viewModel)
        {
            CanExecuteCommand = true;
        }

        protected override void OnExecute(object parameter)
        {
            LicenseViewWindow LicenseViewer = new LicenseViewWindow();

            LicenseViewerModel LicenseViewModel = new LicenseViewerModel();

            LicenseViewModel.LicenseCode = "";
            if (LicenseViewModel.GetLicenceDescriptionCommand.CanExecute(null))
                LicenseViewModel.GetLicenceDescriptionCommand.Execute(null);
          
            
                // DataContext is set before ShowDialog so the bindings are in place when the modal
                // window appears.
                LicenseViewer.DataContext = LicenseViewModel;
            LicenseViewer.ShowDialog();

        }

    }
}
